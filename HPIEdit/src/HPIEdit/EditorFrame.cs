using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml;
using wx;
using HPIUtil.NET;

namespace HPIEdit
{
	/// <summary>
	/// The main window: the folder tree of the open archive on the left, the files of the selected
	/// folder on the right, and the menus that open, extract, add and save.
	/// </summary>
	public class EditorFrame : wx.Frame
	{
		private const int ID_OPEN = 1, ID_SAVE = 2, ID_SAVEAS = 3, ID_EXIT = 4, ID_EXTRACT = 5,
			ID_ADDFILES = 6, ID_SETTINGS = 7, ID_ABOUT = 8, ID_DIRTREE = 9, ID_FILELIST = 10;

		public ResourceManager resman = new ResourceManager("HPIEdit.Strings", typeof(EditorFrame).Assembly);
		public TreeCtrl dirtree;
		public bool changed = false;

		internal ListCtrl filelist;
		private wx.ImageList icons = new wx.ImageList(16, 16);
		private Hashtable iconindex = new Hashtable();
		private CompressionProgress progress;
		private Archive archive;
		private string filename;
		private XmlNode confignode;
		private string[] texteditorex, imageviewerex;

		public EditorFrame() : base(null, "HPIEdit", Window.wxDefaultPosition, new Size(750, 500))
		{
			progress = new CompressionProgress(this);

			wx.MenuBar mb = new MenuBar();
			wx.Menu file_menu = new Menu();
			AddMenuItem(file_menu, ID_OPEN, "menuOpen", EvtOpen);
			AddMenuItem(file_menu, ID_SAVE, "menuSave", EvtSave);
			AddMenuItem(file_menu, ID_SAVEAS, "menuSaveAs", EvtSaveAs);
			AddMenuItem(file_menu, ID_EXIT, "menuExit", EvtExit);
			mb.Append(file_menu, resman.GetString("menuFile"));
			wx.Menu archive_menu = new Menu();
			AddMenuItem(archive_menu, ID_EXTRACT, "menuExtract", EvtExtract);
			AddMenuItem(archive_menu, ID_ADDFILES, "menuAddFiles", EvtAddFiles);
			mb.Append(archive_menu, resman.GetString("menuArchive"));
			wx.Menu options_menu = new Menu();
			AddMenuItem(options_menu, ID_SETTINGS, "menuSettings", EvtSettings);
			mb.Append(options_menu, resman.GetString("menuOptions"));
			wx.Menu help_menu = new Menu();
			AddMenuItem(help_menu, ID_ABOUT, "menuAbout", EvtAbout);
			mb.Append(help_menu, resman.GetString("menuHelp"));
			MenuBar = mb;

			SplitterWindow splitter = new SplitterWindow(this);
			dirtree = new TreeCtrl(splitter, ID_DIRTREE, Window.wxDefaultPosition, new Size(200, 400));
			filelist = new ListCtrl(splitter, ID_FILELIST, Window.wxDefaultPosition, new Size(500, 400), ListCtrl.wxLC_REPORT);
			splitter.SplitVertically(dirtree, filelist, 200);
			filelist.InsertColumn(0, resman.GetString("columnName"), ListCtrl.wxLIST_FORMAT_LEFT, 300);
			filelist.InsertColumn(1, resman.GetString("columnSize"), ListCtrl.wxLIST_FORMAT_RIGHT, 100);
			filelist.SetImageList(icons, ListCtrl.wxIMAGE_LIST_SMALL);
			filelist.DropTarget = new FileListDropTarget(this);

			EVT_TREE_SEL_CHANGED(ID_DIRTREE, EvtFolderSelected);
			EVT_LIST_ITEM_ACTIVATED(ID_FILELIST, Guarded(EvtFileActivated));
			EVT_LIST_BEGIN_DRAG(ID_FILELIST, Guarded(EvtBeginDrag));
			Closing += EvtClosing;

			LoadExtensionSettings();
		}

