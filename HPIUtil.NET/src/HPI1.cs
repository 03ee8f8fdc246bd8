/*
 * Reads and writes the HPI archive layout tagged HPI_TA. The reading constructor loads the
 * directory block into a memory stream placed at the same offsets it has in the file, undoing a
 * position-keyed XOR when the header flag is nonzero, and then lets HPI1_Dir parse the tree.
 * ExecWriteFile reserves room for the directory block and streams compressed file data after it
 * through CreateHeader and WriteFileData. It then seeks back to fill in the header, entries and
 * file headers. The Entry and FileHeader structs serialize the nine-byte records that both passes
 * rely on.
 */
using System;
using System.Text;
using System.IO;

namespace HPIUtil.NET
{
	/// <summary>
	/// Summary description for HPI1.
	/// </summary>
	internal class HPI1 : Archive
	{
		/// <summary>
		/// Zero means the archive is unencrypted. HPI1_File and WriteFileData test this value to
		/// decide whether bytes need XOR decoding and whether stored chunks can be copied raw.
		/// </summary>
		internal int decryptkey;
		/// <summary>
		/// Offsets stored inside the directory block are absolute, so the block is parsed at this
		/// same position in the memory stream.
		/// </summary>
		internal int startlocation;

		internal HPI1(Stream file, IHpiUtilCallback callback):base(file, callback)
		{
			filetype=HpiUtil.HPI_TA;

			file.Seek(8, 0);
			byte[] temp = new byte[12];
			file.Read(temp, 0, 12);
			int dirlen = BitConverter.ToInt32(temp,0);
			int flag = BitConverter.ToInt32(temp,4);
			startlocation = BitConverter.ToInt32(temp,8);

			if (dirlen < 0 || startlocation < 0 || dirlen > file.Length || startlocation > file.Length)
				throw new HPIException("Invalid directory header in HPI");

			// The expandable memory stream is written starting at startlocation, which leaves zero
			// bytes before it, so absolute offsets read from entries resolve directly.
			MemoryStream header_stream = new MemoryStream(dirlen);
			header_stream.Seek(startlocation, 0);

			if(flag != 0)
			{
				// Example: flag 1 gives (4|0) = 4 and a key of ~4 = -5. In the loop, + binds
				// tighter than ^, so each byte becomes (startlocation + x) ^ key ^ ~c, and the
				// cast keeps the low eight bits.
				decryptkey = ~((flag*4)|(flag>>6));
				for(int x=0;x<dirlen;x++)
				{
					int c = file.ReadByte();
					c = startlocation + x ^ decryptkey ^ ~c;
					header_stream.WriteByte((byte)(c));
				}
			}
			else
			{
				byte[] outlist = new byte[dirlen];
				file.Read(outlist, 0, dirlen);
				header_stream.Write(outlist, 0, dirlen);
			}

			// The writes left the position at the end of the block, so it is rewound to the start,
			// where HPI1_Dir reads the root's entry count.
			header_stream.Seek(startlocation, 0);
			root = new HPI1_Dir(ref header_stream, "root", null, this);

			header_stream.Close();
		}

		/// <summary>
		/// Empty archive for building from scratch. The root is an HPI1_Dir with no entries.
		/// </summary>
		internal HPI1(IHpiUtilCallback callback):base(callback)
		{
			filetype = HpiUtil.HPI_TA;

			root = new HPI1_Dir("root", null, this);
		}

