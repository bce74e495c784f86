/*
 * Runs the main window: a folder browser feeds paths to the open, build and add actions, and the
 * header of the opened package is parsed into fields that every later action reads. A package is
 * big-endian: a 22-byte header (magic, version, total size, an unused word, data offset, 16-bit
 * entry count), then a resource table holding size, offset and a length-prefixed name for each
 * file, then the file data in table order. Build, add and convert all run the same write sequence:
 * WriteTempHeader, WriteResourceTable, RsrcTableCleanup, WriteFilesToXuiz, WriteFileSize. Add,
 * convert and test first extract every entry into a temporary folder. The shared field FVer
 * selects how names are encoded and decoded, so each action sets it before it extracts or writes.
 */
namespace XZPTool {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;
    using XZPTool.Properties;

    public partial class Form1 : Form {
        /// <summary>
        /// Every package action reopens the file by this path. ClearInfoAndVars empties it, and the
        /// buttons that use it are enabled only after OpenXuiz succeeds.
        /// </summary>
        public string FName;//Open xuiz filename
        /// <summary>
        /// Counted from the end of the 22-byte header, so it equals the resource table's length in
        /// bytes. ExtractRsrc adds it and 22 to each entry offset to find that entry's data.
        /// </summary>
        public int DataOff;//Offset of data after resource table
        /// <summary>
        /// Read by OpenXuiz and used as the loop count for every extraction, so it has to come from
        /// the same file that is being extracted.
        /// </summary>
        public short FEntries;//Number of resources in header
        /// <summary>
        /// Holds the number of chars to read. For version 1, ExtractRsrc doubles the stored byte
        /// first, so this is not always the byte as stored.
        /// </summary>
        public int FilenameLength;//Length of filename in resource table
        public string UnpackDir;//Folder created to extract to for extracting
        public string BFolder;//Folder to pack for building
        /// <summary>
        /// BOff is the data offset of the entry being written and NOff is the size of the entry
        /// before it. Callers zero both before WriteResourceTable so that the first entry starts at
        /// offset 0.
        /// </summary>
        public int BOff;//Offset for the resource located in the build procedures
        public int NOff;//For the arithmatic of the location in the build procedures
        public string NextDir;//Same function as [BFolder] only for building
        public string NodePath; //CLean path to selected drive and folder in explorer
        /// <summary>
        /// A value of 1 or 3 selects the name encoding in ExtractRsrc and WriteRsrcToTable. Any
        /// value other than 1 makes WriteTempHeader write version 3 and WriteRsrcToTable write
        /// version 3 style names.
        /// </summary>
        public int FVer; //File version holder

        /// <summary>
        /// Order matters here. The controls must exist before the browser fills them, and the
        /// package buttons start disabled because no file is open yet.
        /// </summary>
        public Form1() {
            InitializeComponent();
            DirectoryViewStartup();
            ClickStartup();
            ButtonDisable();
        }

        private void Form1Load(object sender, EventArgs e) { }

        //--------------------------------------------------------------------------------------------//
        // Directory View Methods Start                                                               //
        //--------------------------------------------------------------------------------------------//
        #region DV Methods
        public string ComboDrive; //Combo box drive

        /// <summary>
        /// The desktop folder goes in first so that index 0 can be selected and the tree built from
        /// it; the drive letters are appended after it. SelectionChangeCommitted fires only on a
        /// user choice, so setting SelectedIndex here does not rebuild the tree a second time.
        /// </summary>
        private void DirectoryViewStartup() {
            BrowserPathComboBox.Items.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            ComboDrive = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            BrowserPathComboBox.SelectedIndex = 0;
            PopulateTreeView();
            TreeView.NodeMouseClick += TreeView1NodeMouseClick;
            BrowserPathComboBox.SelectionChangeCommitted += ComboBox1SelectionChangeCommitted;
            PopulateDrives();
        }

        //Add methods to check for drag and drop
        private void ClickStartup() {
            DragEnter += Form1DragEnter;
            DragDrop += Form1DragDrop;
        }

        /// <summary>
        /// Disables every action that needs an open package. ButtonEnable reverses this once
        /// OpenXuiz has read a header, so the handlers behind these buttons are reached only while
        /// FName names a package.
        /// </summary>
        private void ButtonDisable() {
            ExtractToButton.Enabled = false;
            AddFileButton.Enabled = false;
            AddFolderButton.Enabled = false;
            ConvertButton.Enabled = false;
            TestButton.Enabled = false;
            SaveCopyButton.Enabled = false;
            toolStripDelete.Enabled = false;
            CloseFileButton.Enabled = false;
        }

        private void ButtonEnable() {
            ExtractToButton.Enabled = true;
            AddFileButton.Enabled = true;
            AddFolderButton.Enabled = true;
            ConvertButton.Enabled = true;
            TestButton.Enabled = true;
            SaveCopyButton.Enabled = true;
            toolStripDelete.Enabled = true;
            CloseFileButton.Enabled = true;
        }

        //Get the parent node to construct the path from
        private string _uplevel;
        /// <summary>
        /// Path of the last clicked tree node as built by CheckParent. OpenToolStripMenuItem1Click
        /// joins list item names onto it.
        /// </summary>
        private static string _sub;
        /// <summary>
        /// Builds a backslash-joined path from the root node's text down to this node, recursing to
        /// the parent first. For a root labelled C:\ with a child skins it returns C:\\skins. The
        /// result also lands in _uplevel, which each level of the recursion overwrites.
        /// </summary>
        private string CheckParent(TreeNode child) {
            if (child.Parent != null) {
                _uplevel = CheckParent(child.Parent) + "\\" + child.Text;
            } else {
                _uplevel = child.Text;
            }

            return _uplevel;
        }

        //Reload explorer
        private void ComboBox1SelectionChangeCommitted(object sender, EventArgs e) {
            // Clears the list and the tree, then rebuilds the tree from the newly chosen root.
            // BeginUpdate/EndUpdate keep the tree from repainting while its nodes are cleared.
            ListView.Items.Clear();
            TreeView.BeginUpdate();

            try {
                TreeView.Nodes.Clear();
            } finally {
                TreeView.EndUpdate();
            }

            // The selected item is either the desktop path or a drive string such as C:\, and it
            // becomes the new root.
            ComboDrive = BrowserPathComboBox.SelectedItem.ToString();

            PopulateTreeView();
        }

        //Get directories from combo box
        private void GetDirectories(IEnumerable<DirectoryInfo> subDirs, TreeNode nodeToAddTo) {
            // Walks the whole subtree eagerly and depth first, so a drive root can take a long
            // time to load. Each node's Tag holds its DirectoryInfo, which the click handler lists
            // later.
            foreach (var subDir in subDirs) {
                var aNode = new TreeNode(subDir.Name, 0, 0);
                aNode.Tag = subDir;
                aNode.ImageKey = Resources.Form1_GetDirectories_folder;
                try {
                    var subSubDirs = subDir.GetDirectories();
                    if (subSubDirs.Length != 0) {
                        GetDirectories(subSubDirs, aNode);
                    }
                    nodeToAddTo.Nodes.Add(aNode);
                } catch {
                    continue;
                }
            }
        }

        //Update tree from combo box
        private void PopulateTreeView() {
            var dir = new DirectoryInfo(ComboDrive);
            // A root that does not exist leaves the tree empty instead of throwing.
            if (dir.Exists) {
                var root = new TreeNode(dir.Name) {
                    Tag = dir
                };
                GetDirectories(dir.GetDirectories(), root);
                TreeView.Nodes.Add(root);
            }
        }

