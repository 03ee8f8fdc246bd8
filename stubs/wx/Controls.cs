// Stand-in for wx.NET (wxWidgets for .NET): the controls that HPIEdit calls, drawn with
// System.Windows.Forms under Mono.
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace wx
{
	public class StaticText : Window
	{
		public StaticText(Window parent, string label, Point pos) :
			base(parent, new Label { Text = label, AutoSize = true }, pos, Size.Empty)
		{
		}
	}

	public class Button : Window
	{
		public Button(Window parent, string label, Point pos) : base(parent, new System.Windows.Forms.Button { Text = label }, pos, Size.Empty)
		{
		}

		public event EventListener Click
		{
			add { control.Click += delegate { value(this, new Event()); }; }
			remove { }
		}
	}

	public class TextCtrl : Window
	{
		public TextCtrl(Window parent, string value, Point pos, Size size, long style = 0) :
			base(parent, new TextBox {
				Text = value,
				Multiline = (style & (long)FormStyle.wxTE_MULTILINE) != 0,
				ReadOnly = (style & (long)FormStyle.wxTE_READONLY) != 0,
				AcceptsTab = (style & (long)FormStyle.wxTE_PROCESS_TAB) != 0,
				WordWrap = (style & (long)FormStyle.wxHSCROLL) == 0,
				ScrollBars = (style & (long)FormStyle.wxTE_MULTILINE) != 0 ? ScrollBars.Both : ScrollBars.None
			}, pos, size)
		{
		}

		public string Value
		{
			get { return control.Text; }
			set { control.Text = value; }
		}

		public int MaxLength
		{
			set { ((TextBox)control).MaxLength = value; }
		}

		public void AppendText(string text)
		{
			((TextBox)control).AppendText(text);
		}

		/// <summary>
		/// This always returns true, and a failed write throws from File.WriteAllText. wxWidgets'
		/// SaveFile reports a failure by returning false instead.
		/// </summary>
		public bool SaveFile(string path)
		{
			File.WriteAllText(path, control.Text);
			return true;
		}
	}

	public class StaticBitmap : Window
	{
		public StaticBitmap(Window parent, Bitmap bitmap, Point pos, Size size) :
			base(parent, new PictureBox { Image = bitmap.bitmap, Size = bitmap.bitmap.Size }, pos, size)
		{
		}

		public StaticBitmap(Window parent, Bitmap bitmap, Point pos) : this(parent, bitmap, pos, Size.Empty)
		{
		}
	}

	/// <summary>Holds two windows side by side, divided by a bar the user can move.</summary>
	public class SplitterWindow : Window
	{
		public SplitterWindow(Window parent) : base(parent, new SplitContainer(), wxDefaultPosition, Size.Empty)
		{
		}

		internal override void AddChild(Window child)
		{
		}

		public void SplitVertically(Window left, Window right, int position)
		{
			SplitContainer split = (SplitContainer)control;
			split.Panel1.Controls.Add(left.control);
			split.Panel2.Controls.Add(right.control);
			left.control.Dock = right.control.Dock = DockStyle.Fill;
			split.SplitterDistance = position;
		}
	}

	public class TreeItemId
	{
		internal readonly TreeNode node;

		internal TreeItemId(TreeNode node)
		{
			this.node = node;
		}
	}

	public class TreeCtrl : Window
	{
		public TreeCtrl(Window parent, int id, Point pos, Size size) :
			base(parent, new TreeView { HideSelection = false }, pos, size)
		{
			((TreeView)control).AfterSelect += delegate { ProcessEvent("treesel", id, new Event()); };
		}

		private TreeView Tree
		{
			get { return (TreeView)control; }
		}

		public TreeItemId AddRoot(string text, int image, int selImage, TreeItemData data)
		{
			return Add(Tree.Nodes, text, data);
		}

		public TreeItemId AppendItem(TreeItemId parent, string text, int image, int selImage, TreeItemData data)
		{
			return Add(parent.node.Nodes, text, data);
		}

		private static TreeItemId Add(TreeNodeCollection nodes, string text, TreeItemData data)
		{
			TreeNode node = new TreeNode(text) { Tag = data };
			nodes.Add(node);
			return new TreeItemId(node);
		}

		public TreeItemData GetItemData(TreeItemId item)
		{
			return (TreeItemData)item.node.Tag;
		}

		public TreeItemId Selection
		{
			get { return Tree.SelectedNode == null ? null : new TreeItemId(Tree.SelectedNode); }
		}

		public void SelectItem(TreeItemId item)
		{
			Tree.SelectedNode = item.node;
		}

		public void Expand(TreeItemId item)
		{
			item.node.Expand();
		}

		public void DeleteAllItems()
		{
			Tree.Nodes.Clear();
		}

		/// <summary>The number of items in the tree.</summary>
		public int Count
		{
			get { return Tree.GetNodeCount(true); }
		}
	}

	public class ListCtrl : Window
	{
		public const long wxLC_REPORT = 0x0020;
		public const int wxLIST_FORMAT_LEFT = 0, wxLIST_FORMAT_RIGHT = 1;
		public const int wxIMAGE_LIST_SMALL = 1;

		public ListCtrl(Window parent, int id, Point pos, Size size, long style) :
			base(parent, new ListView { View = View.Details, FullRowSelect = true, HideSelection = false }, pos, size)
		{
			List.ItemActivate += delegate { ProcessEvent("listact", id, new ListEvent(List.FocusedItem.Index)); };
			List.ItemDrag += delegate(object s, ItemDragEventArgs a) {
				ProcessEvent("listdrag", id, new ListEvent(((ListViewItem)a.Item).Index));
			};
		}

		private ListView List
		{
			get { return (ListView)control; }
		}

		public void InsertColumn(int col, string heading, int format, int width)
		{
			List.Columns.Insert(col, heading, width, format == wxLIST_FORMAT_RIGHT ? HorizontalAlignment.Right : HorizontalAlignment.Left);
		}

		public void SetImageList(ImageList images, int which)
		{
			List.SmallImageList = images.list;
		}

		public int InsertItem(int index, string label, int imageIndex)
		{
			return List.Items.Insert(index, label, imageIndex).Index;
		}

		public void SetItem(int index, int col, string label)
		{
			ListViewItem item = List.Items[index];
			while (item.SubItems.Count <= col)
				item.SubItems.Add("");
			item.SubItems[col].Text = label;
		}

		public void SetItemClientData(int index, ClientData data)
		{
			List.Items[index].Tag = data;
		}

		public ClientData GetItemClientData(int index)
		{
			return (ClientData)List.Items[index].Tag;
		}

		public int ItemCount
		{
			get { return List.Items.Count; }
		}

		public int[] SelectedItems
		{
			get
			{
				int[] result = new int[List.SelectedIndices.Count];
				List.SelectedIndices.CopyTo(result, 0);
				return result;
			}
		}

		public void DeleteAllItems()
		{
			List.Items.Clear();
		}
	}
}
