/*
 * Models the folders and files of two archive formats as SubDir/SubFile trees and copies one
 * stored file's contents into a caller's stream. Zip_Dir builds its whole subtree when
 * constructed, by scanning every SharpZipLib entry and sorting it by path depth. Zip7_File instead
 * attaches itself to a parent that is already built. The add methods grow the subdirs or files
 * list and num_entries together, so the count matches the lists. Each ExecReadData reports a
 * one-file INFLATE progress session, unless the callback's action is already DEFLATE.
 */
using System;
using System.Collections;
using System.IO;

using SevenZip;
using SevenZip.Compression.LZMA;


namespace HPIUtil.NET
{
	internal class Zip7_Dir : SubDir
	{
		public Zip7_Dir(string name, SubDir parent, Archive zip) : base(name, parent, zip) {}

		public override SubDir AddSubDir(string name)
		{
			SubDir newdir = new Zip7_Dir(name, this, archive );
			subdirs.Add(newdir);
			num_entries++;
			return newdir;
		}
		public override SubFile AddFile(string name, Stream filestream) 
		{
			SubFile newfile = new Zip7_File(name, this, filestream, archive);
			files.Add(newfile);
			num_entries++;
			return newfile;
		}
	}

	internal class Zip7_File : SubFile
	{
		UInt64 fileid;
		public Zip7_File(string name, SubDir parent, Stream filedata, Archive archive) : base(name, parent, filedata, archive) {} 
		
		/// <summary>
		/// Adds itself to parent.files here, so the caller must not add it again; fileid is the key
		/// passed later to Zip7.ReadFile.
		/// </summary>
		public Zip7_File(string name, Int64 size, SubDir parent, UInt64 fileid, Archive archive) : base(parent, archive) 
		{
			parent.files.Add(this);
			this.fileid = fileid;
			filename = name;
			datasize = size;
		}

		public void ExecReadData(Stream instream) 
		{
			// When the callback is running a DEFLATE action, progress is left to that outer
			// operation and no session is opened or closed here.
			if (archive.Callback.Action != HpiUtil.DEFLATE) 
			{
				archive.Callback.StartCompression(HpiUtil.INFLATE);
				archive.Callback.SetNumFiles(1L);
				archive.Callback.CompressionProgress(Name); 
			}
			((Zip7)archive).ReadFile(fileid, instream);
			if (archive.Callback.Action != HpiUtil.DEFLATE) 
				archive.Callback.EndCompression();
		}
	}