		private void AddMenuItem(wx.Menu menu, int id, string text, EventListener action)
		{
			menu.Append(id, resman.GetString(text));
			EVT_MENU(id, Guarded(action));
		}

		/// <summary>
		/// An exception in the action closes the progress dialog it left open and shows the error
		/// dialog instead of ending the program.
		/// </summary>
		private EventListener Guarded(EventListener action)
		{
			return delegate(object sender, Event e) {
				try {
					action(sender, e);
				} catch(Exception ex) {
					progress.Unlock();
					progress.EndCompression();
					new ErrorDialog(this, ex).ShowModal();
				}
			};
		}

		#region Archive actions

		/// <summary>
		/// Opens an archive and shows its folders. A file that is no archive, or is corrupt, shows the
		/// error dialog and leaves the editor as it was.
		/// </summary>
		public void DoOpen(string path)
		{
			try {
				Stream file = File.OpenRead(path);
				Archive opened;
				try {
					opened = HpiUtil.Open(file, progress);
				} catch {
					file.Close();
					throw;
				}
				if (archive != null)
					archive.Dispose();
				archive = opened;
				filename = path;
				changed = false;
				Title = "HPIEdit - " + Path.GetFileName(path);
				RefreshTree(archive.Root);
			} catch(Exception e) {
				new ErrorDialog(this, e).ShowModal();
			}
		}

		/// <summary>
		/// Writes the entry's data to target. When overwrite is false and target exists, the user is
		/// asked first.
		/// </summary>
		public void DoExtract(SubFile file, string target, bool overwrite)
		{
			if (!overwrite && File.Exists(target)) {
				MessageDialog md = new MessageDialog(this, String.Format(resman.GetString("textOverwrite"), target), "HPIEdit",
					MessageDialog.wxYES_NO | MessageDialog.wxICON_QUESTION);
				if (md.ShowModal() != (int)StandardId.wxID_YES)
					return;
			}
			Stream output = File.Create(target);
			try {
				file.ReadData(output);
			} finally {
				output.Close();
			}
		}

		/// <summary>
		/// Adds each file to the selected folder and each folder, with its contents, as a subfolder.
		/// </summary>
		public void DoAddFile(string[] paths)
		{
			if (archive == null)
				return;
			SubDir dir = ((GuiFolder)dirtree.GetItemData(dirtree.Selection)).DirData;
			foreach (string path in paths) {
				if (Directory.Exists(path)) {
					HPIEdit.AddDir(dir.AddSubDir(Path.GetFileName(path.TrimEnd('/', '\\'))), path);
				} else {
					dir.AddFile(Path.GetFileName(path), File.Open(path, FileMode.Open, FileAccess.Read));
				}
			}
			changed = true;
			RefreshTree(dir);
		}

		/// <summary>
		/// Writes the archive in the given format through a temporary file, since the entries are
		/// still read from the open file, then puts it in place of path and opens it.
		/// </summary>
		internal void DoSave(string path, short type)
		{
			string temp = path + ".tmp";
			Stream output = File.Create(temp);
			try {
				archive.WriteFile(output, type);
				output.Close();
			} catch {
				output.Close();
				File.Delete(temp);
				throw;
			}
			archive.Dispose();
			archive = null;
			File.Delete(path);
			File.Move(temp, path);
			changed = false;
			DoOpen(path);
		}

		/// <summary>
		/// While the archive is changed, asks whether to save it first. Returns false when the user
		/// cancels.
		/// </summary>
		private bool AskSave()
		{
			if (!changed)
				return true;
			MessageDialog md = new MessageDialog(this, resman.GetString("textSaveChanges"), "HPIEdit",
				MessageDialog.wxYES_NO | MessageDialog.wxCANCEL | MessageDialog.wxICON_QUESTION);
			int answer = md.ShowModal();
			if (answer == (int)StandardId.wxID_YES)
				DoSave(filename, archive.FileType);
			return answer != (int)StandardId.wxID_CANCEL;
		}

		#endregion Archive actions

		#region Tree and list

