/*
 * Represents one file in an HPI_TA archive, either loaded from the directory block or added from a
 * stream for writing. The loading constructor reads the name and the nine-byte file header: data
 * pointer, size and compression flag. ExecReadData later seeks the archive stream to the data and
 * copies it out, undoing the position-keyed XOR when the archive has a key. For compressed flags,
 * PrepareDecom reads the chunk-size table and inflates each SQSH chunk. ReadRawData reuses the
 * same table to copy stored chunks verbatim for HPI1's write fast path.
 */
using System;
using System.IO;
using System.Text;

namespace HPIUtil.NET
{
	/// <summary>
	/// Summary description for HPI1_File.
	/// </summary>
	internal class HPI1_File : SubFile
	{
		/// <summary>
		/// Absolute offset of the data in the archive stream. It is also the first position fed
		/// into the XOR decoding.
		/// </summary>
		private int datapointer;
		private byte flag;

		/// <summary>
		/// Filled by PrepareDecom and kept afterwards. ReadRawData calls PrepareDecom only while
		/// this is null.
		/// </summary>
		private int[] chunksizes;

		public HPI1_File(string name, SubDir parent, Stream filedata, Archive archive) : base(name, parent, filedata, archive)
		{}

		public HPI1_File(int pFilename, int pData, ref MemoryStream headerstream, SubDir parent, Archive hpi) : base(parent, hpi)
		{
			if (pFilename < 0 || pData < 0)
				throw new HPIException("Offset before start of the stream! File probably corrupt.");

			long curpos = headerstream.Position;
			headerstream.Seek(pFilename, 0);

			int bytetemp, size = 0;

			// ReadByte returns -1 at the end of the stream, so a name without a terminator raises
			// an error instead of looping.
			while (true)
			{
				bytetemp = headerstream.ReadByte();
				if (bytetemp == 0)
					break;
				if (bytetemp < 0)
					throw new HPIException("Corrupted file header in HPI");
				size++;
			}

			headerstream.Seek(pFilename, 0);

			byte[] temp = new byte[size];
			headerstream.Read(temp, 0, size);

			this.filename = Encoding.ASCII.GetString(temp);

			headerstream.Seek(pData, 0);
			BinaryReader reader = new BinaryReader(headerstream);
			this.datapointer = reader.ReadInt32();
			this.datasize = reader.ReadInt32();
			this.flag = reader.ReadByte();

			if (this.datapointer < 0 || this.datasize < 0)
				throw new HPIException("Corrupted file header in HPI");

			headerstream.Seek(curpos, 0);
			compression_method = this.flag;
		}

		public void ExecReadData(Stream instream)
		{
			// Progress is reported only when the callback's Action is not DEFLATE. ExecWriteFile
			// starts compression with DEFLATE before reading source files through this method.
			if (this.archive.Callback.Action != HpiUtil.DEFLATE)
			{
				this.archive.Callback.StartCompression(HpiUtil.INFLATE);
				this.archive.Callback.SetNumFiles(1);
				this.archive.Callback.CompressionProgress(this.Name);
			}
			
			// PrepareDecom writes into decomfile, so the caller's stream is installed here and
			// replaced by a new MemoryStream once reading ends.
			decomfile = instream;
			
			this.archive.file.Seek(datapointer, 0);
			
			switch (flag)
			{
				case SubFile.COMPRESSION_NONE:
					byte[] uncompfile = new byte[2048];
					int readsize = 0;
					int pos = datapointer;
					
					while (readsize != datasize)
					{
						// Data is copied in 2048-byte blocks, and pos tracks the absolute offset
						// used by the key. Example: the byte at offset 1000 decodes as 1000 ^ key
						// ^ ~b.
						int cursize = (int)Math.Min(2048,datasize-readsize);
						int size = this.archive.file.Read(uncompfile, 0, cursize);
						if (size <= 0)
							throw new HPIException("Unexpected end of file data");
						if (((HPI1)this.archive).decryptkey != 0)
						{
							for (int i=0;i<size;i++)
							{
								uncompfile[i] = (byte)(pos ^ ((HPI1)archive).decryptkey ^ ~uncompfile[i]);
								pos++;
							}
						}

						decomfile.Write(uncompfile, 0, size);
						readsize += size;
					}

					break;
				case SubFile.COMPRESSION_LZ77:
				case SubFile.COMPRESSION_ZLIB:
					PrepareDecom(true);
					break;

				default:
					throw new HPIException("Unknown compression flag");
			}

			decomfile = new MemoryStream();

			if (this.archive.Callback.Action != HpiUtil.DEFLATE)
				this.archive.Callback.EndCompression();
		}