	internal class Zip_Dir : SubDir
	{
		public int level;
		/// <summary>
		/// Level is one more than the number of folders in this directory's path, so the root works
		/// as level 1. A root folder record "a/" splits into ["a",""], and 2-1 equals 1. A root
		/// file "f.txt" splits into ["f.txt"], length 1.
		/// </summary>
		public Zip_Dir(string name, SubDir parent, Archive zip, int level) : base(name, parent, zip) 
		{
			this.level = level;
			// The trailing slash stops a directory named "a" from claiming entries under "ab/";
			// the empty root prefix matches every entry, and depth alone filters them.
			string prefix = FullName == "" ? "" : FullName + "/";

			foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry entry in ((Zip)zip).zip)
			{
				string[] dirs = entry.Name.Split('/');
				if (entry.Name.StartsWith(prefix))
				{
					if (entry.IsDirectory && dirs.Length-1 == level)
					{
						// Removes this directory's path from the front and strips the slashes,
						// leaving the bare child name.
						string dirname = entry.Name.Substring(FullName.Length).Replace("/","");
						subdirs.Add(new Zip_Dir(dirname, this, zip, level+1));
						num_entries++;
					}
					if (entry.IsFile && dirs.Length == level)
					{
						files.Add(new Zip_File(Path.GetFileName(entry.Name), this, zip, entry));
						num_entries++;
					}
				}
				
			}
			// Entries may lack explicit directory records; the folder names that entries below
			// this path hold at this level become subdirectories too, deduplicated through pdirs.
			ArrayList pdirs = new ArrayList();
			foreach (SubDir d in subdirs)
				pdirs.Add(d.Name);
			foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry entry in ((Zip)zip).zip)
			{
				string[] dirs = entry.Name.Split('/');
				// For example, at level 1 the entry "a/b.txt" gives dirs[0] = "a", so a missing
				// "a" subdirectory is created.
				if (entry.Name.StartsWith(prefix) && dirs.Length > level && dirs[level-1] != "" && !pdirs.Contains(dirs[level-1]))
				{
					SubDir newdir = new Zip_Dir(dirs[level-1], this, zip, level+1);
					subdirs.Add(newdir);
					pdirs.Add(dirs[level-1]);
					num_entries++;
				}
			}
		}
		public Zip_Dir(string name, SubDir parent, Archive zip) : base(name, parent, zip) {}
		public override SubDir AddSubDir(string name)
		{
			SubDir newdir = new Zip_Dir(name, this, archive );
			subdirs.Add(newdir);
			num_entries++;

			return newdir;
		}
		public override SubFile AddFile(string name, Stream filestream) 
		{
			SubFile newfile = new Zip_File(name, this, archive, filestream);
			files.Add(newfile);
			num_entries++;
			return newfile;
		}
	}

	internal class Zip_File : SubFile
	{
		ICSharpCode.SharpZipLib.Zip.ZipEntry zipentry;

		public Zip_File(string name, SubDir parent, Archive zip, ICSharpCode.SharpZipLib.Zip.ZipEntry entry) : base(parent, zip) 
		{
			filename = name;
			zipentry = entry;
			datasize = zipentry.Size;
		}

		public Zip_File(string name, SubDir parent, Archive zip, Stream filedata) : base(name, parent, filedata, zip){} 

		public void ExecReadData(Stream instream) 
		{
			if (archive.Callback.Action != HpiUtil.DEFLATE) 
			{
				archive.Callback.StartCompression(HpiUtil.INFLATE);
				archive.Callback.SetNumFiles(1L);
				archive.Callback.CompressionProgress(Name); 
			}
			Stream instr = ((Zip)archive).zip.GetInputStream(zipentry);
			byte[] buffer = new byte[81920];
			CRC crc = new CRC();
			long totalread = 0;

			while (true)
			{
				// Never asks for more than the declared Size. With Size 200000, the reads are
				// 81920, 81920 and 36160, then bytes reaches 0.
				int bytes = (int)Math.Min((long)buffer.Length, (Size - totalread));
				if (bytes <= 0)
					break;

				int read = instr.Read(buffer, 0, bytes);
				// An early end of stream leaves totalread short of Size, which the check below
				// reports as a failure.
				if (read <= 0)
					break;
				crc.Update(buffer, 0, (uint)read);
				instream.Write(buffer, 0, read);
				totalread += read;
				
			}
			instr.Close();
			// Both a short read and a CRC mismatch throw, and EndCompression is then not reached.
			if (totalread != Size || crc.GetDigest() != (uint)zipentry.Crc)
				throw new HPIException("CRC Check failed");

			if (archive.Callback.Action != HpiUtil.DEFLATE) 
				archive.Callback.EndCompression();
		}
	}

	/// <summary>
	/// Callback interface for compression functions.
	/// </summary>
	public interface IHpiUtilCallback
	{
		/// <summary>
		/// Starts an operation
		/// </summary>
		/// <param name="action">action to perform</param>
		void StartCompression(short action);

		/// <summary>
		/// the number of files the compression callback will summarize data for
		/// </summary>
		/// <param name="numfiles"></param>
		void SetNumFiles(Int64 numfiles);
		/// <summary>
		/// The filename being currently processed
		/// </summary>
		/// <param name="filename"></param>
		void CompressionProgress(string filename);
		/// <summary>
		/// Tells the compression callback that there are no more files to process.  This is used
		/// to know when to display a final summary.
		/// </summary>
		void EndCompression();

		/// <summary>
		/// The action that the application is performing
		/// </summary>
		short Action {get;}
	}
}