		/// <summary>
		/// Example size calculation for a root holding one subdirectory "maps" and two files in
		/// total: entrieslength = 28 + (4 + 18) + 2 * 9 = 68. The 28 is the 20 header bytes written
		/// at the end plus the root's two 4-byte fields, so file-name offsets can be computed
		/// before the entries stream is built.
		/// </summary>
		internal static void ExecWriteFile(Stream filestream, short compression, Archive archive, IHpiUtilCallback callback)
		{
			callback.StartCompression(HpiUtil.DEFLATE);
			callback.SetNumFiles(archive.files.Count);

			// calculate the length of the entries and file headers
			int entrieslength = 28;
			int fileheaderslength = 0;
			foreach (SubDir d in archive.dirs)
			{
				if (d != archive.Root) {
					entrieslength += d.Name.Length + 18;
				}
			}
			foreach (SubFile f in archive.files)
			{
				entrieslength += 9;
				fileheaderslength += f.Name.Length + 10;
			}


			// setup memory streams
			MemoryStream Entries = new MemoryStream();
			MemoryStream FileHeaders = new MemoryStream();
			Stream FileData = filestream;
			//reserve space for the entries and fileheaders
			long startposition = filestream.Position;
			// Space is reserved by seeking forward, so file data lands after the future directory
			// block. Positions measured from startposition become the offsets stored in the
			// headers.
			filestream.Seek(fileheaderslength + entrieslength, SeekOrigin.Current);

			// Write the header
			CreateHeader(archive.Root, true, Entries, FileHeaders, FileData, startposition, entrieslength, compression, callback);

			// write the last bit of shit to the file
			byte[] comment = Encoding.ASCII.GetBytes("Created with HPIUtil.NET by Example Author (author@mail.example) - Total Annihilation Copyright 1997 Cavedog Entertainment");
			// A fixed ASCII comment string is appended after the last file's data.
			FileData.Write(comment, 0, comment.Length);
			FileData.Flush();

			// write the opening entries
			long EndPos = FileData.Position;
			// The 20-byte header holds the "HAPI" marker, a version word, a directory length equal
			// to entries + file headers + 20, a zero flag (so readers skip decryption), and a
			// start offset of 20 that points just past these fields.
			FileData.Seek(startposition, 0);

			byte[] Buffer = new byte[8];
			Encoding.ASCII.GetBytes("HAPI",0,4,Buffer,0);
			Buffer[4] = 0;
			Buffer[5] = 0;
			Buffer[6] = 1;
			Buffer[7] = 0;
			FileData.Write(Buffer, 0, Buffer.Length);
			Buffer = BitConverter.GetBytes((int)(Entries.Length + FileHeaders.Length + 20));
			FileData.Write(Buffer,0,Buffer.Length);
			Buffer = BitConverter.GetBytes(0);
			FileData.Write(Buffer,0,Buffer.Length);
			Buffer = BitConverter.GetBytes(20);
			FileData.Write(Buffer,0,Buffer.Length);

			// The entries and file-header blocks go directly after the header, in the order the
			// offsets computed in CreateHeader expect.
			Entries.WriteTo(FileData);
			Entries.Close();
			FileHeaders.WriteTo(FileData);
			FileHeaders.Close();
			FileData.Flush();
			// The position is returned to the end of the written data so the caller continues
			// after the archive.
			FileData.Seek(EndPos, 0);
			callback.EndCompression();
		}

		/// <summary>
		/// Writes one directory record to entries: its name and a zero byte (except for the root),
		/// the entry count, and a pointer to its entry array, followed by one nine-byte entry per
		/// subdirectory and then one per file. Each file entry immediately triggers WriteFileData,
		/// so data is written in file-entry order. Subdirectory records follow afterwards,
		/// depth-first.
		/// </summary>
		private static void CreateHeader(SubDir dir, bool isroot, Stream entries, Stream fileheaders, Stream filestream, long startposition, int entrieslength, short compression_method, IHpiUtilCallback callback)
		{
			if (!isroot) {
				entries.Write(Encoding.ASCII.GetBytes(dir.Name), 0, dir.Name.Length);
				entries.WriteByte((byte)0);
			}
			
			int num_entries = dir.subdirs.Count + dir.files.Count;
			byte[] tempbytes = BitConverter.GetBytes(num_entries);
			entries.Write(tempbytes, 0, 4); // write num entries

			// The entry array starts right after this pointer field. The +24 is 4 for the field
			// itself plus the 20 header bytes, so for the root, at Position 4, the value is 28.
			int dataoffset = (int)entries.Position + 24;
			tempbytes = BitConverter.GetBytes(dataoffset);
			entries.Write(tempbytes, 0, 4); // write pdata
			entries.Flush();

			int total_subdirnames = 0;
			int i = 0;

			HPI1.Entry direntry;
			foreach (SubDir d in dir.subdirs)
			{
				direntry = new HPI1.Entry();
				direntry.flag = 1;
				direntry.namelen = d.Name.Length;
				// The offset skips the 20 header bytes, this directory's remaining entries (the
				// current one included) and the HPI1_Length of earlier sibling subdirectories.
				// Example: 2 subdirectories and 1 file, first entry at Position 8: 8 + 20 + 3 * 9
				// + 0 = 55.
				direntry.nameoffset = (int)(entries.Position + 20 
											+ (dir.subdirs.Count + dir.files.Count - i)*direntry.Length
											+ total_subdirnames);
				entries.Write(direntry.Data, 0, direntry.Data.Length);
				entries.Flush();
				total_subdirnames += d.HPI1_Length;
				i++;
			}
			HPI1.Entry fileentry;
			foreach (SubFile f in dir.files)
			{
				fileentry = new HPI1.Entry();
				fileentry.flag = 0;
				fileentry.namelen = f.Name.Length;
				// File names live in the file-header block. entrieslength already counts the 20
				// header bytes, so adding the position within that block gives the offset from the
				// archive start.
				fileentry.nameoffset = (int)(entrieslength + fileheaders.Position);
				entries.Write(fileentry.Data, 0, fileentry.Data.Length);
				entries.Flush();

				WriteFileData(f, fileheaders, filestream, startposition, compression_method, callback);
			}

			// Child records are written only after all of this directory's entries, which is the
			// layout the name offsets above assume.
			foreach (SubDir d in dir.subdirs)
			{
				CreateHeader(d, false, entries, fileheaders, filestream, startposition, entrieslength, compression_method, callback);
			}
		}

