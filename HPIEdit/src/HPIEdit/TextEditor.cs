/*
 * A frame for editing one archive file as UTF-8 text. The constructor reads the file's data into
 * the text box; Update Archive, or Ctrl+S, writes the text back into the archive in place of the
 * old file and marks the main frame changed, while Save As writes the text to a disk file instead.
 * Both close the frame on success.
 */
using wx;
using System.Resources;
using System.IO;
using System.Drawing;
using HPIUtil.NET;

namespace HPIEdit
{
	public class TextEditor : wx.Frame
	{
		private wx.TextCtrl editor;
		private string filename;
		private HPIUtil.NET.SubFile file;
		private ResourceManager resman;

		public TextEditor(string filename, string title, SubFile file, wx.Window parent) :
			base(parent, title, Window.wxDefaultPosition, new Size(500, 500),
			(long)(FormStyle.wxMINIMIZE_BOX | FormStyle.wxMAXIMIZE_BOX | FormStyle.wxSYSTEM_MENU |
			FormStyle.wxRESIZE_BORDER | FormStyle.wxCAPTION | FormStyle.wxCLOSE_BOX | FormStyle.wxCLIP_CHILDREN))
		{
			this.filename = filename;
			this.file = file;
			// The parent must be the EditorFrame, whose resource manager supplies the menu labels.
			this.resman = ((EditorFrame)parent).resman;

			wx.Image iconimage = new wx.Image("HPIEdit.icons.hpiicon.png", BitmapType.wxBITMAP_TYPE_BMP_RESOURCE);
			wx.Icon icon = new wx.Icon();
			icon.CopyFromBitmap(new wx.Bitmap(iconimage));
			Icon = icon;

			wx.MenuBar mb = new MenuBar();
			wx.Menu file_menu = new Menu();
			
			file_menu.Append(1, resman.GetString("optionUpdateArchive"));
			file_menu.Append(2, resman.GetString("optionSaveAs"));
			file_menu.Append(3, resman.GetString("optionClose"));

			mb.Append(file_menu, resman.GetString("menuFile"));
			MenuBar = mb;

			EVT_MENU(1, EvtUpdate);
			EVT_MENU(2, EvtSave_As);
			EVT_MENU(3, EvtClose);

			MemoryStream buff = new MemoryStream();
			file.ReadData(buff);
			// The stream is rewound after ReadData fills it, so the reader starts at the first
			// byte.
			buff.Seek(0, SeekOrigin.Begin);
			
			StreamReader reader = new StreamReader(buff, System.Text.Encoding.UTF8);
			string buffer = reader.ReadToEnd();

			FormStyle styles = FormStyle.wxTE_MULTILINE | FormStyle.wxTE_PROCESS_TAB | FormStyle.wxHSCROLL;
			
			editor = new wx.TextCtrl(this, "", System.Drawing.Point.Empty, System.Drawing.Size.Empty, 
				(long)styles);
			
			// The length limit leaves room for 10000 more characters than the loaded text; e.g. a
			// 2000-character file allows 12000.
			editor.MaxLength = buffer.Length + 10000;
			editor.AppendText(buffer);
			editor.KeyUp += EvtKeyUp;
		}

		private void EvtUpdate(object sender, Event e)
		{
			MemoryStream buff = new MemoryStream();
			StreamWriter writer = new StreamWriter(buff, System.Text.Encoding.UTF8);
			writer.Write(editor.Value);
			writer.Flush();
			buff.Seek(0, SeekOrigin.Begin);

			HPIUtil.NET.SubDir parent = file.Parent;
			// The parent is taken before the old file is disposed, then a new file of the same
			// name is added to it from the rewound buffer.
			file.Dispose();

			parent.AddFile(filename, buff);

			((EditorFrame)Parent).RefreshFileList();
			((EditorFrame)Parent).changed = true;
			Close();
		}

		private void EvtSave_As(object sender, Event e)
		{
			FileDialog fd = new FileDialog(this, resman.GetString("headerSaveAs"), "./", filename, 
				"Text File (*.txt)|*.txt|BOS Script (*.bos, *.h)|*.bos; *.h|TDF File (*.tdf)|*.tdf|FBI File (*.fbi)|*.fbi|All Files (*.*)|*.*", 6);

			if (fd.ShowModal() == (int)wx.StandardId.wxID_OK) {
				editor.SaveFile(fd.Path);
				Close();
			}
		}

		private void EvtClose(object sender, Event e)
		{
			Close();
		}

		private void EvtKeyUp(object sender, Event e)
		{
			// Ctrl+S runs Update Archive; every other key goes on to normal handling.
			if (((KeyEvent)e).KeyCode == 'S' && ((KeyEvent)e).ControlDown) {
				EvtUpdate(sender, e);
			} else {
				e.Skip();
			}
		}
		
	}
}
