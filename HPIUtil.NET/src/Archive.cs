/*
 * Abstract archive base that keeps a root directory plus flat lists of every directory and file
 * object registered with it, and hands writing to a format-specific static writer chosen by a type
 * code. SubDir and SubFile constructors add themselves to dirs and files, so these lists fill up
 * as a tree is loaded or built, and Dispose implementations remove them again.
 */
using System;
using System.Collections;
using System.IO;

namespace HPIUtil.NET
{
	/// <summary>
	/// Summary description for Archive.
	/// </summary>
	public abstract class Archive : IDisposable
	{
		internal Stream file;
		protected short filetype;
		protected SubDir root;
		protected int file_pos = 0;
		protected IHpiUtilCallback callback;

		public ArrayList dirs = new ArrayList();
		public ArrayList files = new ArrayList();

		internal Archive(Stream file, IHpiUtilCallback callback)
		{
			this.file = file;
			this.callback = callback;
		}

		internal Archive(IHpiUtilCallback callback)
		{
			this.callback = callback;
		}

		#region Methods

		/// <summary>
		/// file_pos is a cursor into the flat file list. After the last file, one call returns null
		/// and resets the cursor, so the next call starts again at the first file.
		/// </summary>
		public SubFile ReadNext()
		{
			if (files.Count > file_pos)
			{
				file_pos++;
				return (SubFile)files[file_pos-1];
			}
			else
			{
				file_pos = 0;
				return null;
			}
		}

		/// <summary>
		/// A writetype that matches none of the cases writes nothing.
		/// </summary>
		public void WriteFile(Stream instream, short writetype, short compression)
		{
			switch (writetype) 
			{
				case HpiUtil.HPI_TA:
					HPI1.ExecWriteFile (instream, compression, this, callback);
					break;
				case HpiUtil.HPI_TAK:
					HPI2.ExecWriteFile (instream, compression, this);
					break;
				case HpiUtil.ZIP:
					Zip.ExecWriteFile (instream, this, callback);
					break;
				case HpiUtil.SEVENZIP:
					Zip7.ExecWriteFile (instream, this, compression);
					break;
			}
		}

		public virtual void WriteFile(Stream instream, short filetype)
		{
			WriteFile(instream, filetype, SubFile.COMPRESSION_ZLIB);
		}

		#endregion Methods

		#region Properties

		public short FileType
		{
			get
			{
				return filetype;
			}
		}

		public SubDir Root
		{
			get
			{
				return root;
			}
		}

		public int TotalFiles
		{
			get
			{
				return files.Count;
			}
		}

		public IHpiUtilCallback Callback
		{
			get
			{
				return callback;
			}
			set
			{
				callback = value;
			}
		}

		#endregion Properties

		/// <summary>
		/// The root tree is disposed first, which unlinks every directory and file from the lists,
		/// and then the underlying stream is closed.
		/// </summary>
		public void Dispose()
		{
			Root.Dispose();
			if (file != null)
			{
				file.Close();
			}
		}
	}
}
