/*
 * Builds the directory tree of an HPI_TA archive from its decoded directory block, or creates an
 * empty directory for a new archive. The parsing constructor reads an entry count and an
 * entry-array pointer at the current position, then walks nine-byte entries. It creates an
 * HPI1_File for flag 0 and recurses through LoadDir for flag 1; other flags are skipped.
 */
using System.IO;
using System.Text;

namespace HPIUtil.NET
{
	/// <summary>
	/// Summary description for HPI1_Dir.
	/// </summary>
	internal class HPI1_Dir : SubDir
	{
		/// <summary>
		/// Position of this directory's record in the block. LoadDir compares it against ancestors
		/// to reject a directory that points back into its own chain. It stays -1 for directories
		/// created for writing.
		/// </summary>
		private readonly long headeroffset = -1;

		public HPI1_Dir(ref MemoryStream headerstream, string name, SubDir parent, Archive hpi): base(name, parent, hpi)
		{
			int nameoffset, dataoffset, flag;
			headeroffset = headerstream.Position;
			
			try
			{

				BinaryReader tempreader = new BinaryReader(headerstream);
				num_entries = tempreader.ReadInt32();
				dataoffset = tempreader.ReadInt32();

				if(dataoffset < 0) // corrupt data, hash decryption failed, and loaded rubbish
					throw new HPIException("Offset before start of the stream! File probably corrupt.");

				headerstream.Seek(dataoffset, 0); // go to dataheaders

				// HPI1_File and LoadDir restore the stream position before returning, so each
				// entry is read directly after the previous one.
				for(int i=0;i<num_entries;i++) //sequentially read each entry
				{
					nameoffset = tempreader.ReadInt32();
					dataoffset = tempreader.ReadInt32();
					flag = tempreader.ReadByte();

					switch (flag)
					{
						case 0:
							files.Add(new HPI1_File(nameoffset, dataoffset, ref headerstream, this, hpi));
							break;
						case 1:
							subdirs.Add(LoadDir(nameoffset, dataoffset, ref headerstream, this, hpi));
							break;
					}
				}
			}
			catch (EndOfStreamException)
			{
				throw new HPIException("Corrupted directory header in HPI");
			}

		}

		public HPI1_Dir(string name, SubDir parent, Archive hpi): base(name, parent, hpi)
		{}

		public static HPI1_Dir LoadDir(int pDirName, int pDirData, ref MemoryStream headerstream, SubDir parent, Archive hpi)
		{
			if (pDirName < 0 || pDirData < 0)
				throw new HPIException("Offset before start of the stream! File probably corrupt.");

			// Cycle guard: a target offset equal to any ancestor's record offset would recurse
			// forever, so it is rejected.
			for (SubDir p = parent; p != null; p = p.Parent)
			{
				HPI1_Dir d = p as HPI1_Dir;
				if (d != null && d.headeroffset == pDirData)
					throw new HPIException("Corrupted directory header in HPI");
			}

			long curpos = headerstream.Position;
			headerstream.Seek(pDirName, 0);
			int bytetemp, size = 0;
			byte[] temp;
			// The name length is found by scanning for a zero byte. Reaching the end of the stream
			// also ends the scan, because the fresh one-byte buffer stays zero.
			while (true)
			{
				temp = new byte[1];
				headerstream.Read(temp, 0, 1);
				bytetemp = temp[0];
				if (bytetemp == 0)
					break;
				size++;
			}
			headerstream.Seek(pDirName, 0);
			temp = new byte[size];
			headerstream.Read(temp, 0, size);
			string name = Encoding.ASCII.GetString(temp);
			headerstream.Seek(pDirData, 0);

			HPI1_Dir result = new HPI1_Dir(ref headerstream, name, parent, hpi);
			headerstream.Seek(curpos, 0);
			return result;
		}

		#region AddFile/ SubDir functions

		/// <summary>
		/// num_entries is incremented alongside the lists so Entries matches the children added.
		/// </summary>
		public override SubDir AddSubDir(string name)
		{
			SubDir result = new HPI1_Dir(name, this, archive);
			subdirs.Add(result);
			this.num_entries++;
			return result;
		}

		public override SubFile AddFile(string name, Stream filestream)
		{
			SubFile result = new HPI1_File(name, this, filestream, archive);
			files.Add(result);
			this.num_entries++;
			return result;
		}

		#endregion AddFile/ SubDir functions
	}
}
