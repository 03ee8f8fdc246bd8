/*
 * A dialog that shows a bitmap in a window 50 pixels larger than the image each way, and deletes
 * the temporary file at templocation when it closes, if one was given.
 */
using System.Drawing;
using wx;
using HPIUtil.NET;
using System.IO;

namespace HPIEdit
{
	public class ImageViewer : wx.Dialog
	{

		private string imagelocation;

		public ImageViewer(Window parent, string title, string templocation, wx.Bitmap image, int width, int height) : 
			base(parent, title, Window.wxDefaultPosition, new System.Drawing.Size(width + 50, height + 50))
		{
			imagelocation = templocation;
			
			Closing += ImageViewer_Closing;

			new wx.StaticBitmap(this, image, new System.Drawing.Point(0, 0), new System.Drawing.Size(width, height)).CenterOnParent();
		}

		private void ImageViewer_Closing(object sender, Event e)
		{
			if (imagelocation != null) {
				File.Delete(imagelocation);
			}

			e.Skip();
		}
	}
}
