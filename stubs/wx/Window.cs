// Stand-in for wx.NET (wxWidgets for .NET): the application, the window base class and the
// events that HPIEdit calls, drawn with System.Windows.Forms under Mono.
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace wx
{
	public delegate void EventListener(object sender, Event e);

	public class Event
	{
		internal bool skipped;

		/// <summary>Lets the default handling go on, for example the closing of a window.</summary>
		public void Skip()
		{
			skipped = true;
		}
	}

	public class KeyEvent : Event
	{
		public int KeyCode { get; internal set; }
		public bool ControlDown { get; internal set; }
	}

	/// <summary>The event of a list row; Index is the row.</summary>
	public class ListEvent : Event
	{
		public ListEvent(int index)
		{
			Index = index;
		}

		public int Index { get; private set; }
	}

	public class Object
	{
	}

	public class TreeItemData
	{
	}

	public class ClientData
	{
	}

	public abstract class App
	{
		public string AppName { get; set; }
		public string VendorName { get; set; }

		public virtual bool OnInit()
		{
			return true;
		}

		/// <summary>Calls OnInit, then runs the message loop while the top-level window is open.
		/// When OnInit returns false, it returns at once; when it returns true without opening a
		/// window, the loop runs on, as wxWidgets' does.</summary>
		public void Run()
		{
			if (!OnInit())
				return;
			if (Window.TopWindow != null && !Window.TopWindow.IsDisposed)
				Application.Run(Window.TopWindow);
			else
				Application.Run();
		}
	}

	public class Window : Object
	{
		public static readonly Point wxDefaultPosition = new Point(-1, -1);
		internal static Form TopWindow;

		internal readonly Control control;
		private readonly Window parent;
		private readonly Hashtable handlers = new Hashtable();
		private EventListener closing;

		internal Window(Window parent, Control control, Point pos, Size size)
		{
			this.parent = parent;
			this.control = control;
			control.Tag = this;
			if (pos != wxDefaultPosition)
				control.Location = pos;
			if (size.Width > 0 && size.Height > 0)
				control.Size = size;
			if (parent != null && !(control is Form))
				parent.AddChild(this);
		}

		internal virtual void AddChild(Window child)
		{
			control.Controls.Add(child.control);
		}

		public Window Parent
		{
			get { return parent; }
		}

		public Font Font
		{
			get { return new Font(control.Font); }
			set { control.Font = value.font; }
		}

		public virtual bool Show(bool show)
		{
			control.Visible = show;
			return true;
		}

		public bool Show()
		{
			return Show(true);
		}

		public bool Hide()
		{
			return Show(false);
		}

		public virtual bool Close()
		{
			control.Hide();
			return true;
		}

		public void Dispose()
		{
			control.Dispose();
		}

		public void CenterOnParent()
		{
			Size outer = control.Parent != null ? control.Parent.ClientSize : Screen.PrimaryScreen.WorkingArea.Size;
			control.Location = new Point((outer.Width - control.Width) / 2, (outer.Height - control.Height) / 2);
		}

		/// <summary>Handlers of a close; without one that calls Skip, the window stays open.</summary>
		public event EventListener Closing
		{
			add
			{
				if (closing == null)
					((Form)control).FormClosing += delegate(object s, FormClosingEventArgs a) {
						Event e = new Event();
						closing(this, e);
						a.Cancel = !e.skipped;
					};
				closing += value;
			}
			remove { closing -= value; }
		}

		public event EventListener KeyUp
		{
			add
			{
				control.KeyUp += delegate(object s, KeyEventArgs a) {
					value(this, new KeyEvent { KeyCode = (int)a.KeyCode, ControlDown = a.Control });
				};
			}
			remove { }
		}

		/// <summary>Files dropped on this window are handed to the target.</summary>
		public FileDropTarget DropTarget
		{
			set
			{
				control.AllowDrop = true;
				control.DragEnter += delegate(object s, DragEventArgs a) {
					a.Effect = a.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
				};
				control.DragDrop += delegate(object s, DragEventArgs a) {
					Point p = control.PointToClient(new Point(a.X, a.Y));
					value.OnDropFiles(p.X, p.Y, (string[])a.Data.GetData(DataFormats.FileDrop));
				};
			}
		}

		public void EVT_MENU(int id, EventListener handler)
		{
			handlers["menu" + id] = handler;
		}

		public void EVT_TREE_SEL_CHANGED(int id, EventListener handler)
		{
			handlers["treesel" + id] = handler;
		}

		public void EVT_LIST_ITEM_ACTIVATED(int id, EventListener handler)
		{
			handlers["listact" + id] = handler;
		}

		public void EVT_LIST_BEGIN_DRAG(int id, EventListener handler)
		{
			handlers["listdrag" + id] = handler;
		}

		/// <summary>Hands an event to the first window, from this one up its parents, that has a
		/// handler for it.</summary>
		internal void ProcessEvent(string type, int id, Event e)
		{
			for (Window w = this; w != null; w = w.parent)
			{
				EventListener handler = (EventListener)w.handlers[type + id];
				if (handler != null)
				{
					handler(this, e);
					return;
				}
			}
		}
	}

	public enum FormStyle : long
	{
		wxTE_READONLY = 0x0010,
		wxTE_MULTILINE = 0x0020,
		wxTE_PROCESS_TAB = 0x0040,
		wxMAXIMIZE_BOX = 0x0200,
		wxMINIMIZE_BOX = 0x0400,
		wxSYSTEM_MENU = 0x0800,
		wxCLOSE_BOX = 0x1000,
		wxRESIZE_BORDER = 0x2000,
		wxCLIP_CHILDREN = 0x00400000,
		wxCAPTION = 0x20000000,
		wxHSCROLL = 0x40000000
	}

	public enum StandardId
	{
		wxID_OK = 5100,
		wxID_CANCEL = 5101,
		wxID_YES = 5103,
		wxID_NO = 5104
	}

	public enum FontWeight
	{
		wxNORMAL,
		wxLIGHT,
		wxBOLD
	}

	public enum BitmapType
	{
		wxBITMAP_TYPE_ANY,
		wxBITMAP_TYPE_ICO,
		wxBITMAP_TYPE_BMP_RESOURCE
	}

	public enum DragResult
	{
		wxDragError,
		wxDragNone,
		wxDragCopy,
		wxDragMove,
		wxDragLink,
		wxDragCancel
	}
}
