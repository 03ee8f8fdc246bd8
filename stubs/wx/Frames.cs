// Stand-in for wx.NET (wxWidgets for .NET): frames, dialogs, menus and the standard dialogs that
// HPIEdit calls, drawn with System.Windows.Forms under Mono.
using System.Drawing;
using System.Windows.Forms;

namespace wx
{
	public class Frame : Window
	{
		public Frame(Window parent, string title, Point pos, Size size, long style = 0) :
			base(parent, new Form { Text = title }, pos, size)
		{
			if (parent != null)
				((Form)control).Owner = (Form)parent.control;
		}

		/// <summary>A frame with one child lets that child fill it.</summary>
		internal override void AddChild(Window child)
		{
			base.AddChild(child);
			foreach (Control c in control.Controls)
				c.Dock = control.Controls.Count == 1 ? DockStyle.Fill : DockStyle.None;
		}

		public string Title
		{
			get { return control.Text; }
			set { control.Text = value; }
		}

		public MenuBar MenuBar
		{
			set { ((Form)control).Menu = value.menu; }
		}

		public Icon Icon
		{
			set { ((Form)control).Icon = value.icon; }
		}

		public override bool Show(bool show)
		{
			if (show && Parent == null && TopWindow == null)
				TopWindow = (Form)control;
			return base.Show(show);
		}

		public override bool Close()
		{
			((Form)control).Close();
			return true;
		}
	}

	public class Dialog : Frame
	{
		public Dialog(Window parent, string title, Point pos, Size size) : base(parent, title, pos, size)
		{
			Form form = (Form)control;
			form.FormBorderStyle = FormBorderStyle.FixedDialog;
			form.MaximizeBox = form.MinimizeBox = false;
			form.ShowInTaskbar = false;
			form.StartPosition = FormStartPosition.CenterParent;
		}

		internal override void AddChild(Window child)
		{
			control.Controls.Add(child.control);
		}

		public int ShowModal()
		{
			return ToId(((Form)control).ShowDialog(Parent != null ? (Form)Parent.control : null));
		}

		internal static int ToId(DialogResult result)
		{
			switch (result)
			{
				case DialogResult.OK: return (int)StandardId.wxID_OK;
				case DialogResult.Yes: return (int)StandardId.wxID_YES;
				case DialogResult.No: return (int)StandardId.wxID_NO;
				default: return (int)StandardId.wxID_CANCEL;
			}
		}
	}

	public class ProgressDialog : Dialog
	{
		public const int wxPD_AUTO_HIDE = 0x0004;

		private readonly Label message;
		private readonly ProgressBar bar;

		public ProgressDialog(string title, string message, int maximum, Window parent, int style) :
			base(parent, title, wxDefaultPosition, new Size(360, 110))
		{
			this.message = new Label { Text = message, Location = new Point(10, 10), Size = new Size(330, 20), AutoEllipsis = true };
			bar = new ProgressBar { Maximum = maximum, Location = new Point(10, 35), Size = new Size(330, 20) };
			control.Controls.Add(this.message);
			control.Controls.Add(bar);
		}

		/// <summary>
		/// This always returns true and there is no Cancel button. wxProgressDialog's Update
		/// returns false once the user cancels.
		/// </summary>
		public bool Update(int value, string newmsg)
		{
			bar.Value = System.Math.Min(value, bar.Maximum);
			message.Text = newmsg;
			Application.DoEvents();
			return true;
		}
	}

	public class MessageDialog
	{
		public const int wxYES = 0x0002, wxOK = 0x0004, wxNO = 0x0008, wxYES_NO = wxYES | wxNO, wxCANCEL = 0x0010;
		public const int wxICON_QUESTION = 0x0400;

		private readonly Window parent;
		private readonly string message, caption;
		private readonly int style;

		public MessageDialog(Window parent, string message, string caption = "Message", int style = wxOK)
		{
			this.parent = parent;
			this.message = message;
			this.caption = caption;
			this.style = style;
		}

		public int ShowModal()
		{
			MessageBoxButtons buttons = (style & wxYES_NO) == 0 ? MessageBoxButtons.OK
				: (style & wxCANCEL) != 0 ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.YesNo;
			MessageBoxIcon icon = (style & wxICON_QUESTION) != 0 ? MessageBoxIcon.Question : MessageBoxIcon.Information;
			return Dialog.ToId(MessageBox.Show(parent != null ? parent.control : null, message, caption, buttons, icon));
		}
	}

	public class FileDialog
	{
		public const int wxOPEN = 0x0001, wxSAVE = 0x0002, wxOVERWRITE_PROMPT = 0x0004, wxFILE_MUST_EXIST = 0x0010, wxMULTIPLE = 0x0020;

		private readonly Window parent;
		private readonly System.Windows.Forms.FileDialog dialog;

		public FileDialog(Window parent, string message, string defaultDir, string defaultFile, string wildcard, int style)
		{
			this.parent = parent;
			if ((style & wxSAVE) != 0)
				dialog = new SaveFileDialog { OverwritePrompt = (style & wxOVERWRITE_PROMPT) != 0 };
			else
				dialog = new OpenFileDialog { Multiselect = (style & wxMULTIPLE) != 0, CheckFileExists = (style & wxFILE_MUST_EXIST) != 0 };
			dialog.Title = message;
			dialog.InitialDirectory = defaultDir;
			dialog.FileName = defaultFile;
			dialog.Filter = wildcard;
		}

		public int ShowModal()
		{
			return Dialog.ToId(dialog.ShowDialog(parent != null ? parent.control : null));
		}

		public string Path
		{
			get { return dialog.FileName; }
		}

		public string[] Paths
		{
			get { return dialog.FileNames; }
		}

		/// <summary>The chosen file type, counted from 0.</summary>
		public int FilterIndex
		{
			get { return dialog.FilterIndex - 1; }
		}
	}

	public class DirDialog
	{
		private readonly Window parent;
		private readonly FolderBrowserDialog dialog = new FolderBrowserDialog();

		public DirDialog(Window parent, string message)
		{
			this.parent = parent;
			dialog.Description = message;
		}

		public int ShowModal()
		{
			return Dialog.ToId(dialog.ShowDialog(parent != null ? parent.control : null));
		}

		public string Path
		{
			get { return dialog.SelectedPath; }
		}
	}

	public class Menu
	{
		internal readonly MenuItem menu = new MenuItem();

		/// <summary>Adds an item whose click goes to the EVT_MENU handler of the frame.</summary>
		public void Append(int id, string text)
		{
			MenuItem item = new MenuItem(text);
			item.Click += delegate {
				((Window)item.GetMainMenu().GetForm().Tag).ProcessEvent("menu", id, new Event());
			};
			menu.MenuItems.Add(item);
		}
	}

	public class MenuBar
	{
		internal readonly MainMenu menu = new MainMenu();

		public void Append(Menu submenu, string title)
		{
			submenu.menu.Text = title;
			menu.MenuItems.Add(submenu.menu);
		}
	}
}