		/// <summary>
		/// Fills the tree with the root and every folder of the archive and selects the given folder.
		/// </summary>
		private void RefreshTree(SubDir select)
		{
			dirtree.DeleteAllItems();
			TreeItemId root = dirtree.AddRoot(Path.GetFileName(filename), -1, -1, NewGuiFolder(archive.Root));
			TreeItemId selected = AddFolders(root, archive.Root, select) ?? root;
			dirtree.Expand(root);
			dirtree.SelectItem(selected);
			RefreshFileList();
		}

		private TreeItemId AddFolders(TreeItemId item, SubDir dir, SubDir select)
		{
			TreeItemId selected = dir == select ? item : null;
			foreach (SubDir subdir in dir.subdirs) {
				TreeItemId found = AddFolders(dirtree.AppendItem(item, subdir.Name, -1, -1, NewGuiFolder(subdir)), subdir, select);
				selected = selected ?? found;
			}
			return selected;
		}

		private static GuiFolder NewGuiFolder(SubDir dir)
		{
			GuiFolder folder = new GuiFolder();
			folder.DirData = dir;
			folder.FileList = dir.files;
			return folder;
		}

		/// <summary>
		/// Lists the files of the folder selected in the tree.
		/// </summary>
		public void RefreshFileList()
		{
			filelist.DeleteAllItems();
			if (dirtree.Selection == null)
				return;
			foreach (SubFile file in ((GuiFolder)dirtree.GetItemData(dirtree.Selection)).FileList) {
				int row = filelist.InsertItem(filelist.ItemCount, file.Name, IconIndex(Path.GetExtension(file.Name)));
				filelist.SetItem(row, 1, file.Size.ToString());
				GuiFile guifile = new GuiFile();
				guifile.FileData = file;
				filelist.SetItemClientData(row, guifile);
			}
		}

		/// <summary>
		/// The index of the extension's icon in the list's images, -1 where there is none.
		/// </summary>
		private int IconIndex(string extension)
		{
			if (!iconindex.Contains(extension)) {
				wx.Image icon = extension == "" ? null : Win32.GetIcon(extension);
				iconindex[extension] = icon == null ? -1 : icons.Add(new wx.Bitmap(icon));
			}
			return (int)iconindex[extension];
		}

		private SubFile FileAt(int row)
		{
			return ((GuiFile)filelist.GetItemClientData(row)).FileData;
		}

		#endregion Tree and list

		/// <summary>
		/// Reads the text editor and picture viewer extensions from config.xml beside the program.
		/// </summary>
		public void LoadExtensionSettings()
		{
			XmlDocument config = new XmlDocument();
			config.Load(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "config.xml"));
			confignode = config.DocumentElement;
			texteditorex = Extensions("TextEditorEx");
			imageviewerex = Extensions("PictureViewerEx");
		}

		private string[] Extensions(string setting)
		{
			return ((XmlElement)confignode.SelectSingleNode(setting)).GetAttribute("value").ToLower()
				.Split(new char[] {';', ',', ' '}, StringSplitOptions.RemoveEmptyEntries);
		}

		#region Event handlers

		private void EvtOpen(object sender, Event e)
		{
			if (!AskSave())
				return;
			FileDialog fd = new FileDialog(this, resman.GetString("headerOpen"), "", "",
				"Archives (*.hpi, *.ufo, *.ccx, *.gp3, *.gp4, *.sdz, *.sd7, *.zip, *.7z)|*.hpi;*.ufo;*.ccx;*.gp3;*.gp4;*.sdz;*.sd7;*.zip;*.7z|All Files (*.*)|*.*",
				FileDialog.wxOPEN | FileDialog.wxFILE_MUST_EXIST);
			if (fd.ShowModal() == (int)StandardId.wxID_OK)
				DoOpen(fd.Path);
		}

		private void EvtSave(object sender, Event e)
		{
			if (archive != null)
				DoSave(filename, archive.FileType);
		}