        //Add combo box drives
        private void PopulateDrives() {
            // Drive letters are appended after the desktop entry, so index 0 always stays the
            // desktop.
            try {
                var drives = Environment.GetLogicalDrives();
                foreach (var item in drives) {
                    BrowserPathComboBox.Items.Add(item);
                }
            } catch (Exception exception) {
                MessageBox.Show(exception.ToString());
            }
        }

        //Explorer
        private void TreeView1NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e) {
            // A right click on a node records its folder path in NodePath for the Build menu and
            // shows that menu. A right click that hits no node ends here. A click with either
            // button then lists the clicked node's contents.
            if (e.Button == MouseButtons.Right) {
                var p = new Point(e.X, e.Y);
                var n = TreeView.GetNodeAt(p);
                var dPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (n != null) {
                    // The desktop root node is labelled with the desktop folder's own name, and
                    // FullPath starts with that label. The path is therefore rebuilt from the
                    // desktop path minus its last seven characters, followed by FullPath. Drive
                    // roots carry the drive path itself as their label, so FullPath is used as it
                    // stands.
                    NodePath = ComboDrive == dPath
                        ? string.Format("{0}\\{1}", dPath.Remove(dPath.Length - 7, 7), n.FullPath)
                        : n.FullPath;
                    mnuTextFile.Show(TreeView, p);
                } else {
                    return;
                }
            }

            // _uplevel is reset before CheckParent walks up from the clicked node, and _sub keeps
            // the result for the Open context item.
            _uplevel = "";
            var tn = e.Node;
            _sub = CheckParent(tn);
            textBox2.Text = _sub;

            ListView.Items.Clear();
            // The Tag set in GetDirectories or PopulateTreeView supplies the folder to list:
            // subfolders first, then files, each with its type and last access date.
            var info = (DirectoryInfo) tn.Tag;
            foreach (var d in info.GetDirectories()) {
                var lvi = new ListViewItem(d.Name, 0);
                var sub = new[]{
                    new ListViewItem.ListViewSubItem(lvi, "Directory"),
                    new ListViewItem.ListViewSubItem(lvi, d.LastAccessTime.ToShortDateString())
                };
                lvi.SubItems.AddRange(sub);
                ListView.Items.Add(lvi);
            }

            foreach (var f in info.GetFiles()) {
                var lvi = new ListViewItem(f.Name, 1);
                var sub = new[]{
                    new ListViewItem.ListViewSubItem(lvi, "File"),
                    new ListViewItem.ListViewSubItem(lvi, f.LastAccessTime.ToShortDateString())
                };
                lvi.SubItems.AddRange(sub);
                ListView.Items.Add(lvi);
            }

            ListView.AutoResizeColumns(ColumnHeaderAutoResizeStyle.HeaderSize);

        }
        #endregion

