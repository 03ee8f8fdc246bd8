/*
 * Holders that attach archive data to wx controls: GuiFolder carries a directory and its file list
 * as tree item data, and GuiFile carries one archive file as client data.
 */
using System.Collections;
using wx;
using HPIUtil.NET;

namespace HPIEdit
{
	public class GuiFolder : TreeItemData
	{
		private ArrayList file_list;
		private SubDir dirdata;

		public ArrayList FileList
		{
			get { return this.file_list; }
			set { this.file_list = value; }
		}
		public HPIUtil.NET.SubDir DirData
		{
			get { return this.dirdata; }
			set { this.dirdata = value; }
		}
	}

	public class GuiFile : ClientData
	{
		private HPIUtil.NET.SubFile file;

		public HPIUtil.NET.SubFile FileData
		{
			get { return this.file; }
			set { this.file = value; }
		}
	}
}
