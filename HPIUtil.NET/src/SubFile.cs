/*
 * Abstract archive file entry holding a name, parent, size and compression code. Files created
 * from a caller's stream keep that stream as decomfile and use READSTREAM. Files loaded from an
 * archive use DECOMPRESS and hand ReadData to the subclass matching the archive's FileType. Both
 * constructors add the file to the archive's flat files list.
 */
using System;
using System.IO;

namespace HPIUtil.NET
{
	/// <summary>
	/// Summary description for SubFile.
	/// </summary>
	public abstract class SubFile : IDisposable
	{
		protected string filename;
		protected SubDir parent;
		protected Archive archive;
		protected long datasize = 0;
		protected short compression_method = 0;
		/// <summary>
		/// For READSTREAM files this holds the source data. For loaded files it is the target that
		/// format readers write decompressed output into.
		/// </summary>
		protected Stream decomfile = new MemoryStream();
		/// <summary>
		/// HPI1's writer copies stored chunks raw only for DECOMPRESS files.
		/// </summary>
		internal int readmethod = DECOMPRESS;

		public const int COMPRESSION_NONE = 0;
		public const int COMPRESSION_LZ77 = 1;
		public const int COMPRESSION_ZLIB = 2;
		public const int COMPRESSION_ZLIB_NATIVE = 3;
		public const int COMPRESSION_LZMA_NATIVE = 4;
		public const int COMPRESSION_LZMA = 5;

		internal const int DECOMPRESS = 1;
		internal const int READSTREAM = 2;

		/// <summary>
		/// The size is taken from the stream's length at creation, and ReadData later seeks this
		/// stream back to 0.
		/// </summary>
		internal SubFile(string name, SubDir parent, Stream filedata, Archive archive)
		{
			this.filename = name;
			this.parent = parent;
			this.archive = archive;
			this.datasize = filedata.Length;
			this.readmethod = READSTREAM;
			decomfile = filedata;
			archive.files.Add(this);
		}

		internal SubFile(SubDir parent, Archive archive)
		{
			this.parent = parent;
			this.archive = archive;
			archive.files.Add(this);
		}

		public void ReadData(Stream instream)
		{
			if (readmethod == READSTREAM)
			{
				// Rewinding lets the same stream be copied more than once. Copying runs 4096 bytes
				// at a time until Read returns 0.
				decomfile.Seek(0, 0);
				byte[] buffer = new byte[4096];
				int read = 1;
				while (read > 0)
				{
					read = decomfile.Read(buffer, 0, 4096);
					instream.Write(buffer, 0, read);
				}
				instream.Flush();
				return;
			}
			// The casts expect a subclass that matches the archive's FileType. Any other FileType
			// produces no output.
			switch (archive.FileType) 
			{
				case HpiUtil.HPI_TA:
					((HPI1_File)this).ExecReadData(instream);
					break;
				case HpiUtil.HPI_TAK:
					((HPI2_File)this).ExecReadData(instream);
					break;
				case HpiUtil.ZIP:
					((Zip_File)this).ExecReadData(instream);
					break;
				case HpiUtil.SEVENZIP:
					((Zip7_File)this).ExecReadData(instream);
					break;
			}
		}
		public string Name 
		{
			get
			{
				return this.filename;
			}
			set
			{
				filename = value;
			}
		}

		public string FullName
		{
			get
			{
				// Built the same way as SubDir.FullName, so the root's name is left out.
				SubDir temprootdir = parent;
				string result = Name;
				if (temprootdir != null)
				{
					while (temprootdir.Parent != null)
					{
						result = temprootdir.Name + "/" + result;
						temprootdir = temprootdir.Parent;
					}
				}

				return result;
			}
		}

		public SubDir Parent 
		{
			get
			{
				return this.parent;
			}
		}

		public long Size 
		{
			get
			{
				return this.datasize;
			}
		}

		public Archive Archive
		{
			get
			{
				return archive;
			}
		}

		public short Compression
		{
			get
			{
				return compression_method;
			}
		}

		/// <summary>
		/// For READSTREAM files, decomfile is the caller's stream, so closing it here closes that
		/// stream too. The file is then unlinked from its parent and its archive.
		/// </summary>
		public void Dispose()
		{
			this.decomfile.Close();
			if (parent.files.Contains(this))
			{
				parent.files.Remove(this);
			}
			archive.files.Remove(this);
		}
	}
}