		private void EvtSaveAs(object sender, Event e)
		{
			if (archive == null)
				return;
			FileDialog fd = new FileDialog(this, resman.GetString("headerSaveAs"), "", Path.GetFileName(filename),
				"HPI v1 (*.hpi, *.ufo, *.ccx, *.gp3)|*.hpi;*.ufo;*.ccx;*.gp3|HPI v2 (*.hpi)|*.hpi|Zip (*.sdz, *.zip)|*.sdz;*.zip|7z (*.sd7, *.7z)|*.sd7;*.7z",
				FileDialog.wxSAVE | FileDialog.wxOVERWRITE_PROMPT);
			if (fd.ShowModal() == (int)StandardId.wxID_OK)
				DoSave(fd.Path, (short)(fd.FilterIndex + 1));
		}

		private void EvtExit(object sender, Event e)
		{
			Close();
		}

		private void EvtClosing(object sender, Event e)
		{
			if (AskSave()) {
				if (archive != null)
					archive.Dispose();
				e.Skip();
			}
		}

		/// <summary>
		/// Extracts the selected rows into a chosen folder, with one progress dialog for all of them.
		/// </summary>
		private void EvtExtract(object sender, Event e)
		{
			int[] rows = filelist.SelectedItems;
			if (rows.Length == 0)
				return;
			DirDialog dd = new DirDialog(this, resman.GetString("headerExtract"));
			if (dd.ShowModal() != (int)StandardId.wxID_OK)
				return;
			progress.StartCompression(HpiUtil.INFLATE);
			progress.SetNumFiles(rows.Length);
			progress.Lock();
			try {
				foreach (int row in rows) {
					SubFile file = FileAt(row);
					DoExtract(file, Path.Combine(dd.Path, file.Name), false);
				}
			} finally {
				progress.Unlock();
				progress.EndCompression();
			}
		}

		private void EvtAddFiles(object sender, Event e)
		{
			if (archive == null)
				return;
			FileDialog fd = new FileDialog(this, resman.GetString("headerAddFiles"), "", "", "All Files (*.*)|*.*",
				FileDialog.wxOPEN | FileDialog.wxFILE_MUST_EXIST | FileDialog.wxMULTIPLE);
			if (fd.ShowModal() == (int)StandardId.wxID_OK)
				DoAddFile(fd.Paths);
		}

		private void EvtSettings(object sender, Event e)
		{
			new Settings(this, resman.GetString("headerSettings"), resman, confignode).ShowModal();
		}

		private void EvtAbout(object sender, Event e)
		{
			new AboutWindow(this, resman.GetString("headerAbout")).ShowModal();
		}

		private void EvtFolderSelected(object sender, Event e)
		{
			RefreshFileList();
		}

		/// <summary>
		/// Opens the entry of an activated row in the text editor or the picture viewer, as its
		/// extension says; other entries are left alone.
		/// </summary>
		internal void EvtFileActivated(object sender, Event e)
		{
			SubFile file = FileAt(((ListEvent)e).Index);
			string extension = Path.GetExtension(file.Name).TrimStart('.').ToLower();
			if (Array.IndexOf(texteditorex, extension) >= 0) {
				new TextEditor(file.Name, file.FullName, file, this).Show(true);
			} else if (Array.IndexOf(imageviewerex, extension) >= 0) {
				string temp = Path.GetTempFileName();
				DoExtract(file, temp, true);
				wx.Image image = new wx.Image(temp, BitmapType.wxBITMAP_TYPE_ANY);
				new ImageViewer(this, file.Name, temp, new wx.Bitmap(image), image.Width, image.Height).Show(true);
			}
		}

		/// <summary>
		/// Drags the selected entries out of the file list.
		/// </summary>
		private void EvtBeginDrag(object sender, Event e)
		{
			FileListDropSource source = new FileListDropSource(this, filelist);
			foreach (int row in filelist.SelectedItems)
				source.SetSubFile(FileAt(row));
			source.DoDragDrop(0);
		}

		#endregion Event handlers
	}
}
