/*
 * Drives Form1 as its toolbar and menus would. Private handlers and fields are reached through
 * reflection, and each handler runs inside a Dialogs instance that types queued paths into the
 * dialogs it opens and collects the message boxes shown. Most tests first Build a package from the
 * Source folder and Open it so the form holds it. They then call handlers that act on that open
 * file and check text boxes, messages and extracted folders. xUnit creates a new instance for each
 * test, so each test works on its own form.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Form1 = global::XZPTool.Form1;

namespace Tests.XZPTool
{
    public class XZPToolTests : IDisposable
    {
        readonly Form1 _form = new Form1();
        readonly string _dir = Run.TempDir();

        public void Dispose() { _form.Dispose(); }

        /// <summary>
        /// Searches public and non-public instance fields. A wrong name makes GetField return null,
        /// and the GetValue call then throws.
        /// </summary>
        T Field<T>(string name) { return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(_form); }

        string Text(string box) { return Field<Control>(box).Text; }

        // Runs a toolbar or menu handler, answering its dialogs; returns the messages it showed.
        string[] Click(string handler, params string[] paths)
        {
            using (var dialogs = new Dialogs(paths))
            {
                // Dialogs uses up the paths in the order the dialogs open and cancels any dialog
                // once none are left. An exception from the handler arrives wrapped in
                // TargetInvocationException.
                typeof(Form1).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, new object[] { null, EventArgs.Empty });
                return dialogs.Messages.ToArray();
            }
        }

        string Path(params string[] parts) { return System.IO.Path.Combine(new[] { _dir }.Concat(parts).ToArray()); }

        string Source()
        {
            // Two files, one of them in a subfolder, make a package with two entries. The binary
            // file holds the bytes 0 and 255, which must come back unchanged. Calling this again
            // just rewrites the same files.
            Directory.CreateDirectory(Path("src", "sub"));
            File.WriteAllText(Path("src", "a.txt"), "hello");
            File.WriteAllBytes(Path("src", "sub", "b.bin"), new byte[] { 0, 1, 2, 255 });
            return Path("src");
        }

        static void AssertSameFiles(string expected, string actual)
        {
            // Each name is made relative by cutting off the root prefix, so it keeps its leading
            // separator and expected + name rebuilds the full path. A missing or extra file fails
            // this sorted name check before any contents are compared.
            var names = Directory.GetFiles(expected, "*", SearchOption.AllDirectories).Select(f => f.Substring(expected.Length)).OrderBy(f => f).ToArray();
            Assert.Equal(names, Directory.GetFiles(actual, "*", SearchOption.AllDirectories).Select(f => f.Substring(actual.Length)).OrderBy(f => f).ToArray());
            foreach (string name in names)
                Assert.Equal(File.ReadAllBytes(expected + name), File.ReadAllBytes(actual + name));
        }

        string Build(string handler, string package)
        {
            // The first path answers the source folder dialog and the second the package dialog.
            // Showing no message box counts as success.
            Assert.Empty(Click(handler, Source(), package));
            return package;
        }

        void Open(string package) { Assert.Empty(Click("ToolStripOpenClick", package)); }

        [Fact]
        public void WindowStartsWithToolbarImagesTreeImagesAndMenus()
        {
            Assert.NotNull(_form.Icon);
            Assert.NotNull(Field<ToolStripButton>("OpenButton").Image);
            Assert.NotNull(Field<ToolStripButton>("toolStripDelete").Image);
            Assert.Single(Field<ImageList>("imageList1").Images);
            Assert.False(Field<ToolStripButton>("ExtractToButton").Enabled);
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Text("BrowserPathComboBox"));
            Assert.Equal(new[] { "XZPTool\nVersion 1.0.0.0\nBuilds, opens, extracts and edits XZP packages." }, Click("AboutButton_Click"));
        }

        [Fact]
        public void BuildsOpensAndExtractsBothVersions()
        {
            foreach (var version in new[] { "1", "3" })
            {
                string package = Build("Version" + version + (version == "1" ? "ToolStripMenuItem1Click" : "ToolStripMenuItemClick"), Path("v" + version + ".xzp"));
                Open(package);
                Assert.Equal("XUIZ", Text("MagicTextBox"));
                Assert.Equal("0" + version, Text("VersionTextBox"));
                // The size is uppercase hex of the file length, padded to at least two digits.
                Assert.Equal(new FileInfo(package).Length.ToString("X2"), Text("SizeTextBox"));
                // Two entries match the two files in Source, so the subfolder adds no entry of its
                // own.
                Assert.Equal("2", Text("EntriesTextBox"));
                Assert.True(Field<ToolStripButton>("ExtractToButton").Enabled);
                Assert.Empty(Click("ToolStripExtractClick", Path("out" + version)));
                AssertSameFiles(Path("src"), Path("out" + version));
            }
        }

        [Fact]
        public void BuildsFromTheFolderTreeMenu()
        {
            // Setting NodePath takes the place of choosing a folder, so only the package path is
            // queued.
            _form.NodePath = Source();
            Assert.Empty(Click("Version3BuildClick", Path("tree.xzp")));
            Open(Path("tree.xzp"));
            Assert.Equal("03", Text("VersionTextBox"));
            Click("ToolStripExtractClick", Path("out"));
            AssertSameFiles(Path("src"), Path("out"));
        }

        [Fact]
        public void AddsAFileOnceAndAFolderUnderItsOwnName()
        {
            string package = Build("Version3ToolStripMenuItemClick", Path("p.xzp"));
            Open(package);
            File.WriteAllText(Path("new.txt"), "added");
            Assert.Equal(new[] { "The selected file was added to the XZP" }, Click("ToolStripInjectClick", Path("new.txt")));
            Assert.Equal("3", Text("EntriesTextBox"));
            // A second inject of a file with the same name is refused.
            Assert.Equal(new[] { "The selected file is already in the XZP, please replace manually." }, Click("ToolStripInjectClick", Path("new.txt")));
            Directory.CreateDirectory(Path("icons.old"));
            File.WriteAllText(Path("icons.old", "x.png"), "x");
            // A folder whose name contains a dot is added under its full name, as the extracted
            // icons.old/x.png shows.
            Assert.Equal(new[] { "The selected folder was added to the XZP" }, Click("ToolStripAddButtonClick", Path("icons.old")));
            Assert.Equal("4", Text("EntriesTextBox"));
            Click("ToolStripExtractClick", Path("out"));
            Assert.Equal("added", File.ReadAllText(Path("out", "new.txt")));
            Assert.Equal("x", File.ReadAllText(Path("out", "icons.old", "x.png")));
        }

        [Fact]
        public void ConvertsBetweenVersions()
        {
            Open(Build("Version3ToolStripMenuItemClick", Path("v3.xzp")));
            // Converting writes to1.xzp without a message and leaves v3.xzp open. The next call
            // therefore sees version 3 and refuses without opening a dialog.
            Assert.Empty(Click("ToVersion1ToolStripMenuItemClick", Path("to1.xzp")));
            Assert.Equal(new[] { "The open XZP file is already version 3." }, Click("ToolStripConvertv3Click"));
            Open(Path("to1.xzp"));
            Assert.Equal("01", Text("VersionTextBox"));
            Click("ToolStripExtractClick", Path("out1"));
            AssertSameFiles(Path("src"), Path("out1"));
            Assert.Equal(new[] { "The selected file was converted" }, Click("ToolStripConvertv3Click", Path("to3.xzp")));
            Open(Path("to3.xzp"));
            Assert.Equal("03", Text("VersionTextBox"));
            Click("ToolStripExtractClick", Path("out3"));
            AssertSameFiles(Path("src"), Path("out3"));
        }

        [Fact]
        public void TestsAVersion3PackageAfterAVersion1Extract()
        {
            string v3 = Build("Version3ToolStripMenuItemClick", Path("v3.xzp"));
            string v1 = Build("Version1ToolStripMenuItem1Click", Path("v1.xzp"));
            Open(v1);
            // The version 1 package is extracted first, and testing it is still refused as not
            // version 3.
            Click("ToolStripExtractClick", Path("out"));
            Assert.Equal(new[] { "This function is for V3 XZP files." }, Click("ToolStripTestClick"));
            Open(v3);
            Assert.Equal(new[] { "No errors occured testing extraction of this file" }, Click("ToolStripTestClick"));
            // The status log lists sub/b.bin before a.txt, with forward slashes inside the
            // package.
            Assert.StartsWith("-- Testing: " + v3 + " extracts properly\n-- Extracting:  sub/b.bin\n-- Extracting:  a.txt\n", Text("StatusRichTextBox"));
        }

        [Fact]
        public void AnEntryThatCannotBeWrittenFailsTheTestAndLeavesThePackageUnchanged()
        {
            string package = Build("Version3ToolStripMenuItemClick", Path("p.xzp"));
            Open(package);
            byte[] before = File.ReadAllBytes(package);
            // The test extraction writes into the package name plus "temp", so a folder already
            // named a.txt there blocks that entry.
            Directory.CreateDirectory(Path("p.xzptemp", "a.txt"));   // a.txt cannot be extracted over a folder
            Assert.StartsWith("-- Testing: " + package + " fails.", Assert.Single(Click("ToolStripTestClick")));
            File.WriteAllText(Path("new.txt"), "added");
            // With the blocking folder still there, the inject must not report success and the
            // package bytes must stay the same.
            Assert.DoesNotContain("The selected file was added to the XZP", Assert.Single(Click("ToolStripInjectClick", Path("new.txt"))));
            Assert.Equal(before, File.ReadAllBytes(package));
        }

        [Fact]
        public void OpeningAListedFileShorterThanAHeaderWordIsRefused()
        {
            // Two bytes cannot hold the four-byte magic that the wrong-magic test reads.
            File.WriteAllBytes(Path("short.xzp"), new byte[] { 0x58, 0x55 });
            _form.Show();
            _form.ComboDrive = _dir;   // listed as under a drive root, whose node is labelled with its path
            // Clicking the drive node fills ListView with the files in _dir. From that list
            // short.xzp is focused as the file to open.
            typeof(Form1).GetMethod("TreeView1NodeMouseClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, new object[] { null,
                new TreeNodeMouseClickEventArgs(new TreeNode(_dir) { Tag = new DirectoryInfo(_dir) }, MouseButtons.Left, 1, 0, 0) });
            var list = Field<ListView>("ListView");
            list.FocusedItem = list.Items.Cast<ListViewItem>().Single(i => i.Text == "short.xzp");
            Assert.Equal(new[] { "Unable to open.. Make sure you selected a valid XZP and that you have access to it." }, Click("OpenToolStripMenuItem1Click"));
            // Opening with FileShare.None throws if the refused open left a handle on the file.
            File.Open(Path("short.xzp"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void CopiesDeletesAndCloses()
        {
            string package = Build("Version3ToolStripMenuItemClick", Path("p.xzp"));
            Open(package);
            Assert.Empty(Click("ToolStripSaveClick", Path("copy.xzp")));
            Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(Path("copy.xzp")));
            // Dialogs answers the Yes/No confirmation with Yes, so the delete goes ahead.
            Assert.Equal(new[] { "Are you sure you want to delete the open file?" }, Click("ToolStripDeleteClick"));
            Assert.False(File.Exists(package));
            Assert.Equal("", _form.FName);
            Assert.False(Field<ToolStripButton>("TestButton").Enabled);
            Open(Path("copy.xzp"));
            Click("CloseFileButton_Click");
            Assert.Equal("", Text("MagicTextBox") + Text("OpenFileTextBox") + _form.FName);
            Assert.False(Field<ToolStripButton>("SaveCopyButton").Enabled);
        }

        [Fact]
        public void RefusesEmptyFilesAndWrongMagic()
        {
            File.WriteAllBytes(Path("empty.xzp"), new byte[0]);
            Assert.Equal(new[] { "The selected file is empty" }, Click("ToolStripOpenClick", Path("empty.xzp")));
            File.WriteAllBytes(Path("bad.xzp"), new byte[] { 0x12, 0x34, 0x56, 0x78, 0, 0 });
            // The first four bytes 12 34 56 78 give the magic 0x12345678.
            Assert.Equal(new[] { "The file " + Path("bad.xzp") + " with magic 0x12345678 is not supported or corrupt" }, Click("ToolStripOpenClick", Path("bad.xzp")));
            // After either refusal no file name is held and extraction stays disabled.
            Assert.Equal("", _form.FName);
            Assert.False(Field<ToolStripButton>("ExtractToButton").Enabled);
        }
    }
}
