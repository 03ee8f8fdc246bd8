using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using HPIEdit;
using HPIUtil.NET;
using Xunit;

/// <summary>The editor as its menu handlers drive it, on windows under Xvfb.</summary>
public class EditorTests : IDisposable
{
	readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
	readonly List<EditorFrame> frames = new List<EditorFrame>();

	public void Dispose()
	{
		foreach (EditorFrame frame in frames)
		{
			frame.changed = false;
			frame.Close();
		}
		Directory.Delete(dir, true);
	}

	/// <summary>The sample archive of the library tests with pic.bmp (20 x 10) in its root, as a file.</summary>
	string WriteArchive()
	{
		Archive archive = ArchiveTests.Sample(HpiUtil.HPI_TA);
		MemoryStream bmp = new MemoryStream();
		// The blank 20 by 10 bitmap gives pic.bmp known dimensions, which the viewer test checks
		// later.
		new System.Drawing.Bitmap(20, 10).Save(bmp, ImageFormat.Bmp);
		archive.Root.AddFile("pic.bmp", new MemoryStream(bmp.ToArray()));
		string path = Path.Combine(dir, "sample.hpi");
		File.WriteAllBytes(path, ArchiveTests.Write(archive, HpiUtil.HPI_TA));
		return path;
	}

	EditorFrame Open(string path)
	{
		// The frame is recorded before anything else, so Dispose closes it even if DoOpen throws.
		EditorFrame frame = new EditorFrame();
		frames.Add(frame);
		frame.Show(true);
		frame.DoOpen(path);
		return frame;
	}

	static string[] Listed(EditorFrame frame)
	{
		// Names are sorted, so the row order of the list does not affect the comparison.
		return Enumerable.Range(0, frame.filelist.ItemCount).Select(i => Entry(frame, i).Name).OrderBy(n => n).ToArray();
	}

	static SubFile Entry(EditorFrame frame, int row)
	{
		return ((GuiFile)frame.filelist.GetItemClientData(row)).FileData;
	}

	static int Row(EditorFrame frame, string name)
	{
		// Single throws if no row, or more than one row, has the name.
		return Enumerable.Range(0, frame.filelist.ItemCount).Single(i => Entry(frame, i).Name == name);
	}

	static Form[] OpenForms<T>()
	{
		return Application.OpenForms.Cast<Form>().Where(f => f.Tag is T).ToArray();
	}

	static void SelectFolder(EditorFrame frame, params int[] path)
	{
		TreeNode node = ((TreeView)frame.dirtree.control).Nodes[0];
		foreach (int i in path)
			node = node.Nodes[i];
		((TreeView)frame.dirtree.control).SelectedNode = node;
	}

