/*
 * Finds the icon Windows registers for a file extension, or returns null when any registry step is
 * missing. The extension's default value names a class whose DefaultIcon entry is read: a
 * "file,index" form has the indexed icon extracted and converted to ICO bytes, while a plain path
 * is loaded directly as an ICO file if it exists.
 */
using System;
using Microsoft.Win32;
using wx;
using System.IO;
using System.Runtime.InteropServices;

namespace HPIEdit
{
	class Win32
	{
		[DllImport("SHELL32.dll")]
		public static extern IntPtr ExtractIcon(int hInstance, string FileName, int iconIndex);

		public static Image GetIcon(string extension) {
			// The lookup lowercases the extension, so ".TXT" and ".txt" find the same key.
			RegistryKey reg = Registry.ClassesRoot.OpenSubKey(extension.ToLower());

			if(reg == null)
				return null;

			if(reg.GetValue("") == null)
				return null;

			RegistryKey reg2 = Registry.ClassesRoot.OpenSubKey((string)reg.GetValue(""));
			
			if(reg2 == null)
				return null;
			
			if(reg2.OpenSubKey("DefaultIcon") == null)
				return null;

			if(reg2.OpenSubKey("DefaultIcon").GetValue("") == null)
				return null;

			string regicon = (string)reg2.OpenSubKey("DefaultIcon").GetValue("");
			string[] split = regicon.Split(new char[] {','}, 2);

			if(split.Length == 2) {
				IntPtr phicon = Win32.ExtractIcon(0, split[0], Int32.Parse(split[1]));

				if(phicon.ToInt32() == 0)
					return null;

				System.Drawing.Icon icon = System.Drawing.Icon.FromHandle(phicon);
				MemoryStream icondata = new MemoryStream();
				
				icon.Save(icondata);
				return new Image(icondata.GetBuffer(), BitmapType.wxBITMAP_TYPE_ICO);

			} else if(File.Exists(split[0])) {
				return new Image(split[0], BitmapType.wxBITMAP_TYPE_ICO);
			}

			return null;
		}
	}
}