		/// <summary>
		/// Nine-byte directory entry: the name offset, the offset just past the name's zero
		/// terminator (where the directory record or file header starts), and a flag byte, which
		/// HPI1_Dir reads as 1 for a directory and 0 for a file.
		/// </summary>
		internal struct Entry
		{
			public int nameoffset;
			public int flag;
			public int namelen;

			public int Length
			{
				get
				{
					return 9;
				}
			}

			public byte[] Data
			{
				get
				{
					byte[] result = new byte[Length];
					BitConverter.GetBytes(this.nameoffset).CopyTo(result, 0);
					BitConverter.GetBytes(this.nameoffset + this.namelen + 1).CopyTo(result, 4);
					result[8] = (byte)this.flag;

					return result;
				}
			}
		}

		/// <summary>
		/// Nine-byte file header: the data offset, the size truncated to int, and the compression
		/// flag byte.
		/// </summary>
		internal struct FileHeader
		{
			internal int offset;
			internal long filesize;
			internal int flag;
			
			internal int Length
			{
				get
				{
					return 9;
				}
			}

			internal byte[] Data
			{
				get
				{
					byte[] result = new byte[9];
					BitConverter.GetBytes(this.offset).CopyTo(result, 0);
					BitConverter.GetBytes((int)this.filesize).CopyTo(result, 4);
					result[8] = (byte)this.flag;

					return result;
				}
			}
		}


