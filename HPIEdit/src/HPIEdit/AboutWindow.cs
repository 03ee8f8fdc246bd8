/*
 * Builds a fixed 500x200 dialog with the program name, version and credits, a library note and two
 * embedded images. Text comes from the parent frame's resource manager.
 */
namespace HPIEdit
{
	using System;
	using System.Drawing;
	using System.Reflection;
	using wx;
	
	public class AboutWindow : Dialog
	{
		public AboutWindow(Window parent, string title) : base(parent, title, AboutWindow.wxDefaultPosition, new Size(500, 200))
		{
			// The parent must be an EditorFrame; any other window makes this cast throw.
			System.Resources.ResourceManager resman = ((EditorFrame) parent).resman;
			
			new StaticText(this, resman.GetString("textNameVersion").Replace("{1}", "HPIEdit").Replace("{2}", Assembly.GetCallingAssembly().GetName().Version.Major.ToString() + "." + Assembly.GetCallingAssembly().GetName().Version.Minor.ToString() + " build #" + Assembly.GetCallingAssembly().GetName().Version.Build.ToString()), new Point(5, 5));
			new StaticText(this, "Copyright (c) 2005-2006\nJohn Sample\n<author@mail.example>\n" +  resman.GetString("textTranslationBy"), new Point(5, 25));
			// The stored text holds literal backslash-n pairs, turned into real line breaks here.
			new StaticText(this, resman.GetString("textUsingLibs").Replace("\\n", "\n"), new Point(5, 100));
			
			wx.Bitmap monoBitmap = new wx.Bitmap(new wx.Image("HPIEdit.imgs.mono.gif", BitmapType.wxBITMAP_TYPE_BMP_RESOURCE));
			new StaticBitmap(this, monoBitmap, new Point(400, 5));
			
			wx.Bitmap msdotnetBitmap = new wx.Bitmap(new wx.Image("HPIEdit.imgs.msdotnet.gif", BitmapType.wxBITMAP_TYPE_BMP_RESOURCE));
			new StaticBitmap(this, msdotnetBitmap, new Point(400, 100));
		}
	}
}