	internal static string RunHPIEdit(string workdir, params string[] args)
	{
		// The arguments are joined with plain spaces and no quotes, so none of them may contain a
		// space.
		ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HPIEdit.exe") + "\" " + string.Join(" ", args))
			{ WorkingDirectory = workdir, UseShellExecute = false };
		Process p = Process.Start(start);
		// The process must exit within 60 seconds. The working folder is returned so callers can
		// read the files the run left there, such as error.log.
		Assert.True(p.WaitForExit(60000));
		return workdir;
	}

	[Fact]
	public void OpenShowsFoldersAndSelectedFolderFiles()
	{
		EditorFrame frame = Open(WriteArchive());
		// GetNodeCount(true) counts every node: root, units and deep.
		Assert.Equal(3, frame.dirtree.Count);
		Assert.Equal(new[] { "a.txt", "pic.bmp" }, Listed(frame));
		SelectFolder(frame, 0);
		Assert.Equal(new[] { "b.fbi" }, Listed(frame));
		SelectFolder(frame, 0, 0);
		Assert.Equal(new[] { "c.bos" }, Listed(frame));
	}

	[Fact]
	public void ExtractWritesTheEntryBytes()
	{
		EditorFrame frame = Open(WriteArchive());
		SelectFolder(frame, 0);
		string target = Path.Combine(dir, "b.fbi");
		frame.DoExtract(Entry(frame, 0), target, false);
		Assert.Equal(ArchiveTests.Big, File.ReadAllBytes(target));
	}

	[Fact]
	public void AddedFilesAndFoldersAreSavedAndReopened()
	{
		string path = WriteArchive();
		EditorFrame frame = Open(path);
		string file = Path.Combine(dir, "new.txt");
		File.WriteAllText(file, "added");
		Directory.CreateDirectory(Path.Combine(dir, "maps", "inner"));
		File.WriteAllText(Path.Combine(dir, "maps", "inner", "m.tnt"), "map");
		frame.DoAddFile(new[] { file, Path.Combine(dir, "maps") });
		Assert.True(frame.changed);
		// The tree now has root, units, deep, maps and inner.
		Assert.Equal(5, frame.dirtree.Count);
		Assert.Equal(new[] { "a.txt", "new.txt", "pic.bmp" }, Listed(frame));

		// File > Save
		((Form)frame.control).Menu.MenuItems[0].MenuItems[1].PerformClick();
		Assert.False(frame.changed);
		Assert.Equal(new[] { "a.txt", "new.txt", "pic.bmp" }, Listed(frame));
		Dictionary<string, byte[]> saved = ArchiveTests.ReadAll(HpiUtil.Open(File.OpenRead(path)));
		Assert.Equal("added", Encoding.ASCII.GetString(saved["new.txt"]));
		Assert.Equal("map", Encoding.ASCII.GetString(saved["maps/inner/m.tnt"]));
		Assert.Equal(ArchiveTests.Big, saved["units/b.fbi"]);
	}

	[Fact]
	public void SaveAsZipWritesAZip()
	{
		EditorFrame frame = Open(WriteArchive());
		string zip = Path.Combine(dir, "saved.sdz");
		frame.DoSave(zip, HpiUtil.ZIP);
		Archive archive = HpiUtil.Open(File.OpenRead(zip));
		Assert.Equal(HpiUtil.ZIP, archive.FileType);
		Assert.Equal(ArchiveTests.Big, ArchiveTests.ReadAll(archive)["units/b.fbi"]);
	}

	[Fact]
	public void PackCommandWritesTheFolder()
	{
		Directory.CreateDirectory(Path.Combine(dir, "folder", "sub"));
		File.WriteAllText(Path.Combine(dir, "folder", "sub", "x.txt"), "packed");
		RunHPIEdit(dir, "-pack", "zip", "folder");
		// The packed paths are relative to the packed folder, so sub/x.txt has no folder/ prefix.
		// The output goes to NewArchive.sdz in the working folder.
		Dictionary<string, byte[]> files = ArchiveTests.ReadAll(HpiUtil.Open(File.OpenRead(Path.Combine(dir, "NewArchive.sdz"))));
		Assert.Equal("packed", Encoding.ASCII.GetString(files["sub/x.txt"]));
	}

	[Fact]
	public void TextEntryOpensEditorWhoseUpdateChangesTheArchive()
	{
		EditorFrame frame = Open(WriteArchive());
		frame.EvtFileActivated(null, new wx.ListEvent(Row(frame, "a.txt")));
		Form editor = OpenForms<TextEditor>().Single();
		Assert.Equal("hello from root\n", editor.Controls[0].Text);
		editor.Controls[0].Text = "edited";
		// File > Update archive
		editor.Menu.MenuItems[0].MenuItems[0].PerformClick();
		Assert.True(frame.changed);
		MemoryStream data = new MemoryStream();
		Entry(frame, Row(frame, "a.txt")).ReadData(data);
		data.Position = 0;
		Assert.Equal("edited", new StreamReader(data).ReadToEnd());
	}

	[Fact]
	public void ImageEntryOpensViewerWhoseCloseDeletesTheTempFile()
	{
		EditorFrame frame = Open(WriteArchive());
		string[] before = Directory.GetFiles(Path.GetTempPath());
		frame.EvtFileActivated(null, new wx.ListEvent(Row(frame, "pic.bmp")));
		// The new temporary file is found by comparing the temp folder's contents before and after
		// the viewer opens.
		string temp = Directory.GetFiles(Path.GetTempPath()).Except(before).Single();
		Form viewer = OpenForms<ImageViewer>().Single();
		Assert.Equal(new System.Drawing.Size(20, 10), ((PictureBox)viewer.Controls[0]).Image.Size);
		viewer.Close();
		Assert.False(File.Exists(temp));
	}

	[Fact]
	public void ChangedConfigDecidesWhichWindowOpens()
	{
		string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.xml");
		string saved = File.ReadAllText(config);
		try
		{
			EditorFrame frame = Open(WriteArchive());
			// bmp moves from the picture viewer to the text editor, txt leaves the text editor
			File.WriteAllText(config, saved.Replace("\"bmp;", "\"").Replace("\"txt;", "\"bmp;"));
			frame.LoadExtensionSettings();
			frame.EvtFileActivated(null, new wx.ListEvent(Row(frame, "a.txt")));
			Assert.Empty(OpenForms<TextEditor>());
			frame.EvtFileActivated(null, new wx.ListEvent(Row(frame, "pic.bmp")));
			Assert.Empty(OpenForms<ImageViewer>());
			// pic.bmp opened the text editor, which is closed here so it does not outlive the
			// test.
			OpenForms<TextEditor>().Single().Close();
		}
		finally
		{
			// config.xml sits in the shared output folder, so its first text is always restored.
			File.WriteAllText(config, saved);
		}
	}

	[Fact]
	public void DropTargetAddsDroppedFiles()
	{
		EditorFrame frame = Open(WriteArchive());
		string file = Path.Combine(dir, "dropped.tdf");
		File.WriteAllText(file, "dropped");
		FileListDropTarget target = new FileListDropTarget(frame);
		// An empty drop returns false and adds nothing.
		Assert.False(target.OnDropFiles(0, 0, new string[0]));
		Assert.True(target.OnDropFiles(0, 0, new[] { file }));
		Assert.Contains("dropped.tdf", Listed(frame));
		Assert.True(frame.changed);
	}

	[Fact]
	public void DragWithoutEntriesIsAnError()
	{
		EditorFrame frame = Open(WriteArchive());
		// With no entries selected, the drag ends with wxDragError.
		Assert.Equal(wx.DragResult.wxDragError, new FileListDropSource(frame, frame.filelist).DoDragDrop(0));
	}
}