		private void PrepareDecom(bool doinflate)
		{
			int offset, numchunks, totalbytesread;

			// numchunks rounds up: 65536 bytes give 1 chunk and 65537 give 2. The table of 4-byte
			// sizes sits at datapointer and is XOR-decoded by absolute position as well.
			numchunks = (int) (datasize / 65536);
			if (datasize > numchunks * 65536) numchunks++;

			// read the chunk sizes
			chunksizes = new int[numchunks]; 

			for(int i=0; i<numchunks; i++)
			{
				byte[] chunksize = new byte[4];
				this.archive.file.Read(chunksize, 0, 4);

				if (((HPI1)archive).decryptkey != 0)
				{
					for (int x=0;x<4;x++)
					{
						offset = datapointer + x + (i*4);
						chunksize[x] = (byte)(offset ^ ((HPI1)archive).decryptkey ^ ~chunksize[x]);
					}
				}
				chunksizes[i] = BitConverter.ToInt32(chunksize, 0);
				// Every chunk must hold at least the 19-byte header and cannot be larger than the
				// archive.
				if (chunksizes[i] < 19 || chunksizes[i] > this.archive.file.Length)
					throw new HPIException("Invalid Chunk");
			}

			// Absolute position of the first chunk, just after the table. It advances byte by byte
			// to drive the chunk decoding.
			totalbytesread = datapointer + (4 * numchunks);

			// With doinflate false, only the table is read, which is what ReadRawData needs.
			if (doinflate)
			{
				for (int chunk=0; chunk < numchunks; chunk++) 
				{
					if (chunksizes[chunk] > archive.file.Length - archive.file.Position)
						throw new HPIException("Invalid Chunk");
					byte[] compressed = new byte[chunksizes[chunk]];
					archive.file.Read(compressed, 0, chunksizes[chunk]);


					if (((HPI1)archive).decryptkey != 0)
					{
						for (int i=0; i < chunksizes[chunk]; i++)
						{
							compressed[i] = (byte)(totalbytesread ^ ((HPI1)archive).decryptkey ^ ~compressed[i]);
							totalbytesread ++;
						}
					}

					// are we compressed - check magic number
					if (compressed[0] != 'S' || compressed[1] != 'Q' || compressed[2] != 'S' || compressed[3] != 'H')
						throw new HPIException("Invalid Chunk");
					
					// get compression method, header encoding, chunk size & validate format
					int compression_method = compressed[5];
					int header_encoding = compressed[6];
			
					// The compressed payload size must fit in the bytes that follow the 19-byte
					// header.
					int chunk_size = BitConverter.ToInt32(compressed, 7);
					if (chunk_size < 0 || chunk_size > compressed.Length - 19)
						throw new HPIException("Invalid Chunk");
					int chunkchecksum = BitConverter.ToInt32(compressed, 15);
					
					// validate checksum in chunk header
					int computedchunksum = 0;
					
					// The checksum is summed over the stored bytes before each one is decoded as
					// (b - i) ^ i, where i counts from the payload start. This reverses the
					// encoding in WriteFileData.
					for(int i=19; i < 19+chunk_size; i++)
					{
						// checksum chunk
						computedchunksum += compressed[i];
						
						// xor with rolling index ?
						if (header_encoding != 0)
						{
							int temp = i-19;
							compressed[i] = (byte)((compressed[i] - temp) ^ temp);
						}
					}
					
					if (chunkchecksum != computedchunksum)
					{
						throw new HPIException("Corrupt data chunk");
					}
					
					// The decompressor is chosen by the chunk's own method byte, not by the file's
					// flag.
					switch (compression_method)
					{
						case SubFile.COMPRESSION_LZ77:
							HPI2.DecompressLZ77(decomfile, compressed, 19);
							break;
						case SubFile.COMPRESSION_ZLIB:
							HPI2.DecompressZLIB(decomfile, compressed, 19, compressed.Length-19);
							break;
						default:
							throw new HPIException("Unknown compression scheme");
					}
				} // all chunks complete
			} // decompress done
		}

		/// <summary>
		/// Returns the table and chunks exactly as stored: the total is the sum of the chunk sizes
		/// plus 4 per chunk. Example: chunks of 1000 and 500 give 1508 bytes. The total is checked
		/// against the remaining file length before allocation.
		/// </summary>
		public byte[] ReadRawData()
		{
			archive.file.Seek(datapointer, 0);
			if (chunksizes == null)
			{
				PrepareDecom(false);
			}
			int totalsize = 0;

			// velocity ! we don't need to decompress! read the entire file verbatim
			for (int i = 0; i < chunksizes.Length; i++)
			{
				if ((long)totalsize + chunksizes[i] + 4 > archive.file.Length - datapointer)
					throw new HPIException("Invalid Chunk");
				totalsize = totalsize + chunksizes[i] + 4;
			}
			byte[] result = new byte[totalsize];
			archive.file.Seek(datapointer, 0);
			archive.file.Read(result, 0, totalsize);
			return result;
		}
	}
}