        //--------------------------------------------------------------------------------------------//
        // Directory View Methods End                                                                 //
        //--------------------------------------------------------------------------------------------//
        #region Drag and Drop
        private void Form1DragEnter(object sender, DragEventArgs e) {
            // Only file drops are accepted, and they are shown as a copy.
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void Form1DragDrop(object sender, DragEventArgs e) {
            try {
                // Each dropped file is tested by reading its first four bytes, swapping them from
                // big-endian and comparing them with the package magic. Matching files are opened
                // one after another, so when several are dropped the last one stays open. The
                // first file that does not match shows a message and stops the rest.
                var files = (string[])e.Data.GetData(DataFormats.FileDrop, false);
                foreach (var item in files) {
                    var magic = ReadMagic(item);
                    if (magic == 1481984346) {//Test for file type of Xuiz and open if success
                        FName = item; //open after drag and drop of file
                        InfoTab.SelectedTab = xzpTabPage;
                        OpenFileTextBox.Text = item;
                        MessageBox.Show(string.Format("Opened file {0}", FName));
                        toolStripStatusLabel1.Text = string.Format("Opening: Opened {0}", FName);
                        OpenXuiz();
                    } else {
                        MessageBox.Show(Resources.Form1_Form1DragDrop_The_file_dropped_to_open_is_not_a_valid_XZP_file);
                        return;
                    }
                }
            } catch (Exception exception) {
                MessageBox.Show(exception.ToString());
            }
        }

        #endregion
        //--------------------------------------------------------------------------------------------//
        // UI Event Start                                                                             //
        //--------------------------------------------------------------------------------------------//
        #region UI
        private void OpenToolStripMenuItemClick(object sender, EventArgs e) {
            OpenFileGlobal();
        }

        private void CloseFileToolStripMenuItemClick(object sender, EventArgs e) {
            // Returns the window to its no-file state: header fields and FName are cleared and the
            // package actions are disabled.
            ClearInfoAndVars();
            ButtonDisable();
            StatusRichTextBox.Clear();
        }


        private void AboutToolStripMenuItemClick(object sender, EventArgs e) {
            var about = new AboutBox1();
            about.ShowDialog();
        }

        private void ExitToolStripMenuItem1Click(object sender, EventArgs e) {
            Close(); //Close the Application
        }

        private void ToolStripOpenClick(object sender, EventArgs e) {
            OpenFileGlobal();
        }

        private void OptionsToolStripMenuItemClick(object sender, EventArgs e) {
            MessageBox.Show(Resources.Form1_ToolStripSettingsClick_Nothing_to_set_yet___);
        }

        private void OpenToolStripMenuItem1Click(object sender, EventArgs e) {
            try {
                var dPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (ListView.FocusedItem == null) {
                    return;
                }
                string p;
                if (ComboDrive == dPath) {
                    var path = string.Format("{0}\\{1}", _sub, ListView.FocusedItem.Text);
                    p = ComboDrive + path.Substring(Path.GetFileNameWithoutExtension(ComboDrive).Length);
                } else {
                    p = string.Format("{0}\\{1}", _sub, ListView.FocusedItem.Text);
                }

                // Only the first four bytes are read to test the magic before the file is accepted
                // as the open package.
                var magic = ReadMagic(p);
                if (magic == 1481984346) {//Test for file type of Xuiz and open if success
                    FName = p;
                    InfoTab.SelectedTab = xzpTabPage;
                    OpenFileTextBox.Text = FName;
                    MessageBox.Show(string.Format("Opened file {0}", FName));
                    toolStripStatusLabel1.Text = string.Format("Opening: Opened {0}", FName);
                    OpenXuiz();
                } else {
                    MessageBox.Show(Resources.Form1_OpenToolStripMenuItem1Click_The_file_selected_is_not_a_valid_XZP_file);
                }
            } catch (Exception exception) when (exception is UnauthorizedAccessException || exception is IOException) {
                MessageBox.Show(Resources.Form1_OpenToolStripMenuItem1Click_Unable_to_open__Make_sure_you_selected_a_valid_XZP_and_that_you_have_access_to_it);
            }
        }


        private void ClearToolStripMenuItemClick(object sender, EventArgs e) {
            StatusRichTextBox.Clear();
        }
        #endregion
        //--------------------------------------------------------------------------------------------//
        // UI Event End                                                                               //
        //--------------------------------------------------------------------------------------------//
        //--------------------------------------------------------------------------------------------//
        // Methods Start                                                                              //
        //--------------------------------------------------------------------------------------------//
        #region Common UI and Methods
        private void WriteLog(string line) {
            // Inserts at the start of the box with an empty selection, so the newest line appears
            // on top and nothing is replaced. Callers supply their own line breaks.
            StatusRichTextBox.SelectionStart = 0;
            StatusRichTextBox.SelectionLength = 0;
            StatusRichTextBox.SelectedText = line;
        }

        /// <summary>
        /// Only FName and the display are reset. DataOff and FEntries keep their old values until
        /// the next OpenXuiz overwrites them.
        /// </summary>
        private void ClearInfoAndVars() {
            var empty = string.Empty;
            MagicTextBox.Text = empty;
            VersionTextBox.Text = empty;
            SizeTextBox.Text = empty;
            EntriesTextBox.Text = empty;
            FName = empty;
            toolStripStatusLabel1.Text = empty;
            StatusRichTextBox.Clear();
            OpenFileTextBox.Text = empty;
        }
        #endregion

        #region File Browsing and Extracting
        private void OpenFileGlobal() {
            try {
                var ofd = new OpenFileDialog {
                    Title = Resources.Form1_OpenFileGlobal_Open_File,
                    Filter = Resources.Form1_OpenFileGlobal_All_Files_____XUIZ_Files___xuiz_XZP_Files___xzp,
                    CheckFileExists = true,
                    CheckPathExists = true, 
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };
                if (ofd.ShowDialog() != DialogResult.OK) {
                    return;
                }
                FName = ofd.FileName;

                var tempInfo = new FileInfo(FName);
                
                // An empty file is rejected here. ReadInt32 would otherwise throw end-of-stream,
                // as it also does for files shorter than four bytes; the outer catch reports that
                // case.
                if(tempInfo.Length == 0) {
                    MessageBox.Show(Resources.Form1_OpenFileGlobal_The_selected_file_is_empty_);
                    return;
                }

                // The first four bytes are read as a little-endian int and then swapped, so the
                // comparison is made against the magic in the file's big-endian order.
                var magic = ReadMagic(FName);

                if (magic == 1481984346) { // Open the file
                    InfoTab.SelectedTab = xzpTabPage;
                    OpenFileTextBox.Text = FName;
                    toolStripStatusLabel1.Text = string.Format("Opened File: {0}", FName);
                    OpenXuiz();
                } else {
                    // X2 pads to at least two hex digits. The swapped value is shown, so the
                    // digits follow the byte order in the file.
                    MessageBox.Show(string.Format("The file {0} with magic 0x{1} is not supported or corrupt", FName, magic.ToString("X2")));
                    FName = string.Empty;
                }

            } catch (Exception exception) {
                MessageBox.Show(exception.ToString());
            }
        }

        /// <summary>
        /// Reads a file's first four bytes as the big-endian magic. The reader is closed even when
        /// the file is too short, so a refused file is not left open.
        /// </summary>
        private static int ReadMagic(string path) {
            var br = new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read));
            try {
                return SwapInt32(br.ReadInt32());
            } finally {
                br.Close();
            }
        }

        /// <summary>
        /// Rereads the header so that FVer matches the open file's version before ExtractXuiz runs,
        /// because ExtractRsrc decodes names according to FVer.
        /// </summary>
        private void ExtractfileGlobal() {
            try {
                var br = new BinaryReader(File.Open(FName, FileMode.Open, FileAccess.Read));

                var magic = SwapInt32(br.ReadInt32());
                FVer = SwapInt32(br.ReadInt32());
                br.Close();

                if (magic == 1481984346) {//Xuiz
                    ExtractXuiz();
                } else {//Not supported type
                    MessageBox.Show(string.Format("No valid extraction method for file type {0}", magic));
                }
            } catch (Exception exception) {
                MessageBox.Show(exception.ToString());
            }
        }
        #endregion

        #region Xuiz Methods
        #region Xuiz Open
        /// <summary>
        /// Parses the header fields in file order: four magic chars, version, total size, one
        /// skipped word, data offset and entry count. DataOff and FEntries are kept for later
        /// extraction; the other fields are only displayed. Success enables the package buttons.
        /// </summary>
        private void OpenXuiz() {
            try {
                var br = new BinaryReader(File.Open(FName, FileMode.Open, FileAccess.Read));
                br.BaseStream.Seek(0, SeekOrigin.Begin);
                var magic = new string(br.ReadChars(4));
                MagicTextBox.Text = magic;
                var flags = SwapInt32(br.ReadInt32());
                // Shown in hex, so version 3 appears as 03 and a size of 72 appears as 48.
                VersionTextBox.Text = flags.ToString("X2");
                var size = SwapInt32(br.ReadInt32());
                SizeTextBox.Text = size.ToString("X2");

                // Skips the unused word that WriteTempHeader writes as zero at offset 12.
                br.BaseStream.Seek(4, SeekOrigin.Current);

                DataOff = SwapInt32(br.ReadInt32());

                FEntries = SwapInt16(br.ReadInt16());
                EntriesTextBox.Text = FEntries.ToString();
                br.Close();
                WriteLog(string.Format("-- Opened:  {0}\n", FName));
                toolStripStatusLabel1.Text = string.Format("-- Opened:  {0}", FName);
                ButtonEnable();
            } catch (Exception exception) {
                MessageBox.Show(exception.ToString());
            }
        }
        #endregion

        #region Xuiz Extract

        /// <summary>
        /// Writes every entry into the chosen folder. UnpackDir has to be set before ExtractRsrc
        /// runs, because ExtractRsrc builds each output path from it.
        /// </summary>
        private void ExtractXuiz() {
            try {
                var fb = new FolderBrowserDialog();
                fb.ShowNewFolderButton = true;
                fb.Description = Resources.Form1_ExtractXuiz_Select_a_folder_to_Save_the_extracted_files_to;
                if (fb.ShowDialog() != DialogResult.OK) {
                    return;
                }
                UnpackDir = fb.SelectedPath;
                WriteLog(string.Format("-- Extracting Xzp to {0}\n", UnpackDir));
                // CreateDirectory does nothing when the folder already exists. Extracting into an
                // existing folder therefore merges with it, and FileMode.Create in ExtractRsrc
                // overwrites files of the same name.
                Directory.CreateDirectory(UnpackDir);

                var br = new BinaryReader(File.Open(FName, FileMode.Open, FileAccess.Read));

                // The table starts right after the fixed 22-byte header. ExtractRsrc leaves the
                // reader at the next entry, so the loop walks the table from start to end.
                br.BaseStream.Seek(22, SeekOrigin.Begin); //Seek to start of resource table after info location DataOff

                for (var i = 0; i < FEntries; i++) {
                    ExtractRsrc(br);//Extract from the resource table
                }
                WriteLog("-- Finished Extracting\n");
                toolStripStatusLabel1.Text = string.Format("Finished Extracting:  {0}  to: {1}", FName, UnpackDir);
                br.Close();
            } catch (Exception exception) {
                MessageBox.Show(exception.ToString());
            }
        }

        private void ToolStripExtractClick(object sender, EventArgs e) {
            ExtractfileGlobal();
        }
        #endregion

        #region Xuiz Build


        /// <summary>
        /// Runs the same build sequence as BuildXuiz, but the source folder is NodePath, set by a
        /// right click in the tree. FVer is set by the menu handler that calls this method.
        /// </summary>
        private void BuildXuizFromDirectoryView() {
            try {
                BFolder = NodePath; //Get folder to build xzp from treeview

                var sfd = new SaveFileDialog();
                sfd.Title = Resources.Form1_BuildXuizFromDirectoryView_Select_a_file_name_to_save_to;
                sfd.DefaultExt = "xzp";
                sfd.Filter = Resources.Form1_BuildXuizFromDirectoryView_XZP_Files____xzp____xzp_Xuiz_files____xuiz____xuiz_All_files__________;
                sfd.FilterIndex = 3;
                sfd.RestoreDirectory = true;
                sfd.CheckPathExists = true;
                sfd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (sfd.ShowDialog() != DialogResult.OK) {
                    return;
                }
                var newFile = sfd.FileName;
                //Get number of files in build directory
                var uFiles = Directory.GetFiles(BFolder, "*.*", SearchOption.AllDirectories).Length;

                //Write header with filecount then gather offsets
                var bw = new BinaryWriter(File.Open(newFile, FileMode.Create));
                // The write order is fixed. The header holds placeholders, and the table is
                // written with offsets counted from zero. RsrcTableCleanup patches in the data
                // offset once the table's length is known. The file bytes follow in the same
                // traversal order as the table, and WriteFileSize patches in the total last. NOff
                // and BOff must be zeroed first, or offsets would continue from the previous
                // build.
                WriteTempHeader(uFiles, bw);
                NOff = 0;
                BOff = 0;
                WriteResourceTable(BFolder, bw);
                RsrcTableCleanup(bw); //move back to just write size
                WriteFilesToXuiz(BFolder, bw);
                WriteFileSize(bw);
                bw.Close();
                WriteLog(string.Format("-- SucessfullyCreated Xzp at {0}\n", newFile));
                toolStripStatusLabel1.Text = string.Format("Sucessfully Created {0}", newFile);
            } catch (Exception exception) {
                MessageBox.Show(exception.ToString());
            }
        }

        /// <summary>
        /// Asks for a source folder and a target name, then builds a package of every file under
        /// that folder. The entry count written into the header comes from a recursive file count,
        /// and it must equal the number of entries that WriteResourceTable emits.
        /// </summary>
        private void BuildXuiz() {
            try {
                //Get folder to build xzp
                var getFolder = new FolderBrowserDialog();
                getFolder.ShowNewFolderButton = false;
                getFolder.Description = Resources.Form1_BuildXuiz_Select_a_folder_containing_the_files_for_the_XZP;
                if (getFolder.ShowDialog() != DialogResult.OK) {
                    return;
                }
                // BFolder has to be the build root, because WriteRsrcToTable strips its length
                // plus one from each path to form the stored name.
                BFolder = getFolder.SelectedPath;
                //Name XZP
                var sfd = new SaveFileDialog();
                sfd.Title = Resources.Form1_BuildXuizFromDirectoryView_Select_a_file_name_to_save_to;
                sfd.DefaultExt = "xzp";
                sfd.Filter = Resources.Form1_BuildXuiz_Xuiz_files____xuiz____xuiz_All_files___________XZP_Files____xzp____xzp;
                sfd.FilterIndex = 3;
                sfd.RestoreDirectory = true;
                sfd.CheckPathExists = true;
                sfd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (sfd.ShowDialog() != DialogResult.OK) {
                    return;
                }
                var newFile = sfd.FileName;
                //Get number of files in build directory
                var uFiles = Directory.GetFiles(BFolder, "*.*", SearchOption.AllDirectories).Length;

                //Write header with filecount then gather offsets
                var bw = new BinaryWriter(File.Open(newFile, FileMode.Create));
                WriteTempHeader(uFiles, bw);
                NOff = 0;
                BOff = 0;
                WriteResourceTable(BFolder, bw);
                RsrcTableCleanup(bw); //move back to just write size
                WriteFilesToXuiz(BFolder, bw);
                WriteFileSize(bw);
                bw.Close();
                WriteLog(string.Format("-- Sucessfully Created Xzp at {0}\n", newFile));
                toolStripStatusLabel1.Text = string.Format("Sucessfully Created {0}", newFile);
            } catch (Exception exception) {
                MessageBox.Show(exception.ToString());
            }
        }

        /// <summary>
        /// FVer drives WriteTempHeader and WriteRsrcToTable during the build. It is reset to 0
        /// afterwards, whether the build finished or the user cancelled a dialog.
        /// </summary>
        private void Version1ToolStripMenuItem1Click(object sender, EventArgs e) {
            FVer = 1;
            BuildXuiz();
            FVer = 0;
        }

        private void Version3ToolStripMenuItemClick(object sender, EventArgs e) {
            FVer = 3;
            BuildXuiz();
            FVer = 0;
        }

        private void Version1ToolStripMenuItemClick(object sender, EventArgs e) {
            FVer = 1;
            BuildXuizFromDirectoryView();
            FVer = 0;
        }

        private void Version3BuildClick(object sender, EventArgs e) {
            FVer = 3;
            BuildXuizFromDirectoryView();
            FVer = 0;
        }

        /// <summary>
        /// Reads the version from the second header word and passes it on through FVer. XzpAddFile
        /// then extracts names in the file's own format and writes the rebuilt package in the same
        /// version. Any other version is refused.
        /// </summary>
        private void ToolStripInjectClick(object sender, EventArgs e) {
            var br = new BinaryReader(File.Open(FName, FileMode.Open, FileAccess.Read));

            SwapInt32(br.ReadInt32());

            var fVer = SwapInt32(br.ReadInt32());
            br.Close();
            if (fVer == 1) {
                FVer = 1;
                XzpAddFile();
            } else if (fVer == 3) {
                FVer = 3;
                XzpAddFile();
            } else {
                MessageBox.Show(Resources.Form1_ToolStripInjectClick_Failed_to_add_a_file_to_the_XZP);
            }
            
        }

        /// <summary>
        /// Adds a file by extracting every entry to a temporary folder, copying the new file into
        /// it and rebuilding the package over the original path. The temporary folder is the
        /// package's full path with temp appended, so C:\skins\a.xzp uses C:\skins\a.xzptemp.
        /// </summary>
        private void XzpAddFile() {
            try {
                //Get the file to inject
                var getFile = new OpenFileDialog {
                    Title = Resources.Form1_XzpAddFile_Open_a_file_to_add_to_the_XZP,
                    Filter = Resources.Form1_XzpAddFile_All_Files____,
                    CheckFileExists = true,
                    CheckPathExists = true,
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                if (getFile.ShowDialog() != DialogResult.OK) {
                    return;
                }
                //Create temp directory to add file
                UnpackDir = string.Format("{0}temp", Path.GetFullPath(FName));
                //The file to inject
                var fileToAdd = getFile.FileName;
                var fileToAddName = string.Format("{0}\\{1}", UnpackDir, Path.GetFileName(fileToAdd));
                //Build the xzp
                BFolder = UnpackDir;

                Directory.CreateDirectory(UnpackDir); //Make the folder before seeing if it exists (case most likely)
                //We need to see if the file already exists
                //Just exctract, add, build like a file iteration
                var br = new BinaryReader(File.Open(FName, FileMode.Open, FileAccess.Read));
                br.BaseStream.Seek(22, SeekOrigin.Begin); //Seek to start of resource table after info location DataOff

                for (var i = 0; i < FEntries; i++) {
                    ExtractRsrc(br); //Extract from the resource table
                }
                br.Close();

                // A name that is already in the package root is refused rather than overwritten.
                // The check runs after extraction, so it sees the extracted copy.
                if (File.Exists(fileToAddName)) {
                    MessageBox.Show(Resources.Form1_XzpAddFile_The_selected_file_is_already_in_the_XZP__please_replace_manually);
                    return;
                }

                // The new file always goes to the root of the package.
                File.Copy(fileToAdd, fileToAddName);
                //Name XZP
                var newFile = FName;
                //Get number of files in build directory
                var uFiles = Directory.GetFiles(UnpackDir, "*.*", SearchOption.AllDirectories).Length;

                //Write header with filecount then gather offsets
                var bw = new BinaryWriter(File.Open(newFile, FileMode.Create));
                // FileMode.Create truncates the original package. This step comes after extraction
                // because the rebuild reads only from the temporary folder.
                WriteTempHeader(uFiles, bw);
                NOff = 0;
                BOff = 0;
                WriteResourceTable(UnpackDir, bw);
                RsrcTableCleanup(bw); //move back to just write size
                WriteFilesToXuiz(UnpackDir, bw);
                WriteFileSize(bw);
                bw.Close();
                WriteLog(string.Format("-- Sucessfully Created Xzp at {0}\n", newFile));
                toolStripStatusLabel1.Text = string.Format("Sucessfully Created {0}", newFile);
                //delete the temp directory
                Directory.Delete(UnpackDir, true);
                MessageBox.Show(Resources.Form1_XzpAddFile_The_selected_file_was_added_to_the_XZP);
                WriteLog(string.Format("-- Adding: {0} is Updated\n", FName));
                // Rereads the rewritten header so that FEntries and DataOff match the new file for
                // later actions.
                OpenXuiz();
            } catch (Exception exception) {
                MessageBox.Show(exception.ToString());
            }
        }

        /// <summary>
        /// Works like XzpAddFile but copies a whole folder tree under the package root. An existing
        /// folder of that name is merged, and CopyAll overwrites files with the same names.
        /// </summary>
        private void XzpAddFolder() {
            try {
                //Get the folder to inject
                var getFolder = new FolderBrowserDialog {
                    ShowNewFolderButton = false,
                    Description = Resources.Form1_XzpAddFolder_Select_a_folder_to_add_to_the_XZP,
                };
                if (getFolder.ShowDialog() != DialogResult.OK) {
                    return;
                }
                //Create temp directory to add folder
                UnpackDir = string.Format("{0}temp", Path.GetFullPath(FName));
                //The folder to inject
                var folderToAdd = getFolder.SelectedPath;
                var folderToAddName = string.Format("{0}\\{1}", UnpackDir, Path.GetFileName(folderToAdd));
                var folderToAddInfo = new DirectoryInfo(folderToAddName);
                var folderAddInfo = new DirectoryInfo(folderToAdd);
                //Build the xzp
                BFolder = UnpackDir;
                Directory.CreateDirectory(UnpackDir);
                //Just exctract, add, build like a file iteration
                var br = new BinaryReader(File.Open(FName, FileMode.Open, FileAccess.Read));
                br.BaseStream.Seek(22, SeekOrigin.Begin); //Seek to start of resource table after info location DataOff

                for (var i = 0; i < FEntries; i++) {
                    ExtractRsrc(br); //Extract from the resource table
                }
                br.Close();

                CopyAll(folderAddInfo, folderToAddInfo);
                //Name XZP
                var newFile = FName;
                //Get number of files in build directory
                var uFiles = Directory.GetFiles(UnpackDir, "*.*", SearchOption.AllDirectories).Length;

                //Write header with filecount then gather offsets
                var bw = new BinaryWriter(File.Open(newFile, FileMode.Create));
                WriteTempHeader(uFiles, bw);
                NOff = 0;
                BOff = 0;
                WriteResourceTable(UnpackDir, bw);
                RsrcTableCleanup(bw); //move back to just write size
                WriteFilesToXuiz(UnpackDir, bw);
                WriteFileSize(bw);
                bw.Close();
                WriteLog(string.Format("-- Sucessfully Created Xzp at {0}\n", newFile));
                toolStripStatusLabel1.Text = string.Format("Sucessfully Created {0}", newFile);
                //delete the temp directory
                Directory.Delete(UnpackDir, true);
                MessageBox.Show(Resources.Form1_XzpAddFolder_The_selected_folder_was_added_to_the_XZP);
                WriteLog(string.Format("-- Adding: {0} is Updated\n", FName));
                OpenXuiz();
            } catch (Exception exception) {
                MessageBox.Show(exception.ToString());
            }
        }

        private void ToolStripAddButtonClick(object sender, EventArgs e) {
            try {
                var br = new BinaryReader(File.Open(FName, FileMode.Open, FileAccess.Read));

                SwapInt32(br.ReadInt32());
                var ver = SwapInt32(br.ReadInt32());
                br.Close();
                if (ver == 1) {
                    FVer = 1;
                    XzpAddFolder();
                } else if (ver == 3) {
                    FVer = 3;
                    XzpAddFolder();
                } else {
                    MessageBox.Show(Resources.Form1_ToolStripAddButtonClick_Failed_to_add_a_folder_to_the_XZP);
                }
            } catch (Exception exception) {
                MessageBox.Show(exception.ToString());
            }
        }

        /// <summary>
        /// Copies files first and then subfolders, depth first, overwriting existing files and
        /// logging each copied file's name. An error ends the whole copy and reaches the caller,
        /// which then does not rebuild the package.
        /// </summary>
        private void CopyAll(DirectoryInfo source, DirectoryInfo target) {
            if(!Directory.Exists(target.FullName)) {
                Directory.CreateDirectory(target.FullName);
            }
            foreach(var f in source.GetFiles()) {
                WriteLog(f.Name);
                f.CopyTo(Path.Combine(target.ToString(), f.Name), true);
            }
            foreach(var d in source.GetDirectories()) {
                var then = target.CreateSubdirectory(d.Name);
                CopyAll(d, then);
            }
        }

        /// <summary>
        /// Only a version 3 file is converted here. FVer is set to 3 so that XzpConvertv1 decodes
        /// the names correctly while it extracts.
        /// </summary>
        private void ToVersion1ToolStripMenuItemClick(object sender, EventArgs e) {
            try {
                var br = new BinaryReader(File.Open(FName, FileMode.Open, FileAccess.Read));

                SwapInt32(br.ReadInt32());

                var fVer = SwapInt32(br.ReadInt32());
                br.Close();
                if (fVer == 3) {
                    FVer = 3;
                    XzpConvertv1();
                } else if (fVer == 1) {
                    MessageBox.Show(Resources.Form1_ToVersion1ToolStripMenuItemClick_The_open_XZP_file_is_already_version_1);
                } else {
                    MessageBox.Show(Resources.Form1_ToolStripInjectClick_Failed_to_add_a_file_to_the_XZP);
                }
            } catch (Exception exception) {
                MessageBox.Show(exception.ToString());
            }
        }

        /// <summary>
        /// Only a version 1 file is converted here. FVer is set to 1 so that extraction reads the
        /// two-byte names before XzpConvertv3 switches to version 3 for writing.
        /// </summary>
        private void ToolStripConvertv3Click(object sender, EventArgs e) {
            try {
                var br = new BinaryReader(File.Open(FName, FileMode.Open, FileAccess.Read));

                SwapInt32(br.ReadInt32());

                var fVer = SwapInt32(br.ReadInt32());
                br.Close();
                if (fVer == 3) {
                    MessageBox.Show(Resources.Form1_ToolStripConvertv3Click_The_open_XZP_file_is_already_version_3);

                } else if (fVer == 1) {
                    FVer = 1;
                    XzpConvertv3();
                } else {
                    MessageBox.Show(Resources.Form1_ToolStripInjectClick_Failed_to_add_a_file_to_the_XZP);
                }
            } catch (Exception exception) {
                MessageBox.Show(exception.ToString());
            }
        }

        /// <summary>
        /// Extracts the package to the temporary folder under the source version, then builds a
        /// version 1 copy at a path the user chooses. The open package on disk stays unchanged and
        /// stays the open file.
        /// </summary>
        private void XzpConvertv1() {
            try {
                UnpackDir = string.Format("{0}temp", Path.GetFullPath(FName));
                //Build the xzp
                BFolder = UnpackDir;
                Directory.CreateDirectory(UnpackDir);
                //Extact the xzp to the temp directory
                var br = new BinaryReader(File.Open(FName, FileMode.Open, FileAccess.Read));
                br.BaseStream.Seek(22, SeekOrigin.Begin); //Seek to start of resource table after info location DataOff

                for (var i = 0; i < FEntries; i++) {
                    ExtractRsrc(br); //Extract from the resource table
                }
                br.Close();

                //Get file
                var sfd = new SaveFileDialog();
                sfd.Title = Resources.Form1_BuildXuizFromDirectoryView_Select_a_file_name_to_save_to;
                sfd.DefaultExt = "xzp";
                sfd.Filter = Resources.Form1_BuildXuizFromDirectoryView_XZP_Files____xzp____xzp_Xuiz_files____xuiz____xuiz_All_files__________;
                sfd.FilterIndex = 3;
                sfd.RestoreDirectory = true;
                sfd.CheckPathExists = true;
                sfd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (sfd.ShowDialog() != DialogResult.OK) {
                    MessageBox.Show(Resources.Form1_XzpConvertv1_No_file_name_was_selected_to_save_to);
                    return;
                }
                var newFile = sfd.FileName;
                // This has to come after extraction. ExtractRsrc reads names according to FVer, so
                // switching earlier would misread a version 3 table.
                FVer = 1;
                //Get number of files in build directory
                var uFiles = Directory.GetFiles(UnpackDir, "*.*", SearchOption.AllDirectories).Length;

                //Write header with filecount then gather offsets
                var bw = new BinaryWriter(File.Open(newFile, FileMode.Create));
                WriteTempHeader(uFiles, bw);
                NOff = 0;
                BOff = 0;
                WriteResourceTable(UnpackDir, bw);
                RsrcTableCleanup(bw); //move back to just write size
                WriteFilesToXuiz(UnpackDir, bw);
                WriteFileSize(bw);
                bw.Close();
                WriteLog(string.Format("-- Sucessfully Converted  {0} and saved to {1}\n", FName, newFile));
                toolStripStatusLabel1.Text = string.Format("Sucessfully Converted {0} and saved to {1}", FName, newFile);
                Directory.Delete(UnpackDir, true);
            } catch (Exception exception) {
                MessageBox.Show(exception.ToString());
            }
        }

        /// <summary>
        /// Mirrors XzpConvertv1: it extracts under version 1 naming, then switches FVer to 3 before
        /// the header and table are written to the new file.
        /// </summary>
        private void XzpConvertv3() {
            try {
                //Extact the xzp to a temp directory
                UnpackDir = string.Format("{0}temp", Path.GetFullPath(FName));
                //Build the xzp
                BFolder = UnpackDir;
                Directory.CreateDirectory(UnpackDir);
                var br = new BinaryReader(File.Open(FName, FileMode.Open, FileAccess.Read));
                br.BaseStream.Seek(22, SeekOrigin.Begin); //Seek to start of resource table after info location DataOff

                for (var i = 0; i < FEntries; i++) {
                    ExtractRsrc(br); //Extract from the resource table
                }
                br.Close();

                //Get file
                var sfd = new SaveFileDialog();
                sfd.Title = Resources.Form1_BuildXuizFromDirectoryView_Select_a_file_name_to_save_to;
                sfd.DefaultExt = "xzp";
                sfd.Filter = Resources.Form1_BuildXuizFromDirectoryView_XZP_Files____xzp____xzp_Xuiz_files____xuiz____xuiz_All_files__________;
                sfd.FilterIndex = 3;
                sfd.RestoreDirectory = true;
                sfd.CheckPathExists = true;
                sfd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (sfd.ShowDialog() != DialogResult.OK) {
                    return;
                }
                var newFile = sfd.FileName;
                FVer = 3;
                //Get number of files in build directory
                var uFiles = Directory.GetFiles(UnpackDir, "*.*", SearchOption.AllDirectories).Length;

                //Write header with filecount then gather offsets
                var bw = new BinaryWriter(File.Open(newFile, FileMode.Create));
                WriteTempHeader(uFiles, bw);
                NOff = 0;
                BOff = 0;
                WriteResourceTable(UnpackDir, bw);
                RsrcTableCleanup(bw); //move back to just write size
                WriteFilesToXuiz(UnpackDir, bw);
                WriteFileSize(bw);
                bw.Close();
                WriteLog(string.Format("-- Sucessfully Converted Xzp to {0}\n", FVer));
                toolStripStatusLabel1.Text = string.Format("Sucessfully Converted {0}", FName);
                //delete the temp directory
                Directory.Delete(UnpackDir, true);
                MessageBox.Show(Resources.Form1_XzpConvertv1_The_selected_file_was_converted);
                WriteLog(string.Format("-- Converting: {0} is Converted to {1}\n", FName, FVer));
            } catch (Exception exception) {
                MessageBox.Show(exception.ToString());
            }
        }

        /// <summary>
        /// Extracts every entry into the temporary folder and deletes the folder again, so the only
        /// result is whether anything threw along the way.
        /// </summary>
        private void XzpTest() {
            //Extact the xzp to a temp directory
            UnpackDir = string.Format("{0}temp", Path.GetFullPath(FName));
            Directory.CreateDirectory(UnpackDir);
            var br = new BinaryReader(File.Open(FName, FileMode.Open, FileAccess.Read));
            br.BaseStream.Seek(22, SeekOrigin.Begin); //Seek to start of resource table after info location DataOff

            for (var i = 0; i < FEntries; i++) {
                ExtractRsrc(br); //Extract from the resource table
            }
            br.Close();
            Directory.Delete(UnpackDir, true);
        }

        /// <summary>
        /// Version 1 files are refused before any extraction. An entry that ExtractRsrc fails to
        /// extract reaches this catch too, and the test reports the file as corrupt.
        /// </summary>
        private void ToolStripTestClick(object sender, EventArgs e) {
            try {
                var br = new BinaryReader(File.Open(FName, FileMode.Open, FileAccess.Read));
                var magic = SwapInt32(br.ReadInt32());

                var verTest = SwapInt32(br.ReadInt32());
                br.Close();
                FVer = verTest;

                if (verTest == 1) {
                    MessageBox.Show("This function is for V3 XZP files.");
                    return;
                }

                if (magic == 1481984346) {//Xuiz
                    XzpTest();
                }
            } catch (Exception exception) {
                MessageBox.Show(string.Format("-- Testing: {0} fails. {1}. This Xzp is corrupt\n", FName, exception));
                WriteLog(string.Format("-- Testing: {0} fails. {1}. This Xzp is corrupt\n", FName, exception));
                toolStripStatusLabel1.Text = string.Format("Testing: Finished testing {0}. (Failed)", FName);
                return;
            }
            MessageBox.Show(Resources.Form1_ToolStripTestClick_No_errors_occured_testing_extraction_of_this_file);
            WriteLog(string.Format("-- Testing: {0} extracts properly\n", FName));
            toolStripStatusLabel1.Text = string.Format("Testing: Finished testing {0}. (success)", FName);
        }

        private void ToolStripSaveClick(object sender, EventArgs e) {
            CopyOpenFile();
        }

        /// <summary>
        /// Copies the package bytes as they are, overwriting an existing target. The open file
        /// stays FName.
        /// </summary>
        private void CopyOpenFile() {
            try {
                //Name XZP
                //Get file
                var sfd = new SaveFileDialog();
                sfd.Title = Resources.Form1_BuildXuizFromDirectoryView_Select_a_file_name_to_save_to;
                sfd.Filter = Resources.Form1_CopyOpenFile_XZP_Files___xzp____xzp_All_Files__________;
                sfd.RestoreDirectory = true;
                sfd.CheckPathExists = true;
                sfd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (sfd.ShowDialog() != DialogResult.OK) {
                    return;
                }
                var newFile = sfd.FileName;

                File.Copy(FName, newFile, true);
                toolStripStatusLabel1.Text = string.Format("--Copying: File copied to {0}", newFile);
                WriteLog(string.Format("-- Copying: File copied to {0}\n", newFile));
            } catch (Exception exception) {
                MessageBox.Show(exception.ToString());
            }
        }

        private void ToolStripDeleteClick(object sender, EventArgs e) {
            DeleteOpenFile();
        }

        /// <summary>
        /// Removes the package from disk after a Yes, then clears the window state the same way
        /// Close File does. FName is read for the log before ClearInfoAndVars empties it.
        /// </summary>
        private void DeleteOpenFile() {
            var message = MessageBox.Show("Are you sure you want to delete the open file?"
                , "File Deleting"
                , MessageBoxButtons.YesNo
                , MessageBoxIcon.Question);

            if (message == DialogResult.No) {
                return;
            }
            File.Delete(FName);
            WriteLog(string.Format("Deleted File: {0}", FName));
            toolStripStatusLabel1.Text = string.Format("Deleted File: {0}", FName);
            ClearInfoAndVars();
            ButtonDisable();
        }
        #endregion

        #region Xuiz Common Methods
        /// <summary>
        /// Reads one table entry: big-endian size, big-endian offset, then a one-byte name length
        /// and the name. It writes that entry's bytes under UnpackDir and leaves the reader at the
        /// start of the next entry. The data lives at 22 + DataOff + offset, so with DataOff 20 and
        /// an entry offset of 10 the bytes start at 52.
        /// </summary>
        private void ExtractRsrc(BinaryReader br) {
            try {
                var fSize = SwapInt32(br.ReadInt32()); //file size
                var fOffset = SwapInt32(br.ReadInt32()); //Offset for the seeked location
                FilenameLength = br.ReadByte(); //Buffer for correct offsets
                if(FVer == 1) {
                    // A version 1 name is stored with two bytes per character, so the length byte
                    // counts characters and is doubled to get the byte count. The reader's default
                    // UTF-8 decoding turns each of these bytes into one char: bytes 00 61 00 62
                    // read as \0a\0b, which becomes ab once the zero chars are removed.
                    FilenameLength = FilenameLength * 2;
                }
                var fname = new string(br.ReadChars(FilenameLength)); //Get the filename in unicode or not

                if(FVer == 1) {
                    fname = fname.Replace("\0", "");
                }
                WriteLog(string.Format("-- Extracting:  {0}\n", fname));
                toolStripStatusLabel1.Text = string.Format("Extracting:  {0}", fname);

                var dName = Path.GetDirectoryName(fname); //Get the folders in the path
                var uPathAndName = string.Format("{0}\\{1}", UnpackDir, fname);// gets the output path for the file
                var uPath = string.Format("{0}\\{1}", UnpackDir, dName);//output path for folders
                // The trailing separator stops a sibling such as C:\outX from passing as a folder
                // inside C:\out. An entry name such as ..\a.txt resolves outside the folder and is
                // skipped, and the reader is already past its table entry.
                var basePath = Path.GetFullPath(UnpackDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!Path.GetFullPath(uPathAndName).StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) {
                    WriteLog(string.Format("-- Skipped:  {0} lies outside the extraction folder\n", fname));
                    return;
                }
                // Subfolders named in the entry path are created before the file is opened,
                // because File.Open will not create them.
                if (dName != null && (dName.Length > 0 && !Directory.Exists(uPath))) //Create folders for path
                {
                    Directory.CreateDirectory(uPath);
                }
                // Saving and restoring the position lets the data read jump ahead without losing
                // the place in the table.
                var curpos = br.BaseStream.Position; //old offset for resource reading
                br.BaseStream.Seek(fOffset + DataOff + 22, SeekOrigin.Begin); //The offset plus dataoffset and 22 for header
                var bw = new BinaryWriter(File.Open(uPathAndName, FileMode.Create)); //create the file stream
                var buf = br.ReadBytes(fSize);//buffer the size of the file to write
                bw.Write(buf); //write the buffer to file
                bw.Close();
                br.BaseStream.Seek(curpos, SeekOrigin.Begin); //return to original position for reading
            } catch (Exception) {
                // A failing entry closes the reader and passes the error on, so the caller stops
                // and shows it before anything is rebuilt or reported as done.
                br.Close();
                throw;
            }
        }

        /// <summary>
        /// Called last, when the writer's position is the total length; that length is stored
        /// big-endian at offset 8. The stream is left at offset 12, so nothing may be written after
        /// this call.
        /// </summary>
        private void WriteFileSize(BinaryWriter bw) {
            var finalSize = (int)bw.BaseStream.Position;
            bw.BaseStream.Seek(8, SeekOrigin.Begin);
            bw.Write(SwapInt32(finalSize));
        }

        /// <summary>
        /// Writes five 4-byte words and a 2-byte count, 22 bytes in all, which is why the table is
        /// written from offset 22 and ExtractRsrc reads from there too. The entry count is cast to
        /// a 16-bit short.
        /// </summary>
        private void WriteTempHeader(int uEntries, BinaryWriter bw) {
            bw.Write(SwapInt32(1481984346)); //Xuiz
            if(FVer == 1) {
                bw.Write(SwapInt32(1));//Version
            } else {
                bw.Write(SwapInt32(3));//Version
            }
            bw.Write(SwapInt32(0)); //File size, written after the build
            bw.Write(SwapInt32(0)); //Unused
            bw.Write(SwapInt32(0)); //Data offset, written after the resource table
            bw.Write(SwapInt16((short) (uEntries))); //Number of entries in the res table
        }

        /// <summary>
        /// Must run right after the table is written. The current position minus the 22-byte header
        /// is the table length, which is stored at offset 16 as the data offset. Two version 3
        /// entries with one-letter names take 10 bytes each, so the position is 42 and 20 is
        /// written.
        /// </summary>
        private void RsrcTableCleanup(BinaryWriter bw) {
            var curpos = bw.BaseStream.Position; //Hold current position in stream
            bw.BaseStream.Seek(16, SeekOrigin.Begin); //Seek to the data offset field
            bw.Write(SwapInt32((int)curpos - 22)); //Write the appropriate data
            bw.BaseStream.Seek(curpos, SeekOrigin.Begin); //Return to original position in stream
        }

        /// <summary>
        /// Emits entries for the files in sorted order, then recurses into the subfolders in sorted
        /// order. WriteFilesToXuiz walks in exactly the same order, and that is what makes each
        /// running offset point at the right data. Changing the sort or the order in one without
        /// the other misplaces the entries.
        /// </summary>
        private void WriteResourceTable(string nextDir, BinaryWriter bw) {
            var files = Directory.GetFiles(nextDir);
            Array.Sort(files);
            foreach (var fName in files) {
                WriteRsrcToTable(fName, bw);
            }
            var directories = Directory.GetDirectories(nextDir);
            Array.Sort(directories);
            foreach (var dir in directories) {
                WriteResourceTable(dir, bw);
            }
        }

        /// <summary>
        /// Stores each name relative to BFolder: with BFolder C:\skin and file C:\skin\img\a.png
        /// the stored name is img\a.png. Offsets accumulate: with files of 10 and 20 bytes, the
        /// first gets BOff 0 and sets NOff to 10, and the second gets BOff 10.
        /// </summary>
        private void WriteRsrcToTable(string fileName, BinaryWriter bw) {
            var fNameLess = fileName.Substring(BFolder.Length + 1);
            var fInfo = new FileInfo(fileName);

            var fileSize = fInfo.Length;
            BOff = BOff + NOff;
            NOff = (int)fileSize;
            bw.Write(SwapInt32((int)fileSize)); //file size
            bw.Write(SwapInt32(BOff)); //File offset (starts @ 0)
            WriteLog(string.Format("-- Wrote {0} to the resource table\n", fNameLess));
            toolStripStatusLabel1.Text = string.Format("Writing {0} to the resource table", fNameLess);

            //filename size in **2** (to account for /0) and then filename in unicode
            if (FVer == 1) {
                // The length byte counts characters, not bytes, and ExtractRsrc doubles it for
                // version 1.
                bw.Write((byte)(fNameLess.Length));
                // Turns each character into a zero char followed by itself. UTF-32 gives four
                // little-endian bytes per character, and reading those bytes as UTF-16 yields the
                // character and then a zero char. For ab that gives a\0b\0; dropping the last char
                // leaves a\0b, and inserting a leading zero gives \0a\0b. Writing these chars one
                // at a time through the writer's default UTF-8 encoding puts out bytes 00 61 00 62
                // for such ASCII names.
                var byteData = Encoding.UTF32.GetBytes(fNameLess);
                fNameLess = Encoding.Unicode.GetString(byteData);
                fNameLess = fNameLess.Remove(fNameLess.Length - 1, 1);
                fNameLess = fNameLess.Insert(0, "\0");
                var chars = fNameLess.ToCharArray();

                foreach (var c in chars) {
                    bw.Write(c);
                }
            } else {
                // BinaryWriter.Write(string) puts a 7-bit-encoded length prefix before the UTF-8
                // bytes. For names under 128 bytes, that prefix is the single byte that
                // ExtractRsrc reads as the length.
                bw.Write(fNameLess);
            }
        }

        /// <summary>
        /// Appends file contents in the same sorted files-then-folders order as WriteResourceTable.
        /// The data therefore runs on without gaps from the data offset, matching the cumulative
        /// offsets in the table.
        /// </summary>
        private void WriteFilesToXuiz(string nextDir, BinaryWriter bw) {
            var files = Directory.GetFiles(nextDir);//reset offset counter&nameoffset
            Array.Sort(files);
            foreach (var fName in files) {
                WriteFile(fName, bw);
            }
            var directories = Directory.GetDirectories(nextDir);
            Array.Sort(directories);
            foreach (var dir in directories) {
                WriteFilesToXuiz(dir, bw);
            }
        }

        //Added inline buffer from rsrc table size to make a new method for it
        private void WriteFile(string fileName, BinaryWriter bw) {
            // Reads the whole file into one buffer sized by FileInfo and appends it. The bytes
            // written have to match the size recorded in the table, since every later offset is
            // computed from those sizes.
            var fInfo = new FileInfo(fileName); //get filename and size of file
            var fileSize = fInfo.Length;
            var br = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read));
            var buf = new byte[fileSize];
            br.BaseStream.Seek(0, SeekOrigin.Begin); //Seek to file start to read to buffer
            br.BaseStream.Read(buf, 0, (int)fileSize); //read to buffer
            bw.Write(buf); //write buffer to file
            br.Close();
            toolStripStatusLabel1.Text = string.Format("Wrote {0}", fileName);
        }
        #endregion

        #region Endian Swap
        /// <summary>
        /// Swaps the two bytes, so 0x1234 becomes 0x3412. Masking the shifted-down byte with 0xff
        /// drops the sign bits of negative values.
        /// </summary>
        public static short SwapInt16(short v) {
            return (short)(((v & 0xff) << 8) | ((v >> 8) & 0xff));
        }

        /// <summary>
        /// Swaps each half and exchanges the halves. For 0x12345678, the low half 0x5678 becomes
        /// 0x7856 and is shifted up, and the high half 0x1234 becomes 0x3412, giving 0x78563412.
        /// The 0xFFFF mask stops the sign extension of a negative short from overwriting the upper
        /// half. Swapping twice restores the value, so the same function converts in both
        /// directions.
        /// </summary>
        public static int SwapInt32(int v) {
            return (SwapInt16((short)v) << 16) | (SwapInt16((short)(v >> 16)) & 0xFFFF);
        }
        #endregion
        #endregion
        //--------------------------------------------------------------------------------------------//
        // Methods End                                                                                //
        //--------------------------------------------------------------------------------------------//
        #region Menu Strip Events
        private void AboutButton_Click(object sender, EventArgs e) {
            var about = new AboutBox1();
            about.ShowDialog();
        }

        private void SettingsButton_Click(object sender, EventArgs e) {
            MessageBox.Show("Nothing to set yet");
        }

        private void OpenFileButton_Click(object sender, EventArgs e) {
            OpenFileGlobal();
        }

        private void CloseFileButton_Click(object sender, EventArgs e) {
            ClearInfoAndVars();
            ButtonDisable();
            StatusRichTextBox.Clear();
        }

        private void ExitButton_Click(object sender, EventArgs e) {
            //Close the Application
            Close();
        }
        #endregion

        /// <summary>
        /// Rebuilds the tree from the currently selected root, the same as choosing that root again
        /// in the combo box, so folders created since the last load appear.
        /// </summary>
        private void refreshToolStripMenuItem_Click(object sender, EventArgs e) {
            ListView.Items.Clear();
            TreeView.BeginUpdate();

            try {
                TreeView.Nodes.Clear();
            } finally {
                TreeView.EndUpdate();
            }

            ComboDrive = BrowserPathComboBox.SelectedItem.ToString();

            PopulateTreeView();
        }
    }
}
