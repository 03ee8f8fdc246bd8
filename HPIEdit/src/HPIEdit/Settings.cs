/*
 * A dialog for editing two external program settings, the image viewer and the text editor, read
 * from the value attributes of the TextEditorEx and PictureViewerEx elements under the given
 * config node. Saving writes both values back, saves the whole XML document as config.xml beside
 * the program's assembly, has the editor frame reload its extension settings, refreshes its file
 * list when its directory tree is not empty, and closes the dialog.
 */
using System;
using System.Drawing;
using wx;
using System.Xml;
using HPIUtil.NET;
using System.Reflection;
using System.IO;
using System.Resources;

namespace HPIEdit
{
	public class Settings : wx.Dialog
	{
		private EditorFrame edframe;
		private wx.TextCtrl imageviewerex;
		private wx.TextCtrl texteditorex;
		private XmlNode confignode;

		public Settings(Window parent, string title, ResourceManager resman, XmlNode cnf) : 
			base(parent, title, Window.wxDefaultPosition, new System.Drawing.Size(400, 120))
		{
			confignode = cnf;
			// The parent must be an EditorFrame; the cast throws otherwise.
			edframe = (EditorFrame)parent;

			// Both elements must exist under cnf, or the cast yields null and GetAttribute throws.
			XmlElement texteditor = (XmlElement)cnf.SelectSingleNode("TextEditorEx");
			string texteditorstr = texteditor.GetAttribute("value");
			
			XmlElement imageviewer = (XmlElement)cnf.SelectSingleNode("PictureViewerEx");
			string imageviewerstr = imageviewer.GetAttribute("value");

			imageviewerex = new TextCtrl(this, imageviewerstr, new System.Drawing.Point(150, 5), new System.Drawing.Size(175, 20));
			texteditorex = new TextCtrl(this, texteditorstr, new System.Drawing.Point(150, 30), new System.Drawing.Size(175, 20));

			new StaticText(this, resman.GetString("imgviewex"), new System.Drawing.Point(5, 7));
			new StaticText(this, resman.GetString("txteditex"), new System.Drawing.Point(5, 32));

			Button saveconfig = new Button(this, resman.GetString("optionSave"), new System.Drawing.Point(300, 60));
			saveconfig.Click += btn_Click;
		}

		private void btn_Click(object sender, Event e)
		{
			XmlElement TextEd, ImgViewer;

			TextEd = (XmlElement)confignode.SelectSingleNode("TextEditorEx");
			ImgViewer = (XmlElement)confignode.SelectSingleNode("PictureViewerEx");
Console.WriteLine("Test2");
			TextEd.SetAttribute("value", texteditorex.Value);
			ImgViewer.SetAttribute("value", imageviewerex.Value);
Console.WriteLine("Test1");
			confignode.OwnerDocument.Save(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "config.xml"));
			
			edframe.LoadExtensionSettings();
Console.WriteLine("Test3");
			if(edframe.dirtree.Count != 0) {
Console.WriteLine("Refreshing");
				edframe.RefreshFileList();
			} 

			this.Close();
		}
	}
}
