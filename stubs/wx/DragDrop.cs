// Stand-in for wx.NET (wxWidgets for .NET): dragging files out of a window and dropping files on
// one, through the drag and drop of System.Windows.Forms under Mono.
using System.Collections;
using System.Windows.Forms;

namespace wx
{
	public class FileDataObject
	{
		private readonly ArrayList files = new ArrayList();

		public void AddFile(string filename)
		{
			files.Add(filename);
		}

		public string[] Filenames
		{
			get { return (string[])files.ToArray(typeof(string)); }
		}
	}

	public class DropSource
	{
		private readonly Window window;

		public DropSource(Object window)
		{
			this.window = (Window)window;
		}

		public FileDataObject DataObject { get; set; }

		/// <summary>Drags the files of DataObject out of the window until they are dropped.</summary>
		public virtual DragResult DoDragDrop(int flags)
		{
			if (DataObject == null)
				return DragResult.wxDragError;
			DragDropEffects effect = window.control.DoDragDrop(new DataObject(DataFormats.FileDrop, DataObject.Filenames), DragDropEffects.Copy);
			return effect == DragDropEffects.Copy ? DragResult.wxDragCopy : DragResult.wxDragNone;
		}
	}

	public class FileDropTarget
	{
		public virtual bool OnDropFiles(int x, int y, string[] filenames)
		{
			return false;
		}
	}
}
