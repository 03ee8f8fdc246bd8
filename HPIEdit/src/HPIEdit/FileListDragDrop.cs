using System;
using wx;
using System.Collections;
using HPIUtil.NET;
using System.IO;

namespace HPIEdit
{
	public class FileListDropSource : DropSource
	{
		private EditorFrame parent;
		private ArrayList files = new System.Collections.ArrayList();

		public FileListDropSource(EditorFrame parent, wx.Window dropsource) : base(dropsource)
		{
			this.parent = parent;
		}

		public void SetSubFile(HPIUtil.NET.SubFile subfile)
		{
			files.Add(subfile);
		}

		/// <summary>
		/// Each file is extracted to the temp folder under its bare name before the drag starts, and
		/// all of them go into one data object.
		/// </summary>
		public override DragResult DoDragDrop(int flag)
		{
			// An empty list returns an error result, so no drag is started.
			if(files.Count == 0) {
				return DragResult.wxDragError;
			}

			FileDataObject fileDataObject = new FileDataObject();

			foreach(SubFile subfile in files) {

				string tmpfile = Path.Combine(Path.GetTempPath(), Path.GetFileName(subfile.Name));
				parent.DoExtract(subfile, tmpfile, true);

				fileDataObject.AddFile(tmpfile);
			}
			this.DataObject = fileDataObject;
			return base.DoDragDrop(flag);
		}
	}

	public class FileListDropTarget : FileDropTarget
	{
		private EditorFrame parent;

		public FileListDropTarget(EditorFrame parent) : base()
		{
			this.parent = parent;
		}

		public override bool OnDropFiles(int x, int y, string[] filenames)
		{
			// Returns false on an empty drop so nothing is added to the archive.
			if(filenames.Length > 0) {

				parent.DoAddFile(filenames);
				return true;
			}

			return false;
		}
	}
}
