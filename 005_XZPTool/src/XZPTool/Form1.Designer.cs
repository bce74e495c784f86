namespace XZPTool {
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Resources;
    using System.Windows.Forms;
    using XZPTool.Properties;

    public partial class Form1 : Form {
        private IContainer components;
        private ToolTip toolTip1;
        #region Visuals Components
        private SplitContainer DirectorySplit;
        private TreeView TreeView;
        private StatusStrip StatusStrip;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private GroupBox groupBox2;
        #region List view
        private ListView ListView;
        #region Collumn headers
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        #endregion
        #endregion
        #endregion
        #region Directory View Group Box
        private GroupBox BrowserGroupBox;
        #endregion
        #region Tool Strips
        private ToolStrip toolStrip1;
        private ToolStripButton TestButton;
        private ToolStripButton AddFileButton;
        private ToolStripButton toolStripDelete;
        private GroupBox BrowserPathGroupBox;
        private ToolStripButton OpenButton;
        private ToolStripButton toolStripButton1;
        private ToolStripButton ExtractToButton;
        #endregion
        #region Menus
        private ToolStripMenuItem openToolStripMenuItem1;
        private ContextMenuStrip contextListView;
        private ContextMenuStrip mnuTextFile;
        private TextBox OpenFileTextBox;
        private GroupBox OpenFileGroupBox;
        private GroupBox InfoOuterGroupBox;
        private TextBox textBox1;
        private TextBox textBox2;
        private Label label1;
        private Label label2;
        private TextBox textBox3;
        private Label label3;
        private TextBox textBox4;
        private Label label4;
        private ToolStripButton SaveCopyButton;
        private ToolStripDropDownButton BuildButton;
        private ToolStripMenuItem xUIZToolStripMenuItem;
        private ToolStripMenuItem version1ToolStripMenuItem1;
        private ToolStripMenuItem version3ToolStripMenuItem;
        private ToolStripDropDownButton ConvertButton;
        private ToolStripMenuItem xUIZToolStripMenuItem1;
        private ToolStripMenuItem toVersion1ToolStripMenuItem;
        private ToolStripMenuItem toolStripConvertv3;
        #endregion
        private ComboBox BrowserPathComboBox;
        private ContextMenuStrip richTextBoxMenuStrip;
        private ToolStripMenuItem clearToolStripMenuItem;
        private TabControl InfoTab;
        private TabPage xzpTabPage;
        private GroupBox InfoInnerGroupBox;
        private RichTextBox StatusRichTextBox;
        private TextBox VersionTextBox;
        private TextBox MagicTextBox;
        private Label SizeLabel;
        private Label MagicLabel;
        private TextBox SizeTextBox;
        private Label VersionLabel;
        private TextBox EntriesTextBox;
        private Label EntriesLabel;
        private ToolStripButton AddFolderButton;
        private ToolStripMenuItem buildToolStripMenuItem;
        private ToolStripMenuItem version1ToolStripMenuItem;
        private ToolStripMenuItem version3ToolStripMenuItem1;
        private ToolStripMenuItem refreshToolStripMenuItem;
        private MainMenu mainMenu1;
        private MenuItem menuItem1;
        private MenuItem OpenFileButton;
        private MenuItem CloseFileButton;
        private MenuItem menuItem4;
        private MenuItem ExitButton;
        private MenuItem menuItem6;
        private MenuItem SettingsButton;
        private MenuItem menuItem8;
        private MenuItem AboutButton;
        private ImageList imageList1;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.StatusStrip = new System.Windows.Forms.StatusStrip();
			this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
			this.TreeView = new System.Windows.Forms.TreeView();
			this.ListView = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.contextListView = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.openToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.textBox2 = new System.Windows.Forms.TextBox();
			this.textBox3 = new System.Windows.Forms.TextBox();
			this.textBox4 = new System.Windows.Forms.TextBox();
			this.OpenFileTextBox = new System.Windows.Forms.TextBox();
			this.BrowserPathComboBox = new System.Windows.Forms.ComboBox();
			this.InfoInnerGroupBox = new System.Windows.Forms.GroupBox();
			this.StatusRichTextBox = new System.Windows.Forms.RichTextBox();
			this.richTextBoxMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.clearToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.VersionTextBox = new System.Windows.Forms.TextBox();
			this.MagicTextBox = new System.Windows.Forms.TextBox();
			this.SizeLabel = new System.Windows.Forms.Label();
			this.MagicLabel = new System.Windows.Forms.Label();
			this.SizeTextBox = new System.Windows.Forms.TextBox();
			this.VersionLabel = new System.Windows.Forms.Label();
			this.EntriesTextBox = new System.Windows.Forms.TextBox();
			this.EntriesLabel = new System.Windows.Forms.Label();
			this.InfoTab = new System.Windows.Forms.TabControl();
			this.xzpTabPage = new System.Windows.Forms.TabPage();
			this.DirectorySplit = new System.Windows.Forms.SplitContainer();
			this.BrowserGroupBox = new System.Windows.Forms.GroupBox();
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.OpenButton = new System.Windows.Forms.ToolStripButton();
			this.ExtractToButton = new System.Windows.Forms.ToolStripButton();
			this.BuildButton = new System.Windows.Forms.ToolStripDropDownButton();
			this.xUIZToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.version1ToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
			this.version3ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.ConvertButton = new System.Windows.Forms.ToolStripDropDownButton();
			this.xUIZToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
			this.toVersion1ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripConvertv3 = new System.Windows.Forms.ToolStripMenuItem();
			this.AddFileButton = new System.Windows.Forms.ToolStripButton();
			this.AddFolderButton = new System.Windows.Forms.ToolStripButton();
			this.TestButton = new System.Windows.Forms.ToolStripButton();
			this.SaveCopyButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripDelete = new System.Windows.Forms.ToolStripButton();
			this.BrowserPathGroupBox = new System.Windows.Forms.GroupBox();
			this.mnuTextFile = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.buildToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.version1ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.version3ToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
			this.refreshToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.OpenFileGroupBox = new System.Windows.Forms.GroupBox();
			this.InfoOuterGroupBox = new System.Windows.Forms.GroupBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.mainMenu1 = new System.Windows.Forms.MainMenu(this.components);
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.OpenFileButton = new System.Windows.Forms.MenuItem();
			this.CloseFileButton = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.ExitButton = new System.Windows.Forms.MenuItem();
			this.menuItem6 = new System.Windows.Forms.MenuItem();
			this.SettingsButton = new System.Windows.Forms.MenuItem();
			this.menuItem8 = new System.Windows.Forms.MenuItem();
			this.AboutButton = new System.Windows.Forms.MenuItem();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.StatusStrip.SuspendLayout();
			this.contextListView.SuspendLayout();
			this.InfoInnerGroupBox.SuspendLayout();
			this.richTextBoxMenuStrip.SuspendLayout();
			this.InfoTab.SuspendLayout();
			this.xzpTabPage.SuspendLayout();
			this.DirectorySplit.Panel1.SuspendLayout();
			this.DirectorySplit.Panel2.SuspendLayout();
			this.DirectorySplit.SuspendLayout();
			this.BrowserGroupBox.SuspendLayout();
			this.toolStrip1.SuspendLayout();
			this.BrowserPathGroupBox.SuspendLayout();
			this.mnuTextFile.SuspendLayout();
			this.OpenFileGroupBox.SuspendLayout();
			this.InfoOuterGroupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// StatusStrip
			// 
			this.StatusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1});
			this.StatusStrip.Location = new System.Drawing.Point(0, 505);
			this.StatusStrip.Name = "StatusStrip";
			this.StatusStrip.Size = new System.Drawing.Size(792, 22);
			this.StatusStrip.TabIndex = 25;
			this.StatusStrip.Text = "statusStrip1";
			this.toolTip1.SetToolTip(this.StatusStrip, "Information about the program\'s operations");
			// 
			// toolStripStatusLabel1
			// 
			this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
			this.toolStripStatusLabel1.Size = new System.Drawing.Size(0, 17);
			// 
			// TreeView
			// 
			this.TreeView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.TreeView.ImageIndex = 0;
			this.TreeView.ImageList = this.imageList1;
			this.TreeView.Location = new System.Drawing.Point(0, 0);
			this.TreeView.Name = "TreeView";
			this.TreeView.SelectedImageIndex = 0;
			this.TreeView.Size = new System.Drawing.Size(154, 341);
			this.TreeView.TabIndex = 0;
			this.toolTip1.SetToolTip(this.TreeView, "Right click a folder to Build an XZP");
			// 
			// ListView
			// 
			this.ListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
			this.ListView.ContextMenuStrip = this.contextListView;
			this.ListView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.ListView.Location = new System.Drawing.Point(0, 0);
			this.ListView.Name = "ListView";
			this.ListView.Size = new System.Drawing.Size(263, 341);
			this.ListView.TabIndex = 0;
			this.toolTip1.SetToolTip(this.ListView, "Right click a file to open or extract it");
			this.ListView.UseCompatibleStateImageBehavior = false;
			this.ListView.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Name";
			this.columnHeader1.Width = 116;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Type";
			this.columnHeader2.Width = 53;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Date Modified";
			this.columnHeader3.Width = 105;
			// 
			// contextListView
			// 
			this.contextListView.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openToolStripMenuItem1});
			this.contextListView.Name = "contextMenuStrip1";
			this.contextListView.Size = new System.Drawing.Size(104, 26);
			// 
			// openToolStripMenuItem1
			// 
			this.openToolStripMenuItem1.Name = "openToolStripMenuItem1";
			this.openToolStripMenuItem1.Size = new System.Drawing.Size(103, 22);
			this.openToolStripMenuItem1.Text = "Open";
			this.openToolStripMenuItem1.Click += new System.EventHandler(this.OpenToolStripMenuItem1Click);
			// 
			// textBox1
			// 
			this.textBox1.Location = new System.Drawing.Point(51, 52);
			this.textBox1.Name = "textBox1";
			this.textBox1.ReadOnly = true;
			this.textBox1.Size = new System.Drawing.Size(76, 20);
			this.textBox1.TabIndex = 11;
			this.toolTip1.SetToolTip(this.textBox1, "Xuiz Flags");
			// 
			// textBox2
			// 
			this.textBox2.Location = new System.Drawing.Point(51, 22);
			this.textBox2.Name = "textBox2";
			this.textBox2.ReadOnly = true;
			this.textBox2.Size = new System.Drawing.Size(76, 20);
			this.textBox2.TabIndex = 21;
			this.toolTip1.SetToolTip(this.textBox2, "File Magic");
			// 
			// textBox3
			// 
			this.textBox3.Location = new System.Drawing.Point(51, 82);
			this.textBox3.Name = "textBox3";
			this.textBox3.ReadOnly = true;
			this.textBox3.Size = new System.Drawing.Size(76, 20);
			this.textBox3.TabIndex = 12;
			this.toolTip1.SetToolTip(this.textBox3, "Size of the Xuiz File");
			// 
			// textBox4
			// 
			this.textBox4.Location = new System.Drawing.Point(51, 108);
			this.textBox4.Name = "textBox4";
			this.textBox4.ReadOnly = true;
			this.textBox4.Size = new System.Drawing.Size(76, 20);
			this.textBox4.TabIndex = 18;
			this.toolTip1.SetToolTip(this.textBox4, "Number of entries in the resource table");
			// 
			// OpenFileTextBox
			// 
			this.OpenFileTextBox.Location = new System.Drawing.Point(7, 13);
			this.OpenFileTextBox.Name = "OpenFileTextBox";
			this.OpenFileTextBox.ReadOnly = true;
			this.OpenFileTextBox.Size = new System.Drawing.Size(321, 20);
			this.OpenFileTextBox.TabIndex = 37;
			this.toolTip1.SetToolTip(this.OpenFileTextBox, "The currently open file");
			// 
			// BrowserPathComboBox
			// 
			this.BrowserPathComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.BrowserPathComboBox.FormattingEnabled = true;
			this.BrowserPathComboBox.Location = new System.Drawing.Point(7, 11);
			this.BrowserPathComboBox.Name = "BrowserPathComboBox";
			this.BrowserPathComboBox.Size = new System.Drawing.Size(420, 21);
			this.BrowserPathComboBox.TabIndex = 0;
			this.toolTip1.SetToolTip(this.BrowserPathComboBox, "Drive selected to browse (slow refreshing for root drive)");
			// 
			// InfoInnerGroupBox
			// 
			this.InfoInnerGroupBox.Controls.Add(this.StatusRichTextBox);
			this.InfoInnerGroupBox.Controls.Add(this.VersionTextBox);
			this.InfoInnerGroupBox.Controls.Add(this.MagicTextBox);
			this.InfoInnerGroupBox.Controls.Add(this.SizeLabel);
			this.InfoInnerGroupBox.Controls.Add(this.MagicLabel);
			this.InfoInnerGroupBox.Controls.Add(this.SizeTextBox);
			this.InfoInnerGroupBox.Controls.Add(this.VersionLabel);
			this.InfoInnerGroupBox.Controls.Add(this.EntriesTextBox);
			this.InfoInnerGroupBox.Controls.Add(this.EntriesLabel);
			this.InfoInnerGroupBox.Location = new System.Drawing.Point(6, 6);
			this.InfoInnerGroupBox.Name = "InfoInnerGroupBox";
			this.InfoInnerGroupBox.Size = new System.Drawing.Size(301, 307);
			this.InfoInnerGroupBox.TabIndex = 22;
			this.InfoInnerGroupBox.TabStop = false;
			this.InfoInnerGroupBox.Text = " ";
			this.toolTip1.SetToolTip(this.InfoInnerGroupBox, "Information about an open file");
			// 
			// StatusRichTextBox
			// 
			this.StatusRichTextBox.ContextMenuStrip = this.richTextBoxMenuStrip;
			this.StatusRichTextBox.Location = new System.Drawing.Point(9, 88);
			this.StatusRichTextBox.Name = "StatusRichTextBox";
			this.StatusRichTextBox.ReadOnly = true;
			this.StatusRichTextBox.Size = new System.Drawing.Size(286, 213);
			this.StatusRichTextBox.TabIndex = 22;
			this.StatusRichTextBox.Text = "";
			// 
			// richTextBoxMenuStrip
			// 
			this.richTextBoxMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.clearToolStripMenuItem});
			this.richTextBoxMenuStrip.Name = "richTextBoxMenuStrip";
			this.richTextBoxMenuStrip.Size = new System.Drawing.Size(102, 26);
			// 
			// clearToolStripMenuItem
			// 
			this.clearToolStripMenuItem.Name = "clearToolStripMenuItem";
			this.clearToolStripMenuItem.Size = new System.Drawing.Size(101, 22);
			this.clearToolStripMenuItem.Text = "Clear";
			this.clearToolStripMenuItem.Click += new System.EventHandler(this.ClearToolStripMenuItemClick);
			// 
			// VersionTextBox
			// 
			this.VersionTextBox.Location = new System.Drawing.Point(59, 54);
			this.VersionTextBox.Name = "VersionTextBox";
			this.VersionTextBox.ReadOnly = true;
			this.VersionTextBox.Size = new System.Drawing.Size(65, 20);
			this.VersionTextBox.TabIndex = 11;
			this.toolTip1.SetToolTip(this.VersionTextBox, "Xuiz Flags");
			// 
			// MagicTextBox
			// 
			this.MagicTextBox.Location = new System.Drawing.Point(59, 24);
			this.MagicTextBox.Name = "MagicTextBox";
			this.MagicTextBox.ReadOnly = true;
			this.MagicTextBox.Size = new System.Drawing.Size(65, 20);
			this.MagicTextBox.TabIndex = 21;
			this.toolTip1.SetToolTip(this.MagicTextBox, "File Magic");
			// 
			// SizeLabel
			// 
			this.SizeLabel.AutoSize = true;
			this.SizeLabel.Location = new System.Drawing.Point(157, 27);
			this.SizeLabel.Name = "SizeLabel";
			this.SizeLabel.Size = new System.Drawing.Size(30, 13);
			this.SizeLabel.TabIndex = 9;
			this.SizeLabel.Text = "Size:";
			// 
			// MagicLabel
			// 
			this.MagicLabel.AutoSize = true;
			this.MagicLabel.Location = new System.Drawing.Point(14, 27);
			this.MagicLabel.Name = "MagicLabel";
			this.MagicLabel.Size = new System.Drawing.Size(39, 13);
			this.MagicLabel.TabIndex = 20;
			this.MagicLabel.Text = "Magic:";
			// 
			// SizeTextBox
			// 
			this.SizeTextBox.Location = new System.Drawing.Point(202, 24);
			this.SizeTextBox.Name = "SizeTextBox";
			this.SizeTextBox.ReadOnly = true;
			this.SizeTextBox.Size = new System.Drawing.Size(65, 20);
			this.SizeTextBox.TabIndex = 12;
			this.toolTip1.SetToolTip(this.SizeTextBox, "Size of the Xuiz File");
			// 
			// VersionLabel
			// 
			this.VersionLabel.AutoSize = true;
			this.VersionLabel.Location = new System.Drawing.Point(14, 57);
			this.VersionLabel.Name = "VersionLabel";
			this.VersionLabel.Size = new System.Drawing.Size(45, 13);
			this.VersionLabel.TabIndex = 13;
			this.VersionLabel.Text = "Version:";
			// 
			// EntriesTextBox
			// 
			this.EntriesTextBox.Location = new System.Drawing.Point(202, 54);
			this.EntriesTextBox.Name = "EntriesTextBox";
			this.EntriesTextBox.ReadOnly = true;
			this.EntriesTextBox.Size = new System.Drawing.Size(65, 20);
			this.EntriesTextBox.TabIndex = 18;
			this.toolTip1.SetToolTip(this.EntriesTextBox, "Number of entries in the resource table");
			// 
			// EntriesLabel
			// 
			this.EntriesLabel.AutoSize = true;
			this.EntriesLabel.Location = new System.Drawing.Point(157, 57);
			this.EntriesLabel.Name = "EntriesLabel";
			this.EntriesLabel.Size = new System.Drawing.Size(42, 13);
			this.EntriesLabel.TabIndex = 16;
			this.EntriesLabel.Text = "Entries:";
			// 
			// InfoTab
			// 
			this.InfoTab.ContextMenuStrip = this.richTextBoxMenuStrip;
			this.InfoTab.Controls.Add(this.xzpTabPage);
			this.InfoTab.Location = new System.Drawing.Point(7, 17);
			this.InfoTab.Name = "InfoTab";
			this.InfoTab.SelectedIndex = 0;
			this.InfoTab.Size = new System.Drawing.Size(321, 345);
			this.InfoTab.TabIndex = 39;
			this.toolTip1.SetToolTip(this.InfoTab, "Information about the opened file ");
			// 
			// xzpTabPage
			// 
			this.xzpTabPage.BackColor = System.Drawing.SystemColors.Control;
			this.xzpTabPage.Controls.Add(this.InfoInnerGroupBox);
			this.xzpTabPage.Location = new System.Drawing.Point(4, 22);
			this.xzpTabPage.Name = "xzpTabPage";
			this.xzpTabPage.Padding = new System.Windows.Forms.Padding(3);
			this.xzpTabPage.Size = new System.Drawing.Size(313, 319);
			this.xzpTabPage.TabIndex = 0;
			this.xzpTabPage.Text = "XZP";
			// 
			// DirectorySplit
			// 
			this.DirectorySplit.Location = new System.Drawing.Point(6, 17);
			this.DirectorySplit.Name = "DirectorySplit";
			// 
			// DirectorySplit.Panel1
			// 
			this.DirectorySplit.Panel1.Controls.Add(this.TreeView);
			// 
			// DirectorySplit.Panel2
			// 
			this.DirectorySplit.Panel2.Controls.Add(this.ListView);
			this.DirectorySplit.Size = new System.Drawing.Size(421, 341);
			this.DirectorySplit.SplitterDistance = 154;
			this.DirectorySplit.TabIndex = 32;
			this.DirectorySplit.Tag = "";
			// 
			// BrowserGroupBox
			// 
			this.BrowserGroupBox.Controls.Add(this.DirectorySplit);
			this.BrowserGroupBox.Location = new System.Drawing.Point(9, 130);
			this.BrowserGroupBox.Name = "BrowserGroupBox";
			this.BrowserGroupBox.Size = new System.Drawing.Size(433, 368);
			this.BrowserGroupBox.TabIndex = 33;
			this.BrowserGroupBox.TabStop = false;
			this.BrowserGroupBox.Text = "File Browser";
			// 
			// toolStrip1
			// 
			this.toolStrip1.AutoSize = false;
			this.toolStrip1.BackColor = System.Drawing.SystemColors.Control;
			this.toolStrip1.Dock = System.Windows.Forms.DockStyle.None;
			this.toolStrip1.GripMargin = new System.Windows.Forms.Padding(4, 0, 0, 2);
			this.toolStrip1.ImageScalingSize = new System.Drawing.Size(64, 64);
			this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.OpenButton,
            this.ExtractToButton,
            this.BuildButton,
            this.ConvertButton,
            this.AddFileButton,
            this.AddFolderButton,
            this.TestButton,
            this.SaveCopyButton,
            this.toolStripDelete});
			this.toolStrip1.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
			this.toolStrip1.Location = new System.Drawing.Point(9, 0);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Padding = new System.Windows.Forms.Padding(0);
			this.toolStrip1.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			this.toolStrip1.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.toolStrip1.Size = new System.Drawing.Size(773, 83);
			this.toolStrip1.Stretch = true;
			this.toolStrip1.TabIndex = 34;
			this.toolStrip1.Text = "toolStrip1";
			// 
			// OpenButton
			// 
			this.OpenButton.AutoSize = false;
			this.OpenButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.OpenButton.Image = ((System.Drawing.Image)(resources.GetObject("OpenButton.Image")));
			this.OpenButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.OpenButton.Margin = new System.Windows.Forms.Padding(0, 1, 9, 0);
			this.OpenButton.Name = "OpenButton";
			this.OpenButton.Size = new System.Drawing.Size(80, 80);
			this.OpenButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
			this.OpenButton.ToolTipText = "Open an XZP";
			this.OpenButton.Click += new System.EventHandler(this.ToolStripOpenClick);
			// 
			// ExtractToButton
			// 
			this.ExtractToButton.AutoSize = false;
			this.ExtractToButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.ExtractToButton.Image = ((System.Drawing.Image)(resources.GetObject("ExtractToButton.Image")));
			this.ExtractToButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.ExtractToButton.Margin = new System.Windows.Forms.Padding(0, 1, 6, 0);
			this.ExtractToButton.Name = "ExtractToButton";
			this.ExtractToButton.Size = new System.Drawing.Size(80, 80);
			this.ExtractToButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
			this.ExtractToButton.ToolTipText = "Extract the open XZP";
			this.ExtractToButton.Click += new System.EventHandler(this.ToolStripExtractClick);
			// 
			// BuildButton
			// 
			this.BuildButton.AutoSize = false;
			this.BuildButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.BuildButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.xUIZToolStripMenuItem});
			this.BuildButton.Image = ((System.Drawing.Image)(resources.GetObject("BuildButton.Image")));
			this.BuildButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.BuildButton.Margin = new System.Windows.Forms.Padding(0, 1, 6, 0);
			this.BuildButton.Name = "BuildButton";
			this.BuildButton.Size = new System.Drawing.Size(80, 80);
			this.BuildButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
			this.BuildButton.ToolTipText = "Build an XZP";
			// 
			// xUIZToolStripMenuItem
			// 
			this.xUIZToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.version1ToolStripMenuItem1,
            this.version3ToolStripMenuItem});
			this.xUIZToolStripMenuItem.Name = "xUIZToolStripMenuItem";
			this.xUIZToolStripMenuItem.Size = new System.Drawing.Size(95, 22);
			this.xUIZToolStripMenuItem.Text = "XZP";
			// 
			// version1ToolStripMenuItem1
			// 
			this.version1ToolStripMenuItem1.Name = "version1ToolStripMenuItem1";
			this.version1ToolStripMenuItem1.Size = new System.Drawing.Size(122, 22);
			this.version1ToolStripMenuItem1.Text = "Version 1";
			this.version1ToolStripMenuItem1.ToolTipText = "Use for FSD skins";
			this.version1ToolStripMenuItem1.Click += new System.EventHandler(this.Version1ToolStripMenuItem1Click);
			// 
			// version3ToolStripMenuItem
			// 
			this.version3ToolStripMenuItem.Name = "version3ToolStripMenuItem";
			this.version3ToolStripMenuItem.Size = new System.Drawing.Size(122, 22);
			this.version3ToolStripMenuItem.Text = "Version 3";
			this.version3ToolStripMenuItem.Click += new System.EventHandler(this.Version3ToolStripMenuItemClick);
			// 
			// ConvertButton
			// 
			this.ConvertButton.AutoSize = false;
			this.ConvertButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.ConvertButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.xUIZToolStripMenuItem1});
			this.ConvertButton.Image = ((System.Drawing.Image)(resources.GetObject("ConvertButton.Image")));
			this.ConvertButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.ConvertButton.Margin = new System.Windows.Forms.Padding(0, 1, 6, 0);
			this.ConvertButton.Name = "ConvertButton";
			this.ConvertButton.Size = new System.Drawing.Size(80, 80);
			this.ConvertButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
			this.ConvertButton.ToolTipText = "Convert the currently open XZP";
			// 
			// xUIZToolStripMenuItem1
			// 
			this.xUIZToolStripMenuItem1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.xUIZToolStripMenuItem1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toVersion1ToolStripMenuItem,
            this.toolStripConvertv3});
			this.xUIZToolStripMenuItem1.Name = "xUIZToolStripMenuItem1";
			this.xUIZToolStripMenuItem1.Size = new System.Drawing.Size(95, 22);
			this.xUIZToolStripMenuItem1.Text = "XZP";
			// 
			// toVersion1ToolStripMenuItem
			// 
			this.toVersion1ToolStripMenuItem.Name = "toVersion1ToolStripMenuItem";
			this.toVersion1ToolStripMenuItem.Size = new System.Drawing.Size(122, 22);
			this.toVersion1ToolStripMenuItem.Text = "Version 1";
			this.toVersion1ToolStripMenuItem.Click += new System.EventHandler(this.ToVersion1ToolStripMenuItemClick);
			// 
			// toolStripConvertv3
			// 
			this.toolStripConvertv3.Name = "toolStripConvertv3";
			this.toolStripConvertv3.Size = new System.Drawing.Size(122, 22);
			this.toolStripConvertv3.Text = "Version 3";
			this.toolStripConvertv3.Click += new System.EventHandler(this.ToolStripConvertv3Click);
			// 
			// AddFileButton
			// 
			this.AddFileButton.AutoSize = false;
			this.AddFileButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.AddFileButton.Image = ((System.Drawing.Image)(resources.GetObject("AddFileButton.Image")));
			this.AddFileButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.AddFileButton.Margin = new System.Windows.Forms.Padding(0, 1, 6, 0);
			this.AddFileButton.Name = "AddFileButton";
			this.AddFileButton.Size = new System.Drawing.Size(80, 80);
			this.AddFileButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
			this.AddFileButton.ToolTipText = "Add a file to the root of the XZP";
			this.AddFileButton.Click += new System.EventHandler(this.ToolStripInjectClick);
			// 
			// AddFolderButton
			// 
			this.AddFolderButton.AutoSize = false;
			this.AddFolderButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.AddFolderButton.Image = ((System.Drawing.Image)(resources.GetObject("AddFolderButton.Image")));
			this.AddFolderButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.AddFolderButton.Margin = new System.Windows.Forms.Padding(0, 1, 6, 0);
			this.AddFolderButton.Name = "AddFolderButton";
			this.AddFolderButton.Size = new System.Drawing.Size(80, 80);
			this.AddFolderButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
			this.AddFolderButton.ToolTipText = "Add a folder to the root of the XZP";
			this.AddFolderButton.Click += new System.EventHandler(this.ToolStripAddButtonClick);
			// 
			// TestButton
			// 
			this.TestButton.AutoSize = false;
			this.TestButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.TestButton.Image = ((System.Drawing.Image)(resources.GetObject("TestButton.Image")));
			this.TestButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.TestButton.Margin = new System.Windows.Forms.Padding(0, 1, 6, 0);
			this.TestButton.Name = "TestButton";
			this.TestButton.Size = new System.Drawing.Size(80, 80);
			this.TestButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
			this.TestButton.ToolTipText = "Test the extraction of the open XZP";
			this.TestButton.Click += new System.EventHandler(this.ToolStripTestClick);
			// 
			// SaveCopyButton
			// 
			this.SaveCopyButton.AutoSize = false;
			this.SaveCopyButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.SaveCopyButton.Image = ((System.Drawing.Image)(resources.GetObject("SaveCopyButton.Image")));
			this.SaveCopyButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.SaveCopyButton.Margin = new System.Windows.Forms.Padding(0, 1, 6, 0);
			this.SaveCopyButton.Name = "SaveCopyButton";
			this.SaveCopyButton.Size = new System.Drawing.Size(80, 80);
			this.SaveCopyButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
			this.SaveCopyButton.ToolTipText = "Save a copy of the open XZP";
			this.SaveCopyButton.Click += new System.EventHandler(this.ToolStripSaveClick);
			// 
			// toolStripDelete
			// 
			this.toolStripDelete.AutoSize = false;
			this.toolStripDelete.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.toolStripDelete.Image = ((System.Drawing.Image)(resources.GetObject("toolStripDelete.Image")));
			this.toolStripDelete.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.toolStripDelete.Margin = new System.Windows.Forms.Padding(0, 1, 0, 0);
			this.toolStripDelete.Name = "toolStripDelete";
			this.toolStripDelete.Size = new System.Drawing.Size(80, 80);
			this.toolStripDelete.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
			this.toolStripDelete.ToolTipText = "Delete the open XZP";
			this.toolStripDelete.Click += new System.EventHandler(this.ToolStripDeleteClick);
			// 
			// BrowserPathGroupBox
			// 
			this.BrowserPathGroupBox.Controls.Add(this.BrowserPathComboBox);
			this.BrowserPathGroupBox.Location = new System.Drawing.Point(9, 86);
			this.BrowserPathGroupBox.Name = "BrowserPathGroupBox";
			this.BrowserPathGroupBox.Size = new System.Drawing.Size(433, 38);
			this.BrowserPathGroupBox.TabIndex = 36;
			this.BrowserPathGroupBox.TabStop = false;
			this.BrowserPathGroupBox.Text = "Browser Path";
			// 
			// mnuTextFile
			// 
			this.mnuTextFile.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.buildToolStripMenuItem,
            this.refreshToolStripMenuItem});
			this.mnuTextFile.Name = "mnuTextFile";
			this.mnuTextFile.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			this.mnuTextFile.Size = new System.Drawing.Size(114, 48);
			// 
			// buildToolStripMenuItem
			// 
			this.buildToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.version1ToolStripMenuItem,
            this.version3ToolStripMenuItem1});
			this.buildToolStripMenuItem.Name = "buildToolStripMenuItem";
			this.buildToolStripMenuItem.Size = new System.Drawing.Size(113, 22);
			this.buildToolStripMenuItem.Text = "Build";
			// 
			// version1ToolStripMenuItem
			// 
			this.version1ToolStripMenuItem.Name = "version1ToolStripMenuItem";
			this.version1ToolStripMenuItem.Size = new System.Drawing.Size(122, 22);
			this.version1ToolStripMenuItem.Text = "Version 1";
			this.version1ToolStripMenuItem.Click += new System.EventHandler(this.Version1ToolStripMenuItemClick);
			// 
			// version3ToolStripMenuItem1
			// 
			this.version3ToolStripMenuItem1.Name = "version3ToolStripMenuItem1";
			this.version3ToolStripMenuItem1.Size = new System.Drawing.Size(122, 22);
			this.version3ToolStripMenuItem1.Text = "Version 3";
			this.version3ToolStripMenuItem1.Click += new System.EventHandler(this.Version3BuildClick);
			// 
			// refreshToolStripMenuItem
			// 
			this.refreshToolStripMenuItem.Name = "refreshToolStripMenuItem";
			this.refreshToolStripMenuItem.Size = new System.Drawing.Size(113, 22);
			this.refreshToolStripMenuItem.Text = "Refresh";
			this.refreshToolStripMenuItem.Click += new System.EventHandler(this.refreshToolStripMenuItem_Click);
			// 
			// OpenFileGroupBox
			// 
			this.OpenFileGroupBox.Controls.Add(this.OpenFileTextBox);
			this.OpenFileGroupBox.Location = new System.Drawing.Point(448, 86);
			this.OpenFileGroupBox.Name = "OpenFileGroupBox";
			this.OpenFileGroupBox.Size = new System.Drawing.Size(334, 38);
			this.OpenFileGroupBox.TabIndex = 38;
			this.OpenFileGroupBox.TabStop = false;
			this.OpenFileGroupBox.Text = "Open File";
			// 
			// InfoOuterGroupBox
			// 
			this.InfoOuterGroupBox.Controls.Add(this.InfoTab);
			this.InfoOuterGroupBox.Location = new System.Drawing.Point(448, 130);
			this.InfoOuterGroupBox.Name = "InfoOuterGroupBox";
			this.InfoOuterGroupBox.Size = new System.Drawing.Size(334, 368);
			this.InfoOuterGroupBox.TabIndex = 40;
			this.InfoOuterGroupBox.TabStop = false;
			this.InfoOuterGroupBox.Text = "Open File Information";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(6, 85);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(30, 13);
			this.label1.TabIndex = 9;
			this.label1.Text = "Size:";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(6, 25);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(39, 13);
			this.label2.TabIndex = 20;
			this.label2.Text = "Magic:";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(6, 55);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(35, 13);
			this.label3.TabIndex = 13;
			this.label3.Text = "Flags:";
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(6, 111);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(42, 13);
			this.label4.TabIndex = 16;
			this.label4.Text = "Entries:";
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem1,
            this.menuItem6,
            this.menuItem8});
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.OpenFileButton,
            this.CloseFileButton,
            this.menuItem4,
            this.ExitButton});
			this.menuItem1.Text = "File";
			// 
			// OpenFileButton
			// 
			this.OpenFileButton.Index = 0;
			this.OpenFileButton.Text = "Open File";
			this.OpenFileButton.Click += new System.EventHandler(this.OpenFileButton_Click);
			// 
			// CloseFileButton
			// 
			this.CloseFileButton.Index = 1;
			this.CloseFileButton.Text = "Close File";
			this.CloseFileButton.Click += new System.EventHandler(this.CloseFileButton_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 2;
			this.menuItem4.Text = "-";
			// 
			// ExitButton
			// 
			this.ExitButton.Index = 3;
			this.ExitButton.Text = "Exit ";
			this.ExitButton.Click += new System.EventHandler(this.ExitButton_Click);
			// 
			// menuItem6
			// 
			this.menuItem6.Index = 1;
			this.menuItem6.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.SettingsButton});
			this.menuItem6.Text = "Tools";
			// 
			// SettingsButton
			// 
			this.SettingsButton.Index = 0;
			this.SettingsButton.Text = "Settings";
			this.SettingsButton.Click += new System.EventHandler(this.SettingsButton_Click);
			// 
			// menuItem8
			// 
			this.menuItem8.Index = 2;
			this.menuItem8.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.AboutButton});
			this.menuItem8.Text = "Help";
			// 
			// AboutButton
			// 
			this.AboutButton.Index = 0;
			this.AboutButton.Text = "About";
			this.AboutButton.Click += new System.EventHandler(this.AboutButton_Click);
			// 
			// imageList1
			// 
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList1.Images.SetKeyName(0, "Folder.ico");
			// 
			// Form1
			// 
			this.AllowDrop = true;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Control;
			this.ClientSize = new System.Drawing.Size(792, 527);
			this.Controls.Add(this.StatusStrip);
			this.Controls.Add(this.toolStrip1);
			this.Controls.Add(this.BrowserPathGroupBox);
			this.Controls.Add(this.BrowserGroupBox);
			this.Controls.Add(this.InfoOuterGroupBox);
			this.Controls.Add(this.OpenFileGroupBox);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Menu = this.mainMenu1;
			this.Name = "Form1";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.Tag = "files";
			this.Text = "XZP Tool";
			this.Load += new System.EventHandler(this.Form1Load);
			this.StatusStrip.ResumeLayout(false);
			this.StatusStrip.PerformLayout();
			this.contextListView.ResumeLayout(false);
			this.InfoInnerGroupBox.ResumeLayout(false);
			this.InfoInnerGroupBox.PerformLayout();
			this.richTextBoxMenuStrip.ResumeLayout(false);
			this.InfoTab.ResumeLayout(false);
			this.xzpTabPage.ResumeLayout(false);
			this.DirectorySplit.Panel1.ResumeLayout(false);
			this.DirectorySplit.Panel2.ResumeLayout(false);
			this.DirectorySplit.ResumeLayout(false);
			this.BrowserGroupBox.ResumeLayout(false);
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.BrowserPathGroupBox.ResumeLayout(false);
			this.mnuTextFile.ResumeLayout(false);
			this.OpenFileGroupBox.ResumeLayout(false);
			this.OpenFileGroupBox.PerformLayout();
			this.InfoOuterGroupBox.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

        }
    }
}
