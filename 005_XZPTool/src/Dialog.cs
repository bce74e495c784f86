/*
 * Static helpers that show a modal file or folder dialog and return the chosen path, or
 * string.Empty on any other result, so callers check for empty.
 */
using System;
using System.Windows.Forms;
using XZPTool.Properties;

public class Dialog
{
	public static string BrowseFile(string title, string filter)
	{
		OpenFileDialog open = new OpenFileDialog();
		open.Title = title;
		open.Filter = filter;
		// The dialog rejects names of files that don't exist, so a returned path named an existing
		// file when picked.
		open.CheckFileExists = true;
		open.CheckPathExists = true;
		open.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
		if (open.ShowDialog() == System.Windows.Forms.DialogResult.OK)
		{
			return open.FileName;
		}
		return string.Empty;
	}

	public static string BrowseFolder(string desc)
	{
		FolderBrowserDialog browse = new FolderBrowserDialog();
		browse.ShowNewFolderButton = false;
		browse.Description = desc;
		if (browse.ShowDialog() == System.Windows.Forms.DialogResult.OK)
		{
			return browse.SelectedPath;
		}
		return string.Empty;
	}

	public static string SaveFile(string title, string filter, string fileName)
	{
		SaveFileDialog save = new SaveFileDialog();
		save.Title = title;
		save.DefaultExt = "";
		save.FileName = fileName;
		save.Filter = filter;
		// FilterIndex is one-based, so 3 preselects the third description|pattern pair in filter.
		save.FilterIndex = 3;
		// Puts the process's current directory back after the dialog closes.
		save.RestoreDirectory = true;
		save.CheckPathExists = true;
		save.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
		if (save.ShowDialog() == System.Windows.Forms.DialogResult.OK)
		{
			return save.FileName;
		}
		return string.Empty;
	}
}
