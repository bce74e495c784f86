using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Tests.XZPTool
{
    // Answers the dialogs that Form1's handlers open, as a user would: a folder or file dialog gets the
    // next path typed in and confirmed, a message box is read and answered Yes or OK, and the About box
    // is read and closed with its OK button. A dialog with no answer left is cancelled.
    sealed class Dialogs : IDisposable
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        readonly Queue<string> _paths;
        readonly HashSet<Form> _seen = new HashSet<Form>();
        readonly Timer _timer = new Timer { Interval = 50 };
        public readonly List<string> Messages = new List<string>();

        public Dialogs(params string[] paths)
        {
            _paths = new Queue<string>(paths);
            _timer.Tick += (s, e) => Answer();
            _timer.Start();
        }

        void Answer()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (form is global::XZPTool.Form1 || !_seen.Add(form))
                    continue;
                if (form is global::XZPTool.AboutBox1)
                {
                    Messages.Add(form.Controls["InfoLabel"].Text);
                    form.BeginInvoke((Action)(() => ((Button)form.Controls["OkButton"]).PerformClick()));
                    continue;
                }
                FieldInfo text = form.GetType().GetField("msgbox_text", Private);
                if (text != null)
                {
                    Messages.Add((string)text.GetValue(form));
                    var buttons = (MessageBoxButtons)form.GetType().GetField("msgbox_buttons", Private).GetValue(form);
                    form.DialogResult = buttons == MessageBoxButtons.YesNo ? DialogResult.Yes : DialogResult.OK;
                    continue;
                }
                object owner = form.GetType().GetField("owner", Private).GetValue(form);
                if (_paths.Count == 0)
                    form.DialogResult = DialogResult.Cancel;
                else if (owner is FolderBrowserDialog)
                {
                    ((FolderBrowserDialog)owner).SelectedPath = _paths.Dequeue();
                    form.DialogResult = DialogResult.OK;
                }
                else
                {
                    ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Private).GetValue(owner)).Text = _paths.Dequeue();
                    var open = (Button)typeof(FileDialog).GetField("openSaveButton", Private).GetValue(owner);
                    form.BeginInvoke((Action)(() => open.PerformClick()));
                }
            }
        }

        public void Dispose() { _timer.Dispose(); }
    }
}
