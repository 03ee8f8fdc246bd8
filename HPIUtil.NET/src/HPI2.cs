/*
 * Reads and writes version 2 HAPI archives. Reading parses the 32-byte header and decompresses the
 * name and directory blocks. HPI2_Dir then walks the directory block recursively and builds
 * HPI2_File objects, which keep their payload offsets and unpack their data only when asked, from
 * the shared stream in ExecReadData. Writing runs the other way: ExecWriteFile skips the header,
 * WriteDir and WriteFile append each file's SQSH chunk while building the name and directory
 * blocks in memory, those blocks are appended as chunks, and the header is filled in last once
 * their positions and sizes are known. Every chunk is produced by EncodeAndWriteBlock and checked
 * and unpacked by the same SQSH rules when read back.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace HPIUtil.NET
{

    /// <summary>
    /// This Class represents an HPIUtil v2 archive.
    /// </summary>
    internal class HPI2 : Archive
    {
        // names and directories
        public byte[] nameblock; // contains filenames
        /// <summary>
        /// Decompressed directory entries, read by absolute byte offset into this array: offset 0
        /// holds the root's name offset and offsets 4 to 19 hold its subdirectory and file table
        /// fields, and every name offset stored here points into nameblock.
        /// </summary>
        public byte[] dirblock; // contains directory structure

        /// <summary>
        /// Native compressor used only when compression_method is COMPRESSION_ZLIB_NATIVE; it is
        /// given pinned input and output buffers with their sizes, and a negative return is treated
        /// as failure.
        /// </summary>
        [DllImport("SpeedLib.dll")]
        private static extern int zlib_compress(IntPtr data, IntPtr out_data, int insize, int outsize);

        /// <summary>
        /// Opening constructor called after HpiUtil.Open has checked the signature and version;
        /// every position it uses is sought absolutely, so the stream's current position does not
        /// matter.
        /// </summary>
        internal HPI2(Stream file, IHpiUtilCallback callback) : base(file, callback)
        {
            // mark this as an HPIUtil v2 Archive
            filetype = HpiUtil.HPI_TAK;

            // read the content archive's header
            file.Seek(8, SeekOrigin.Begin);
            // Header fields from offset 8: directory block start and size, name block start and
            // size, then the two ints the writer fills with 0x20 and 0; only the first four are
            // used here.
            byte[] header = new byte[24];
            file.Read(header, 0, 24);
            int dir_block_start = BitConverter.ToInt32(header, 0x00);
            int dir_block_size = BitConverter.ToInt32(header, 0x04);
            int name_block_start = BitConverter.ToInt32(header, 0x08);
            int name_block_size = BitConverter.ToInt32(header, 0x0c);
            // Bounds are tested as start > Length - size rather than start + size > Length so a
            // large size cannot overflow; with a 1000-byte file and a 200-byte block the start
            // must lie in 0..800.
            if (dir_block_start < 0 || dir_block_size < 0 || dir_block_start > file.Length - dir_block_size
                || name_block_start < 0 || name_block_size < 0 || name_block_start > file.Length - name_block_size)
            {
                throw new HPIException("Invalid archive header");
            }
            
            // read the name block
            file.Seek(name_block_start, SeekOrigin.Begin);
            nameblock = new byte[name_block_size];
            file.Read(nameblock, 0, name_block_size);
            // The raw bytes are replaced by the unpacked block; a block without the SQSH signature
            // is kept as stored.
            nameblock = DecompressHeaderBlock(nameblock);
            
            // read the directory block
            file.Seek(dir_block_start, SeekOrigin.Begin);
            dirblock = new byte[dir_block_size];
            file.Read(dirblock, 0, dir_block_size);
            dirblock = DecompressHeaderBlock(dirblock);
            
            // read the root dirs name and offset
            int name_offset = BitConverter.ToInt32(dirblock, 0);
            if (name_offset < 0 || name_offset > nameblock.Length)
            {
                throw new HPIException("Invalid archive header");
            }
            // Scans for the zero terminator, leaving i one past it, so length counts the
            // terminator and length - 1 is the name alone: "abc\0" at offset 0 gives i = 4 and the
            // name "abc".
            byte b = 1;
            int i = name_offset;
            while (b != 0 && i < nameblock.Length)
            {
                b = nameblock[i];
                i++;
            }
            int length = i - name_offset;
            // The root entry occupies directory offsets 0 to 19: its name offset, then the four
            // ints HPI2_Dir reads starting at offset 4, and that constructor recurses through the
            // whole tree.
            string rootname = System.Text.Encoding.ASCII.GetString(nameblock, name_offset, length - 1);

            // create the root dir object and thus make the tree
            root = new HPI2_Dir(4, rootname, null, this, file);
        }

        /// <summary>
        /// Create a new HPIUtil v2 archive
        /// </summary>
        /// <param name="callback">Callback receiving progress information</param>
        internal HPI2(IHpiUtilCallback callback) : base(callback)
        {
            // mark this as an HPIUtil v2 archive
            filetype = HpiUtil.HPI_TAK;

            // create the root dir
            root = new HPI2_Dir("root", null, this);
        }

        /// <summary>
        /// Helper function to decompress a header block, given by _block_
        /// </summary>
        /// <param name="block">Header data to decompress</param>
        /// <returns>Uncompressed Header Block</returns>
        protected static byte[] DecompressHeaderBlock(byte[] block)
        {
            // An SQSH chunk has a 19-byte header (signature at 0 to 3, method byte at 5,
            // encryption flag at 6, compressed length at 7, uncompressed length at 11, checksum at
            // 15) followed by the compressed bytes; shorter blocks or other signatures count as
            // stored.
            if (block.Length >= 19 && block[0] == (byte)'S' && block[1] == (byte)'Q' && block[2] == (byte)'S' && block[3] == (byte)'H')
            {
                int method = block[5];
                bool encrypted = (block[6] == 1);
                int c_length = BitConverter.ToInt32(block, 7);
                // Rejects a compressed length that would run past the end of the block.
                if (c_length < 0 || c_length > block.Length - 19)
                {
                    throw new HPIException("Invalid Chunk Header");
                }
                int u_length = BitConverter.ToInt32(block, 11);
                int cs1 = BitConverter.ToInt32(block, 15);
                int cs2 = 0;
                // The checksum is the int sum of the bytes as stored, so each byte is added before
                // it is decrypted in place. Decryption subtracts the byte's index and XORs with
                // it, both taken modulo 256: index 3 holding 0x10 gives (0x10 - 3) ^ 3 = 0x0E.
                for (int i = 0; i < c_length; i++)
                {
                    cs2 += block[19 + i];
                    if (encrypted)
                    {
                        block[19 + i] = (byte)((block[19 + i] - i) ^ i);
                    }
                }
                if (cs1 != cs2)
                {
                    throw new HPIException("Checksum failed");
                }
                // Any method other than LZ77 or ZLIB leaves this stream empty, so the block comes
                // back as an empty array.
                MemoryStream memstream = new MemoryStream();
                if (method == SubFile.COMPRESSION_LZ77)
                {
                    DecompressLZ77(memstream, block, 19);
                }
                else if (method == SubFile.COMPRESSION_ZLIB)
                {
                    DecompressZLIB(memstream, block, 19, c_length);
                }

                block = memstream.ToArray();
                return block;
            }
            else
            {
                // The block is not compressed and is returned as it is
                return block;
            }
        }

        /// <summary>
        /// Decompresses a ZLib block given as _data_ starting at offset _start_offset_.
        /// Also requires the compressed size in _c_length_.
        /// The decompression takes place in the _stream_ provided
        /// </summary>
        public static void DecompressZLIB(Stream s, byte[] data, int start_offset, int c_length)
        {
            // The compressed bytes get their own stream so the inflater reads exactly c_length
            // bytes; InflaterInputStream created without options expects the zlib header and
            // trailer that the Deflater in CompressZLIB writes.
            MemoryStream instream = new MemoryStream();
            instream.Write(data, start_offset, c_length);
            instream.Flush();
            instream.Seek(0, SeekOrigin.Begin);
            ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream inflater = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream(instream);
            byte[] buffer = new byte[2048];
            // count starts at 1 only to enter the loop; Read returns 0 once the inflater is
            // exhausted, and that final zero-length write adds nothing.
            int count = 1;
            while (count != 0)
            {
                count = inflater.Read(buffer, 0, 2048);
                s.Write(buffer, 0, count);
            }
            s.Flush();
            inflater.Close();
            instream.Close();
        }

        /// <summary>
        /// Decompresses an LZ77-"compressed" block given as _data_ starting at offset _start_offset_.
        /// Decompression starts with a bit pattern and then alternates between raw data and patterns.
        /// The decompression takes place in the _stream_ provided
        /// </summary>
        public static void DecompressLZ77(Stream s, byte[] data, int start_offset)
        {
            // The first byte is a flag byte whose bits, lowest first, mark each following token as
            // a literal (0) or a back-reference (1); after eight tokens the next data byte becomes
            // the new flag byte.
            int next_byte = start_offset;
            int algorithm_pattern = data[next_byte];
            next_byte++;
            // The 4096-byte window starts filling at position 1 and wraps with & 0xfff;
            // back-references name absolute window positions, not distances back from
            // dict_pointer.
            int dict_pointer = 1;
            byte[] window = new byte[4096];
            for (int bitmask = 1; true; )
            {
                if ((bitmask & algorithm_pattern) == 0)
                {
                    s.Write(new byte[] { data[next_byte] }, 0, 1);
                    window[dict_pointer] = data[next_byte];
                    dict_pointer = (dict_pointer + 1) & 0xfff;
                    next_byte++;
                }
                else
                {
                    // A back-reference is a little-endian 16-bit value: the upper 12 bits are the
                    // window position and the lower 4 bits the length minus 2, so 0x0053 copies 5
                    // bytes from window positions 5 to 9. Position 0 ends the data.
                    ushort distlen = BitConverter.ToUInt16(data, next_byte);
                    next_byte += 2;
                    int dist = distlen >> 4;
                    if (dist == 0)
                    {
                        // end of the compressed data
                        break;
                    }
                    distlen = (ushort)((distlen & 0xf) + 2);
                    if (distlen >= 0)
                    {
                        for (int i = 0; i < distlen; i++)
                        {
                            // Each copied byte is written back into the window at once, so a
                            // reference may overlap the bytes it is producing.
                            s.Write(new byte[] { window[dist] }, 0, 1);
                            window[dict_pointer] = window[dist];
                            dist = (dist + 1) & 0xfff;
                            dict_pointer = (dict_pointer + 1) & 0xfff;
                        }
                    }
                }
                bitmask *= 2;
                if ((bitmask & 0x100) > 0)
                {
                    bitmask = 1;
                    algorithm_pattern = data[next_byte++];
                }
            }
            s.Flush();
        }

        /// <summary>
        /// Writes a complete archive of archive.Root at the stream's current position: file chunks
        /// first, then the name block, the directory block, a trailing text, and finally the
        /// 32-byte header at the start. Data offsets in directory entries are relative to that
        /// start, while the header's block positions are absolute stream positions.
        /// </summary>
        public static void ExecWriteFile(Stream instream, short compression_method, Archive archive)
        {
            MemoryStream names_buffer = new MemoryStream();
            MemoryStream dirs_buffer = new MemoryStream();
            StreamWriter names = new StreamWriter(names_buffer, System.Text.Encoding.ASCII);
            BinaryWriter dirs = new BinaryWriter(dirs_buffer);
            long offset = instream.Position;
            byte[] block;

            // Seek to the beginning of the data block and write the directory
            // structure in memory
            instream.Seek(32, SeekOrigin.Current); // dirblock will be compressed and The length of the dirblock will only be known after we wrote it

            // Write the dir structure. free_pos starts pointing behind the root directory entry
            int free_pos = 0x14; // remember to mind the header length in free_pos
            // WriteDir recurses depth-first, writing each file's chunk to instream while filling
            // names and dirs, so the two metadata blocks can only be encoded after it returns.
            WriteDir(names, dirs, instream, archive.Root, 0, ref free_pos, offset, compression_method);

            // Write nameblock header and body to disk;
            int name_start = (int)instream.Position;
            // Flushing the StreamWriter pushes any buffered name characters into names_buffer
            // before its bytes are taken.
            names.Flush();
            block = names_buffer.ToArray();
            names_buffer.Close();

            EncodeAndWriteBlock(new BinaryWriter(instream), block, compression_method);
            // Block sizes are measured from stream positions, so they include the 19-byte SQSH
            // chunk header.
            int name_size = (int)instream.Position - name_start;

            // Write dirblock header and body to disk;
            int dir_start = (int)instream.Position;
            dirs.Flush();
            block = dirs_buffer.ToArray();
            dirs_buffer.Close();
            EncodeAndWriteBlock(new BinaryWriter(instream), block, compression_method);
            int dir_size = (int)instream.Position - dir_start;

            // write trailing comment
            byte[] comment = System.Text.Encoding.ASCII.GetBytes("Created with HPIUtil.NET by Jan Example (author@mail.example) - Total Annihilation: Kingdoms Copyright 1999 Cavedog Entertainment");
            // The trailing text follows the directory block and is not referenced by any header
            // field.
            instream.Write(comment, 0, comment.Length);

            // Write archive header after everything has been successfully
            // written. Also put the correct values into the now available
            // header fields
            long old_pos = instream.Position;
            // Header layout read back by the opener: signature, four bytes whose third is the
            // version 2 that HpiUtil.Open checks at index 6, the directory and name block
            // positions and sizes, then two fixed ints.
            instream.Seek(offset, SeekOrigin.Begin);
            BinaryWriter bwriter = new BinaryWriter(instream, System.Text.Encoding.ASCII);
            bwriter.Write(System.Text.Encoding.ASCII.GetBytes("HAPI"));
            bwriter.Write(new byte[] { 0, 0, 2, 0 });
            bwriter.Write(dir_start);
            bwriter.Write(dir_size);
            bwriter.Write(name_start);
            bwriter.Write(name_size);
            bwriter.Write(0x20); // unknown1
            bwriter.Write(0); // unknown2
            bwriter.Flush();
            // Returns to the end of the written data so the caller sees the stream positioned
            // after the archive.
            instream.Seek(old_pos, SeekOrigin.Begin);
        }

        /// <summary>
        /// Writes the 20-byte entry for subdir at position in the directory buffer and reserves its
        /// child tables at free_position, 20 bytes per subdirectory and 24 per file. With 2
        /// subdirectories, 3 files and free_position 20, subdirectories go at 20 and 40, files at
        /// 60, 84 and 108, and free_position becomes 132, where the first subdirectory's own
        /// children are placed.
        /// </summary>
        private static void WriteDir(StreamWriter names, BinaryWriter dirs, Stream filestream, SubDir subdir, int position, ref int free_position, long offset, short compression_method)
        {
            // The seek is needed because recursive calls leave the writer elsewhere; a memory
            // stream allows seeking past its end, and the bytes skipped over are zero-filled.
            dirs.Seek(position, SeekOrigin.Begin);
            int subdirs_offset = free_position;
            int files_offset = free_position + 20 * subdir.subdirs.Count;
            free_position += 20 * subdir.subdirs.Count + 24 * subdir.files.Count;

            // write directory meta data
            dirs.Write((int)names.BaseStream.Position);
            // The name offset is taken from the base stream before writing, which is exact only
            // because each name is flushed straight after it is written; the terminator goes to
            // the base stream after the flush so it lands behind the name.
            names.Write(subdir.Name);
            names.Flush();
            names.BaseStream.WriteByte((byte)0);
            dirs.Write(subdirs_offset);
            dirs.Write(subdir.subdirs.Count);
            dirs.Write(files_offset);
            dirs.Write(subdir.files.Count);

            // write subdirectories
            for (int i = 0; i < subdir.subdirs.Count; i++)
            {
                // Children are written in list order so each lands in the slot reserved for it
                // above, and each call allocates its own tables from the shared free_position.
                WriteDir(names, dirs, filestream, (SubDir)subdir.subdirs[i], subdirs_offset + 20 * i, ref free_position, offset, compression_method);
            }
            for (int i = 0; i < subdir.files.Count; i++)
            {
                WriteFile(names, dirs, filestream, (SubFile)subdir.files[i], files_offset + 24 * i, offset, compression_method);
            }
        }

        /// <summary>
        /// Writes a file's 24-byte entry (name offset, data offset relative to the archive start,
        /// uncompressed size, chunk size including its header, a time stamp, four checksum bytes)
        /// and appends the file's chunk to filestream at its current position.
        /// </summary>
        private static void WriteFile(StreamWriter names, BinaryWriter dirs, Stream filestream, SubFile file, int position, long offset, short compression_method)
        {
            dirs.Seek(position, SeekOrigin.Begin);

            // write file meta data in the directory block
            dirs.Write((Int32)names.BaseStream.Position);
            names.Write(file.Name);
            names.Flush();
            names.BaseStream.WriteByte(0);
            dirs.Write((Int32)(filestream.Position - offset));
            dirs.Write((Int32)file.Size);

            MemoryStream memstream = new MemoryStream();
            // The whole file is read into memory so it can be compressed as one chunk.
            file.ReadData(memstream);
            memstream.Seek(0, SeekOrigin.Begin);

            // write file payload

            // Compress the file in memstream and copy it to filestream ar the
            // current filestream position
            long block_start_pos = filestream.Position;
            byte[] block = memstream.ToArray();
            EncodeAndWriteBlock(new BinaryWriter(filestream), block, compression_method);

            // Switch back to the directory block and write size and date
            int compressed_size = (int)(filestream.Position - block_start_pos);
            // dirs and filestream are separate streams, so the directory writer still sits right
            // after the size field when the chunk size is written.
            dirs.Write(compressed_size);
            dirs.Write((Int32)DateTime.Now.ToFileTimeUtc());
            // calculate and write crypt data
            byte[] crcsum = new byte[4];
            // The four checksum bytes are accumulated over the uncompressed data, each wrapping at
            // 256: a byte sum, a XOR, a sum of each byte XORed with its index, and a XOR of each
            // byte plus its index.
            for (int i = 0; i < file.Size; i++)
            {
                crcsum[0] += block[i];
                crcsum[1] ^= block[i];
                crcsum[2] += (byte)(block[i] ^ (i & 0xff));
                crcsum[3] ^= (byte)(block[i] + (i & 0xff));
            }
            dirs.Write(crcsum);
        }

        /// <summary>
        /// Compresses the chunk given in data using zlib. The chunk is compressed with the same parameters
        /// as used by the orginal CaveDog utilities. The header contains the compression method used to 
        /// make future format upgrades easier.
        /// </summary>
        /// <param name="stream">Writer receiving the block</param>
        /// <param name="data">Uncompressed data</param>
        /// <param name="compression_method">Compression method of the archive</param>
        private static void EncodeAndWriteBlock(BinaryWriter stream, byte[] data, short compression_method)
        {
            // Always writes one zlib SQSH chunk; compression_method only chooses the native or the
            // managed compressor. The bytes {2, 2, 0} fill offset 4, the method byte at 5 and a
            // zero encryption flag at 6, so readers skip decryption.
            int complen = 0;
            byte[] compressed = CompressZLIB(data.Length, data, (compression_method == SubFile.COMPRESSION_ZLIB_NATIVE), ref complen);
            stream.Write(System.Text.Encoding.ASCII.GetBytes("SQSH"));
            stream.Write(new byte[] { 2, 2, 0 });
            stream.Write(complen);
            stream.Write(data.Length);
            // The int sum of the compressed bytes, matching what readers recompute; only complen
            // bytes count because the native output array is larger than its data.
            int checksum = 0;
            for (int i = 0; i < complen; i++)
            {
                checksum += compressed[i];
            }
            stream.Write(checksum);
            stream.Write(compressed, 0, complen);
        }

        /// <summary>
        /// Compresses _insize_ bytes from _data_. the compressed size is returned in _compressed_size_
        /// </summary>
        public static byte[] CompressZLIB(int insize, byte[] data, bool native, ref int compressed_size)
        {
            if (native)
            {
                // Sizing the buffer at insize + 1024 leaves room for data that does not shrink;
                // the returned array keeps that full size, so callers must use compressed_size,
                // not Length.
                int outsize = insize + 1024;
                byte[] outdata = new byte[outsize];
                // Both arrays are pinned so the garbage collector cannot move them while native
                // code holds their addresses; the finally block frees the handles even if the call
                // throws.
                GCHandle inpin = GCHandle.Alloc(data, GCHandleType.Pinned);
                GCHandle outpin = GCHandle.Alloc(outdata, GCHandleType.Pinned);
                int clength;
                try
                {
                    clength = zlib_compress(inpin.AddrOfPinnedObject(), outpin.AddrOfPinnedObject(), insize, outsize);
                }
                finally
                {
                    inpin.Free();
                    outpin.Free();
                }
                if (clength < 0)
                {
                    throw new HPIException("An error occurred in Native-Code ZLIB compression");
                }
                compressed_size = clength;
                return outdata;
            }
            // The managed path uses a Deflater set to level 9 (SetLevel overrides the default
            // given to the constructor) with a zlib header; Finish writes the remaining data and
            // trailer so memstream holds the complete result.
            MemoryStream memstream = new MemoryStream();
            ICSharpCode.SharpZipLib.Zip.Compression.Deflater deflate = new ICSharpCode.SharpZipLib.Zip.Compression.Deflater(ICSharpCode.SharpZipLib.Zip.Compression.Deflater.DEFAULT_COMPRESSION);
            deflate.SetLevel(9);
            ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream s = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream(memstream, deflate, 128 * 1024);
            s.Write(data, 0, insize);
            s.Finish();
            byte[] rdata = memstream.ToArray();
            compressed_size = (int)memstream.Length;
            memstream.Close();
            return rdata;
        }
    }

    /// <summary>
    /// Represents a subdirectory in a HPI2 archive
    /// </summary>
    internal class HPI2_Dir : SubDir
    {
        /// <summary>
        /// offset points just past an entry's name offset, where the subdirectory table offset,
        /// count, file table offset and count follow. Each child's name comes from nameblock, and
        /// the child is built from its entry + 4, so this constructor creates the whole subtree
        /// recursively.
        /// </summary>
        public HPI2_Dir(int offset, string name, SubDir parent, Archive archive, Stream fstream) : base(name, parent, archive)
        {
            // read meta data
            int subdirs_offset = System.BitConverter.ToInt32(((HPI2)archive).dirblock, offset);
            int num_dirs = System.BitConverter.ToInt32(((HPI2)archive).dirblock, offset + 4);

            for (int i = 0; i < num_dirs; i++)
            {
                // get the dirname
                int name_offset = System.BitConverter.ToInt32(((HPI2)archive).dirblock, subdirs_offset + i * 20);
                // The same zero-terminated scan as for the root name; length - 1 drops the
                // terminator.
                byte b = 1;
                int j = name_offset;
                while (b != 0 && j < ((HPI2)archive).nameblock.Length)
                {
                    b = ((HPI2)archive).nameblock[j];
                    j++;
                }
                int length = j - name_offset;

                // create the subdir object and add it to the tree
                string dname = System.Text.Encoding.ASCII.GetString(((HPI2)archive).nameblock, name_offset, length - 1);
                subdirs.Add(new HPI2_Dir(subdirs_offset + i * 20 + 4, dname, this, archive, fstream));
            }
            int file_offset = BitConverter.ToInt32(((HPI2)archive).dirblock, offset + 8);
            int num_files = BitConverter.ToInt32(((HPI2)archive).dirblock, offset + 12);
            for (int i = 0; i < num_files; i++)
            {
                // get the filename
                int name_offset = BitConverter.ToInt32(((HPI2)archive).dirblock, file_offset + i * 24);
                byte b = 1;
                int j = name_offset;
                while (b != 0 && j < ((HPI2)archive).nameblock.Length)
                {
                    b = ((HPI2)archive).nameblock[j];
                    j++;
                }
                int length = j - name_offset;

                // create the file object and add it to the tree
                string fname = System.Text.Encoding.ASCII.GetString(((HPI2)archive).nameblock, name_offset, length - 1);
                // File entries are 24 bytes; passing entry + 4 lets HPI2_File read its fields
                // relative to the slot after the name offset.
                files.Add(new HPI2_File(file_offset + i * 24 + 4, fname, this, archive, fstream));
            }
        }

        /// <summary>
        /// Creates a new subdir object, just for writing simplicity.
        /// </summary>
        /// <param name="name">Directory name</param>
        /// <param name="parent">Parent directory</param>
        /// <param name="archive">HPI archive</param>
        public HPI2_Dir(string name, SubDir parent, Archive archive) : base(name, parent, archive)
        {
            // nothing to do here...
        }

        /// <summary>
        /// num_entries is kept in step with the subdirs and files lists.
        /// </summary>
        public override SubDir AddSubDir(string name)
        {
            SubDir dir = new HPI2_Dir(name, this, archive);
            subdirs.Add(dir);
            num_entries++;
            return dir;
        }

        /// <summary>
        /// Mirrors AddSubDir: the new file is appended to files and counted in num_entries.
        /// </summary>
        public override SubFile AddFile(string name, Stream filestream)
        {
            SubFile file = new HPI2_File(name, this, filestream, archive);
            files.Add(file);
            num_entries++;
            return file;
        }
    }

    /// <summary>
    /// Represents a file within a HPI2 archive
    /// </summary>
    internal class HPI2_File : SubFile
    {
        // datasize is in SubFile
        protected int startptr;
        /// <summary>
        /// Size of the whole stored chunk including its 19-byte SQSH header; 0 means the data is
        /// stored raw, datasize bytes at startptr.
        /// </summary>
        protected int compressed_size;
        /// <summary>
        /// The entry's last int, holding the four checksum bytes WriteFile computes over the
        /// uncompressed data.
        /// </summary>
        protected int checksum;
        /// <summary>
        /// Shared archive stream; every read seeks to startptr first, so reads do not depend on its
        /// current position.
        /// </summary>
        protected Stream filestream;

        /// <summary>
        /// Creates a HPI2_File instance from a HPI2 archive
        /// </summary>
        /// <param name="offset">Metadata offset</param>
        /// <param name="name">Filename</param>
        /// <param name="parent">Parent directory</param>
        /// <param name="archive">HPI archive</param>
        /// <param name="fstream">Outer FileStream</param>
        public HPI2_File(int offset, string name, SubDir parent, Archive archive, Stream fstream) : base(parent, archive)
        {
            this.filename = name;
            // offset is entry start + 4, so these are the data offset, size and chunk size, then,
            // skipping the time stamp at offset + 12, the checksum.
            startptr = BitConverter.ToInt32(((HPI2)archive).dirblock, offset);
            datasize = BitConverter.ToInt32(((HPI2)archive).dirblock, offset + 4);
            compressed_size = BitConverter.ToInt32(((HPI2)archive).dirblock, offset + 8);
            checksum = BitConverter.ToInt32(((HPI2)archive).dirblock, offset + 16);
            this.filestream = fstream;
        }

        /// <summary>
        /// Creates a new HPI2_File object
        /// </summary>
        /// <param name="name">Filename</param>
        /// <param name="filestream">Where to write the file data into</param>
        public HPI2_File(string name, SubDir parent, Stream filestream, Archive archive) : base(name, parent, filestream, archive)
        {
            // nothing to do here...
        }

        /// <summary>
        /// Writes this file's uncompressed data into instream: stored data is copied directly,
        /// otherwise the chunk at startptr is validated, decrypted if flagged and unpacked by the
        /// same rules as HPI2.DecompressHeaderBlock.
        /// </summary>
        public void ExecReadData(Stream instream)
        {
            if (startptr < 0 || startptr > filestream.Length)
            {
                throw new HPIException("Invalid file offset");
            }
            filestream.Seek(startptr, SeekOrigin.Begin);
            if (compressed_size == 0)
            {
                if (datasize < 0 || datasize > filestream.Length - startptr)
                {
                    throw new HPIException("Invalid file size");
                }
                byte[] data = new byte[datasize];
                filestream.Read(data, 0, (int)datasize);
                instream.Write(data, 0, (int)datasize);
                instream.Flush();
            }
            else
            {
                // While a whole archive is being packed the callback already reports DEFLATE
                // progress, so a one-file INFLATE run is reported only for stand-alone reads.
                if (archive.Callback.Action != HpiUtil.DEFLATE)
                { // not compression
                    archive.Callback.StartCompression(HpiUtil.INFLATE);
                    archive.Callback.SetNumFiles(1);
                    archive.Callback.CompressionProgress(Name);
                }
                // The chunk must hold at least its 19-byte header and lie within the stream.
                if (compressed_size < 19 || compressed_size > filestream.Length - startptr)
                {
                    throw new HPIException("Invalid Chunk Header");
                }
                byte[] compressed = new byte[compressed_size];
                filestream.Read(compressed, 0, compressed_size);
                if (compressed[0] != (byte)'S' || compressed[1] != (byte)'Q' || compressed[2] != (byte)'S' || compressed[3] != (byte)'H')
                {
                    throw new HPIException("Invalid Chunk Header");
                }

                int algorithm = compressed[5];
                bool encrypted = (compressed[6] == 1);
                int c_length = System.BitConverter.ToInt32(compressed, 7);
                if (c_length < 0 || c_length > compressed.Length - 19)
                {
                    throw new HPIException("Invalid Chunk Header");
                }
                int cs1 = BitConverter.ToInt32(compressed, 15);

                // The sum is taken over the stored bytes before decryption, matching the checksum
                // EncodeAndWriteBlock writes.
                int cs2 = 0;
                for (int i = 0; i < c_length; i++)
                {
                    cs2 += compressed[19 + i];
                    if (encrypted)
                    {
                        compressed[19 + i] = (byte)((compressed[19 + i] - i) ^ i);
                    }
                }
                if (cs1 != cs2)
                {
                    throw new HPIException("Checksum failed");
                }
                // Any other method value writes nothing to instream.
                if (algorithm == SubFile.COMPRESSION_LZ77)
                {
                    HPI2.DecompressLZ77(instream, compressed, 19);
                }
                else if (algorithm == SubFile.COMPRESSION_ZLIB)
                {
                    HPI2.DecompressZLIB(instream, compressed, 19, c_length);
                }
                if (archive.Callback.Action != HpiUtil.DEFLATE)
                { // not compression
                    archive.Callback.EndCompression();
                }
            }
        }
    }
}
