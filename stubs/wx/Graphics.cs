// Stand-in for wx.NET (wxWidgets for .NET): images, bitmaps, icons and fonts that HPIEdit calls,
// drawn with System.Drawing (libgdiplus) under Mono.
using System;
using System.IO;

namespace wx
{
	public class Image
	{
		internal readonly System.Drawing.Bitmap bitmap;

		/// <summary>Loads a file, or with wxBITMAP_TYPE_BMP_RESOURCE the embedded resource of that
		/// name from the program's assemblies.</summary>
		public Image(string name, BitmapType type)
		{
			Stream data = null;
			if (type == BitmapType.wxBITMAP_TYPE_BMP_RESOURCE)
			{
				foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
					if (data == null && !a.IsDynamic)
						data = a.GetManifestResourceStream(name);
				if (data == null)
					throw new FileNotFoundException("No resource " + name);
			}
			else
				data = new MemoryStream(File.ReadAllBytes(name));
			bitmap = Load(data);
		}

		public Image(byte[] data, BitmapType type)
		{
			bitmap = Load(new MemoryStream(data));
		}

		private static System.Drawing.Bitmap Load(Stream data)
		{
			using (System.Drawing.Image image = System.Drawing.Image.FromStream(data))
				return new System.Drawing.Bitmap(image);
		}

		public int Width
		{
			get { return bitmap.Width; }
		}

		public int Height
		{
			get { return bitmap.Height; }
		}
	}

	public class Bitmap
	{
		internal readonly System.Drawing.Bitmap bitmap;

		/// <summary>
		/// This shares the Image's System.Drawing.Bitmap rather than converting it to a separate
		/// bitmap, as wxBitmap does.
		/// </summary>
		public Bitmap(Image image)
		{
			bitmap = image.bitmap;
		}
	}

	public class Icon
	{
		internal System.Drawing.Icon icon;

		public void CopyFromBitmap(Bitmap bitmap)
		{
			icon = System.Drawing.Icon.FromHandle(bitmap.bitmap.GetHicon());
		}
	}

	public class ImageList
	{
		internal readonly System.Windows.Forms.ImageList list = new System.Windows.Forms.ImageList();

		public ImageList(int width, int height)
		{
			list.ImageSize = new System.Drawing.Size(width, height);
		}

		public int Add(Bitmap bitmap)
		{
			list.Images.Add(bitmap.bitmap);
			return list.Images.Count - 1;
		}
	}

	public class Font
	{
		internal System.Drawing.Font font;

		public Font(Font other)
		{
			font = other.font;
		}

		internal Font(System.Drawing.Font font)
		{
			this.font = font;
		}

		public FontWeight Weight
		{
			set { font = new System.Drawing.Font(font, value == FontWeight.wxBOLD ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular); }
		}
	}
}