		/// <summary>
		/// Appends the file's name, a zero byte and a FileHeader to fileheaders, then the file's
		/// data to filestream. The data offset is measured from startposition.
		/// </summary>
		private static void WriteFileData(SubFile file, Stream fileheaders, Stream filestream, long startposition, short compression_method, IHpiUtilCallback callback)
		{
			callback.CompressionProgress(file.Name);
			fileheaders.Write(Encoding.ASCII.GetBytes(file.Name), 0, file.Name.Length);
			fileheaders.WriteByte(0);

			HPI1.FileHeader fileheader = new HPI1.FileHeader();
			fileheader.offset = (int)(filestream.Position- startposition);
			fileheader.filesize = file.Size;
			// Methods at or above COMPRESSION_ZLIB are recorded as ZLIB, and lower values as NONE.
			fileheader.flag = compression_method >= SubFile.COMPRESSION_ZLIB ? SubFile.COMPRESSION_ZLIB : SubFile.COMPRESSION_NONE;

			fileheaders.Write(fileheader.Data, 0, fileheader.Length);
			byte[] buffer;

			// Fast path: a file loaded from an unencrypted HPI_TA archive, stored with ZLIB and
			// not replaced by a stream, is copied verbatim (chunk-size table plus chunks) without
			// being decompressed.
			if (file.readmethod == SubFile.DECOMPRESS 
				&& file.Archive.FileType == HpiUtil.HPI_TA 
				&& ((HPI1)file.Archive).decryptkey == 0
				&& file.Compression == SubFile.COMPRESSION_ZLIB)
			{
				buffer = ((HPI1_File)file).ReadRawData();
				filestream.Write(buffer,0,buffer.Length);
			}
			else
			{
				// The whole file is buffered and then split into 64 KiB chunks. A table of
				// numchunks ints is skipped now and filled after all chunks are written. Example:
				// 150000 bytes gives ceil(2.29) = 3 chunks and a 12-byte table.
				MemoryStream filedata = new MemoryStream();
				file.ReadData(filedata);
				filedata.Seek(0,0);
				int numchunks = Convert.ToInt32(Math.Ceiling(file.Size/65536.0));
				int buffersize;
				long chunkheader_pointer = filestream.Position;
				filestream.Seek(numchunks * 4, SeekOrigin.Current);
				int[] chunksizes = new int[numchunks];
				buffer = new byte[65536];
				buffersize = filedata.Read(buffer, 0, 65536);
				// an empty file has no chunks
				if (buffersize == 0)
					return;

				int chunknum = 0;
				byte[] header = new byte[19];
				byte[] deflated;

				do 
				{
					int newsize = 0;

					// The 19-byte chunk header is "SQSH", bytes 4 to 6, the compressed size at 7,
					// the uncompressed size at 11 and the checksum at 15, which is the layout
					// PrepareDecom parses. Byte 6 set to 1 tells the reader to decode the payload.
					Encoding.ASCII.GetBytes("SQSH",0,4,header,0);
					header[4] = 2;
					header[5] = (byte)fileheader.flag;
					header[6] = 1;

					#region Compress Chunk
					switch (compression_method)
					{
						case SubFile.COMPRESSION_LZ77:
							throw new HPIException("LZ77 Compression is not available");
						case SubFile.COMPRESSION_ZLIB:
							deflated = HPI2.CompressZLIB(buffersize, buffer, false, ref newsize);
							break;
						case SubFile.COMPRESSION_ZLIB_NATIVE:
							deflated = HPI2.CompressZLIB(buffersize, buffer, true, ref newsize);
							break;
						default:
							throw new HPIException("Unknown Compression");
					}
					#endregion Compress Chunk

					// allocate & build chunkheader / compression-sanity check
					byte[] arraybuffer = BitConverter.GetBytes(newsize);
					arraybuffer.CopyTo(header, 7);		// size of compressed chunk
					arraybuffer = BitConverter.GetBytes(buffersize);		// size of uncompressed chunk
					arraybuffer.CopyTo(header, 11);

					int checksum = 0;

					// Each byte b at index i becomes (b ^ i) + i, and the checksum sums the
					// encoded bytes, as the reader does before decoding. Example: b = 0x10, i = 3
					// gives 0x13 + 3 = 0x16, and the reader computes (0x16 - 3) ^ 3 = 0x10.
					for(int i=0;i<newsize;i++)
					{
						int subchecks = deflated[i];
						deflated[i] = (byte)((subchecks ^ i) + i);
						checksum += deflated[i];
					}

					arraybuffer = BitConverter.GetBytes(checksum);
					arraybuffer.CopyTo(header, 15);		// checksum

					// use that chunkheader we allocated earlier and plonk
					filestream.Write(header, 0, 19);
					// the compressed file
					filestream.Write(deflated,0,newsize);

					// chunklength-field 
					chunksizes[chunknum] = newsize + 19;

					buffersize = filedata.Read(buffer,0,65536);
					chunknum++;

				}while (buffersize>0);
				
				filestream.Flush();
				long endposition = filestream.Position;				

				// Seeks back to fill the reserved table. Each size counts the 19-byte header plus
				// the payload. The position is then restored to the end.
				filestream.Seek(chunkheader_pointer, 0);
				for (int x=0;x<numchunks;x++)
				{
					buffer = BitConverter.GetBytes(chunksizes[x]);
					filestream.Write(buffer, 0, 4);
				}

				filestream.Flush();
				filestream.Seek(endposition, 0);

				filedata.Close();
			}
		}
	}
}
