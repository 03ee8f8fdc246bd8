/*
 * Reads and writes 7z archives for the Archive framework. Opening parses the 32-byte start header
 * and then the main header, decoding that header first when it is stored LZMA-packed or copied. It
 * builds lookup tables that tie each entry to the folder of packed data that holds it, and creates
 * a Zip7_Dir tree of Zip7_File entries. ReadFile later decodes a whole folder into memory on
 * demand, cuts one entry out of it and checks its CRC. Writing goes the other way: ExecWriteFile
 * has CompressFiles pack every entry as its own LZMA folder, the Create methods emit a header
 * describing one coder and one stream per folder, and the start header is patched in at the front
 * last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SevenZip;
using System.Runtime.InteropServices;

namespace HPIUtil.NET
{
    /// <summary>
    /// Implements ICodeProgress so the instance can be passed to the LZMA decoder's Code call as
    /// its progress sink. The reading constructor fills the parsed header and lookup tables once
    /// and later code only reads them, except the folders cache, which ReadFile fills and empties.
    /// </summary>
    class Zip7 : Archive, ICodeProgress
    {
        /// <summary>
        /// Native LZMA compressor used by CompressFiles when COMPRESSION_LZMA_NATIVE is asked for.
        /// CompressFiles treats a return of 0 as failure; otherwise it takes the result as the
        /// packed length that follows five property bytes in out_data.
        /// </summary>
        [DllImport("SpeedLib.dll", EntryPoint = "lzma_compress")]
        private static extern System.UInt64 lzma_compress(IntPtr data, IntPtr out_data, System.UInt64 insize, System.UInt64 outsize);

        /// <summary>
        /// Property ids of the header. No values are given, so each takes its declaration position:
        /// End is 0, Header 1, MainStreamsInfo 4, PackInfo 6, Size 9, CRC 10, EmptyStream 14, Name
        /// 17, EncodedHeader 23 and Dummy 25. The reader compares raw header bytes against these
        /// values.
        /// </summary>
        public enum k7zID
        {
            End,

            Header,
            ArchiveProperties,

            AdditionalStreamsInfo,
            MainStreamsInfo,
            FilesInfo,
            PackInfo,
            UnPackInfo,
            SubStreamsInfo,

            Size,
            CRC,

            Folder,

            CodersUnPackSize,
            NumUnPackStream,

            EmptyStream,
            EmptyFile,
            Anti,
            Name,
            CreationTime,
            LastAccessTime,
            LastWriteTime,
            WinAttributes,
            Comment,

            EncodedHeader,

            StartPos,
            Dummy
        };
        /// <summary>
        /// Result of GetDecodedUInt64: the number, and how many header bytes it took, so callers
        /// can advance pos by nr_of_bytes.
        /// </summary>
        public struct DecodedUInt64
        {
            public System.UInt64 value;
            public System.Int16 nr_of_bytes;
        };
        /// <summary>
        /// One coder of a folder as ReadFolder parses it. method holds method_size id bytes, and
        /// the decoding code looks only at method[0] and method[1] to choose between LZMA and a
        /// plain copy.
        /// </summary>
        public struct zCoder
        {
            public System.Int32 method_size;
            public Boolean is_simple;
            public Byte[] method;
            public System.UInt64 numinstreams;
            public System.UInt64 numoutstreams;
            public System.UInt64 propertysize;
            public Byte[] properties;
        };
        /// <summary>
        /// Per-entry flags from the bit vectors of ReadFilesInfo, plus the entry's name.
        /// isemptystream marks an entry with no data in any folder, and the constructor maps such
        /// an entry to UInt64.MaxValue.
        /// </summary>
        public struct zFile
        {
            public Boolean isemptystream;
            public Boolean isemptyfile;
            public Boolean isanti;
            public String name;
        };
        /// <summary>
        /// end_position, here and in the structs below, is the index in the header bytes just past
        /// the parsed section; the caller carries on reading from there.
        /// </summary>
        public struct zFilesInfo
        {
            public System.UInt64 numfiles;
            public zFile[] files;
            public System.UInt64 name_dataindex;
            public int end_position;
        };
        /// <summary>
        /// inindex and outindex hold the bind pairs. ReadFolder does not set
        /// numunpackstreamsinfolder, subsizes or subcrcs; ReadSubStreamsInfo fills them afterwards
        /// through the shared folders array.
        /// </summary>
        public struct zFolder
        {
            public System.UInt64 numcoders;
            public zCoder[] coders;
            public System.UInt64 numbindpairs;
            public System.UInt64[] inindex;
            public System.UInt64[] outindex;
            public System.UInt64 numpackedstreams;
            public System.UInt64 numunpackstreamsinfolder;
            public System.UInt64[] subsizes;
            public UInt32[] subcrcs;
            public int end_position;
        };
        /// <summary>
        /// ad_streamsinfo is parsed when present, but this class makes no further use of it.
        /// </summary>
        public struct zHeader
        {
            public zStreamsInfo ad_streamsinfo;
            public zStreamsInfo main_streamsinfo;
            public zFilesInfo filesinfo;
            public int end_position;
        };
        /// <summary>
        /// position is where packed data begins, counted from the end of the 32-byte start header.
        /// packsizes holds one size per pack stream, in file order.
        /// </summary>
        public struct zPackInfo
        {
            public System.UInt64 position;
            public System.UInt64 numpackstreams;
            public System.UInt64[] packsizes;
            public UInt32[] crcdigests;
            public int end_position;
        };
        public struct zStreamsInfo
        {
            public zPackInfo packinfo;
            public zUnpackInfo unpackinfo;
            public int end_position;
        };
        /// <summary>
        /// unpacksizes holds one size per coder output stream, folder after folder. digests holds
        /// one CRC per folder, with 0 where none was given.
        /// </summary>
        public struct zUnpackInfo
        {
            public System.UInt64 numfolders;
            public zFolder[] folders;
            public System.UInt64 datastreamindex;
            public UInt32[] digests;
            public System.UInt64[] unpacksizes;
            public int end_position;
        };

        /// <summary>
        /// Version bytes 6 and 7 of the start header; only major version 0 is accepted.
        /// </summary>
        Int16 zVersionMaj;
        Int16 zVersionMin;
        /// <summary>
        /// Cache of decoded folders with one slot per folder. A slot is null until ReadFile first
        /// needs that folder, and becomes null again after ReadFile drops it.
        /// </summary>
        System.IO.Stream[] folders;

        /// <summary>
        /// For each entry, the folder that holds its data, or UInt64.MaxValue for an entry that has
        /// no stream.
        /// </summary>
        System.UInt64[] fileindextofolderindexmap;
        /// <summary>
        /// Index of the first entry of each folder; an entry's place inside its folder is its own
        /// index minus this value.
        /// </summary>
        System.UInt64[] folderstartfileindex;
        /// <summary>
        /// Offset of each pack stream from the end of the start header, built as running sums of
        /// the pack sizes; ReadFile adds 32 to get the file position. Example: pack sizes 100, 40
        /// and 60 give offsets 0, 100 and 140.
        /// </summary>
        System.UInt64[] packstreamstartpositions;
        /// <summary>
        /// Index of each folder's first pack stream, built as running sums of numpackedstreams;
        /// folders with one pack stream each give 0, 1, 2 and so on.
        /// </summary>
        System.UInt64[] folderstartpackstreamindex;

        zHeader archiveheader;

        /// <summary>
        /// Empty archive holding only a root folder, used to build a new archive that ExecWriteFile
        /// writes later.
        /// </summary>
        internal Zip7(IHpiUtilCallback callback) : base(callback)
        {
            this.filetype = HpiUtil.SEVENZIP;
            this.root = new Zip7_Dir("", null, this);
        }

        /// <summary>
        /// Parses the archive from file and builds the entry tree. A bad size, a CRC mismatch or an
        /// unknown method throws HPIException, so a constructed instance has its header tables
        /// filled.
        /// </summary>
        internal Zip7(Stream file, IHpiUtilCallback callback) : base(file, callback)
        {
            //no need to call file.Open()
            this.filetype = HpiUtil.SEVENZIP;
            // The start header is 32 bytes: a 6-byte signature, two version bytes, the CRC of the
            // next 20 bytes, then the header offset, header length and header CRC. The signature
            // bytes themselves are not compared here.
            file.Seek(0, SeekOrigin.Begin);
            Byte[] header = new Byte[12];
            file.Read(header, 0, 12);
            zVersionMaj = header[6];
            if (zVersionMaj != 0)
                throw new HPIException("File is using more recent 7z version!");
            zVersionMin = header[7];
            // The CRC in bytes 8 to 11 covers only the following 20 bytes; those bytes are read
            // and checked before any of their values are used.
            uint headercrc = BitConverter.ToUInt32(header, 8);
            header = new Byte[20];
            file.Read(header, 0, 20);
            if (!CRC.VerifyDigest(headercrc, header, 0, 20))
                throw new HPIException("Header CRC does not match! File might be corrupted!");

            UInt64 headerposition = BitConverter.ToUInt64(header, 0);
            UInt64 headerlength = BitConverter.ToUInt64(header, 8);
            UInt32 headercrc2 = BitConverter.ToUInt32(header, 16);

            UInt64 filelength = (UInt64)file.Length;
            // Both values count from the end of the start header, so the header must fit in the
            // file after byte 32. The length is also capped at Int32.MaxValue because it becomes a
            // byte array size. Example: in a 1000-byte file, position 900 with length 80 fails,
            // since 80 > 1000 - 32 - 900 = 68. Comparing by subtraction keeps the sums from
            // overflowing.
            if (filelength < 32 || headerposition > filelength - 32 || headerlength > filelength - 32 - headerposition || headerlength > (UInt64)Int32.MaxValue)
                throw new HPIException("Header position or length out of range! File might be corrupted!");

            //go to start of header
            Int64 newpos = (Int64)headerposition;
            // Header offsets are relative to byte 32, the end of the start header.
            file.Seek(newpos + 32, SeekOrigin.Begin);

            header = new Byte[headerlength];
            file.Read(header, 0, (int)headerlength);
            if (!CRC.VerifyDigest(headercrc2, header, 0, (UInt32)headerlength))
                throw new HPIException("Header2 CRC does not match! File might be corrupted!");
            // The first header byte tells a plain header from an encoded one. An encoded header is
            // a streams description of where the real header is stored packed.
            if (header[0] == (Byte)k7zID.Header)
            {
                //Header; Decompress not needed
                this.archiveheader = ReadHeader(header, 0);
            }
            else if (header[0] == (Byte)k7zID.EncodedHeader)
            {
                //Header compressed; Decompress needed
                zStreamsInfo zsi = ReadStreamsInfo(header, 1);
                // Only the first pack stream, the first unpack size and the first coder of the
                // first folder are used to recover the real header.
                file.Seek((Int64)zsi.packinfo.position + 32, SeekOrigin.Begin);
                Int64 packsize = (Int64)zsi.packinfo.packsizes[0];
                Int64 unpacksize = (Int64)zsi.unpackinfo.unpacksizes[0];
                MemoryStream stream = new MemoryStream();
                // Method bytes 0x03 0x01 select the LZMA decoder, which takes its properties from
                // the coder. A first method byte of 0x00 copies the packed bytes unchanged.
                if (zsi.unpackinfo.folders[0].coders[0].method[0] == 0x03)
                {
                    if (zsi.unpackinfo.folders[0].coders[0].method[1] == 0x01)
                    {
                        SevenZip.Compression.LZMA.Decoder LZMAdecoder = new SevenZip.Compression.LZMA.Decoder();
                        LZMAdecoder.SetDecoderProperties(zsi.unpackinfo.folders[0].coders[0].properties);
                        LZMAdecoder.Code(file, stream, packsize, unpacksize, this);
                    }
                    else
                        throw new HPIException("Unknown 7z compression used for stream");
                }
                else if (zsi.unpackinfo.folders[0].coders[0].method[0] == 0x00)
                {
                    Byte[] buffer = new Byte[4048];
                    Int64 bytes_read_total = 0;
                    while (true)
                    {
                        // Reads at most 4048 bytes at a time. Once packsize bytes are in,
                        // bytes_to_read is 0 and Read returns 0, which ends the loop; the loop
                        // also ends at the end of the file.
                        Int64 bytes_to_read = Math.Min(packsize - bytes_read_total, 4048);
                        int bytes_read = file.Read(buffer, 0, (int)bytes_to_read);
                        if (bytes_read == 0)
                            break;
                        stream.Write(buffer, 0, bytes_read);
                        bytes_read_total += bytes_read;
                    }
                }
                else
                    throw new HPIException("Unknown compression used for stream");
                stream.Seek(0, SeekOrigin.Begin);
                // A digest of 0 is taken to mean that no CRC was given, and the check is skipped.
                if (zsi.unpackinfo.digests[0] != 0 && !CRC.VerifyDigest(zsi.unpackinfo.digests[0], stream.ToArray(), 0, (UInt32)stream.Length))
                    throw new HPIException("CRC Checksum failed, archive might be damaged");
                // The decoded bytes replace the encoded header and are parsed as a plain header,
                // which must itself start with the Header id.
                header = stream.ToArray();
                this.archiveheader = ReadHeader(header, 0);
            }
            else
                throw new HPIException("Wrong Header!");

            // The three tables below turn the folder-oriented header into per-entry lookups, used
            // both to build the tree and by ReadFile.
            folderstartpackstreamindex = new ulong[this.archiveheader.main_streamsinfo.unpackinfo.numfolders];
            UInt64 folderstartpackstreamindex_cur = 0;
            for (ulong i = 0; i < this.archiveheader.main_streamsinfo.unpackinfo.numfolders; i++)
            {
                folderstartpackstreamindex[i] = folderstartpackstreamindex_cur;
                folderstartpackstreamindex_cur += this.archiveheader.main_streamsinfo.unpackinfo.folders[i].numpackedstreams;
            }

            packstreamstartpositions = new ulong[this.archiveheader.main_streamsinfo.packinfo.numpackstreams];
            UInt64 tmppos = 0;
            for (ulong i = 0; i < this.archiveheader.main_streamsinfo.packinfo.numpackstreams; i++)
            {
                packstreamstartpositions[i] = tmppos;
                tmppos += this.archiveheader.main_streamsinfo.packinfo.packsizes[i];
            }

            UInt64 streamindex = 0; UInt64 folderindex = 0;
            this.fileindextofolderindexmap = new ulong[this.archiveheader.filesinfo.numfiles];
            this.folderstartfileindex = new ulong[this.archiveheader.main_streamsinfo.unpackinfo.numfolders];
            // Walks the entries in order and gives each entry that holds data the next unpack
            // stream of the current folder. Example: with folders of 2 and 1 streams and entries
            // A, B and C all holding data, A and B map to folder 0 and C maps to folder 1;
            // folderstartfileindex becomes 0 and 2.
            for (ulong i = 0; i < this.archiveheader.filesinfo.numfiles; i++)
            {
                if (this.archiveheader.filesinfo.files[i].isemptystream)
                {
                    // A stream-less entry that falls between folders gets no folder. Inside a
                    // folder (streamindex above 0), it is mapped to the current folder but does
                    // not use up one of its streams.
                    if (streamindex == 0)
                    {
                        //Emptystream
                        this.fileindextofolderindexmap[i] = UInt64.MaxValue;
                        continue;
                    }
                }

                if (streamindex == 0)
                {
                    // Starting a folder skips any folders that hold no unpack streams and records
                    // this entry as their start too. Running past the last folder means the header
                    // lists more data entries than the folders hold.
                    while (true)
                    {
                        if (folderindex >= this.archiveheader.main_streamsinfo.unpackinfo.numfolders)
                            throw new HPIException("Unknown error in archive");
                        this.folderstartfileindex[folderindex] = i;
                        if (this.archiveheader.main_streamsinfo.unpackinfo.folders[folderindex].numunpackstreamsinfolder == 0)
                            folderindex++;
                        else
                        {
                            //No more checking folders
                            break;
                        }
                    }
                }
                this.fileindextofolderindexmap[i] = folderindex;
                if (!this.archiveheader.filesinfo.files[i].isemptystream)//Emptystream is emptyfolder
                {
                    streamindex++;
                    // When the folder's streams are used up, the next data entry starts the
                    // following folder.
                    if (streamindex >= this.archiveheader.main_streamsinfo.unpackinfo.folders[folderindex].numunpackstreamsinfolder)
                    {
                        folderindex++;
                        streamindex = 0;
                    }
                }
            }

            // All folders start undecoded; ReadFile fills the slots as entries are read.
            this.folders = new Stream[this.archiveheader.main_streamsinfo.unpackinfo.numfolders];

            // Every entry's parent directory is created, but an entry becomes a Zip7_File only
            // when it has a folder or is flagged as an empty file. Other stream-less entries, such
            // as directory entries, add no file.
            this.root = new Zip7_Dir("", null, this);
            for (ulong i = 0; i < this.archiveheader.filesinfo.numfiles; i++)
            {
                SubDir currentdir = this.FindOrCreateDir(Path.GetDirectoryName(this.archiveheader.filesinfo.files[i].name));
                UInt64 fileid = i;
                UInt64 folderid = this.fileindextofolderindexmap[fileid];
                //if we have no folderid, the filesize is 0
                if (folderid != UInt64.MaxValue)
                {
                    UInt64 folderstartpackstreamid = this.folderstartpackstreamindex[folderid];
                    Int64 unpackedSize = 0;
                    // A single-stream folder gets no subsizes from SubStreamsInfo, so its size
                    // comes from unpacksizes at the folder's first pack stream index. For any
                    // other folder, the size is the entry's slot in subsizes.
                    if (this.archiveheader.main_streamsinfo.unpackinfo.folders[folderid].numunpackstreamsinfolder == 1)
                        unpackedSize = (Int64)this.archiveheader.main_streamsinfo.unpackinfo.unpacksizes[folderstartpackstreamid];
                    else
                        unpackedSize = (Int64)this.archiveheader.main_streamsinfo.unpackinfo.folders[folderid].subsizes[fileid - this.folderstartfileindex[folderid]];
                    // The entry index i is passed along so that ReadFile can later find the
                    // entry's folder and its slot in that folder.
                    new Zip7_File(Path.GetFileName(this.archiveheader.filesinfo.files[i].name), unpackedSize, currentdir, i, this);
                }
                else if (this.archiveheader.filesinfo.files[i].isemptyfile)
                    new Zip7_File(Path.GetFileName(this.archiveheader.filesinfo.files[i].name), 0, currentdir, i, this);
            }
        }

        /// <summary>
        /// Returns the directory with the given path, creating it and any missing parents.
        /// Backslashes become slashes first, so "a\b\c" and "a/b/c" find the same directory.
        /// Example: for "a/b/c", the parent path "a/b/" loses its trailing slash in
        /// GetDirectoryName and is resolved recursively, then "c" is added under it; a one-part
        /// path goes straight under root.
        /// </summary>
        SubDir FindOrCreateDir(String path)
        {
            path = path.Replace("\\", "/");
            //Search wanted directory
            foreach (SubDir d in this.dirs)
            {
                if (d.FullName == path)
                    return d;
            }
            //Not found; need to create...
            String[] split = path.Split('/');
            string parentpath = "";
            for (int i = 0; i < split.Length - 1; i++)
                parentpath = parentpath + split[i] + "/";
            SubDir parentdir;
            if (parentpath == "")
                parentdir = this.root;
            else
                parentdir = FindOrCreateDir(System.IO.Path.GetDirectoryName(parentpath));
            return parentdir.AddSubDir(split[split.Length - 1]);
        }

        /// <summary>
        /// Writes the data of entry fileid to targetstream and returns true, or returns false and
        /// writes nothing for an entry without a stream. The entry's whole folder is decoded into a
        /// MemoryStream first. A CRC mismatch throws only after the data has already been written
        /// to targetstream.
        /// </summary>
        public Boolean ReadFile(UInt64 fileid, System.IO.Stream targetstream)
        {
            UInt64 folderid = this.fileindextofolderindexmap[fileid];
            if(folderid == UInt64.MaxValue)
                return false;//not an error, empty stream
            
            UInt64 folderstartpackstreamid = this.folderstartpackstreamindex[folderid];
            //if folder not unpacked
            if (this.folders[folderid] == null)
            {
                //unpack folder...
                this.folders[folderid] = new System.IO.MemoryStream();
                // Each coder of the folder is decoded as its own stream. Coder i reads pack stream
                // folderstartpackstreamid + i at its stored offset, and the outputs are appended
                // to the folder cache one after another.
                for (UInt64 i = 0; i < this.archiveheader.main_streamsinfo.unpackinfo.folders[folderid].numcoders; i++)
                {
                    UInt64 packedsize = 0;
                    packedsize += this.archiveheader.main_streamsinfo.packinfo.packsizes[folderstartpackstreamid + i];
                    UInt64 position = 32 + this.packstreamstartpositions[folderstartpackstreamid + i];
                    this.file.Seek((Int64)position,SeekOrigin.Begin);

                    Int64 unpackedsize = (Int64)(this.archiveheader.main_streamsinfo.unpackinfo.unpacksizes[folderstartpackstreamid + i]);

                    Byte[] method = this.archiveheader.main_streamsinfo.unpackinfo.folders[folderid].coders[i].method;
                    if (method[0] == 0x03)
                    {
                        if (method[1] == 0x01)
                        {
                            //LZMA
                            try
                            {
                                SevenZip.Compression.LZMA.Decoder decoder = new SevenZip.Compression.LZMA.Decoder();
                                decoder.SetDecoderProperties(this.archiveheader.main_streamsinfo.unpackinfo.folders[folderid].coders[i].properties);
                                // Code reads packedsize bytes from the archive and appends
                                // unpackedsize bytes to the cache. A data error from the decoder
                                // becomes an HPIException naming the entry index.
                                decoder.Code(this.file, this.folders[folderid], (Int64)packedsize, unpackedsize, this);
                            }
                            catch (SevenZip.DataErrorException)
                            {
                                throw new HPIException("DATA ERROR in file " + fileid.ToString());
                            }
                        }
                        else
                            throw new HPIException("Not implemented 7z compression!");
                    }
                    else if (method[0] == 0x00)
                    {
                        //Copy
                        UInt64 total_bytes_read = 0;
                        // Copies in a single read of up to the remaining packed size, capped by
                        // what is left in the file. A zero-length read ends the loop, which
                        // happens once packedsize bytes are copied or the file runs out.
                        while (true)
                        {
                            UInt64 remaininginfile = (UInt64)Math.Max(0, this.file.Length - this.file.Position);
                            int bytestoread = (int)Math.Min(Math.Min(Int32.MaxValue, packedsize - total_bytes_read), remaininginfile);
                            Byte[] tmpbuffer = new Byte[bytestoread];
                            int bytesread = this.file.Read(tmpbuffer, 0, bytestoread);
                            if (bytesread == 0)
                                break;
                            this.folders[folderid].Write(tmpbuffer, 0, bytesread);
                            total_bytes_read += (UInt64)bytesread;
                        }
                    }
                    else
                        throw new HPIException("Not implemented 7z compression!");
                }
            }//Folder still unpacked

            //Now we got the unpacked folder
            Int64 offset = 0;
            // The entry's offset in its folder is the sum of the sizes of the entries before it.
            // Example: with subsizes 300, 200 and 500, the third entry starts at offset 500.
            for (UInt64 i = 0; i < fileid - this.folderstartfileindex[folderid]; i++)
                offset += (Int64)this.archiveheader.main_streamsinfo.unpackinfo.folders[folderid].subsizes[i];
            Int64 unpackedLength;
            if (this.archiveheader.main_streamsinfo.unpackinfo.folders[folderid].numunpackstreamsinfolder == 1)
                unpackedLength = (Int64)this.archiveheader.main_streamsinfo.unpackinfo.unpacksizes[folderstartpackstreamid];
            else
                unpackedLength = (Int64)this.archiveheader.main_streamsinfo.unpackinfo.folders[folderid].subsizes[fileid - this.folderstartfileindex[folderid]];
            UInt32 crc = this.archiveheader.main_streamsinfo.unpackinfo.folders[folderid].subcrcs[fileid - this.folderstartfileindex[folderid]];
            // Rejects any size that would read past the end of the decoded folder.
            if (offset < 0 || unpackedLength < 0 || unpackedLength > this.folders[folderid].Length - offset)
                throw new HPIException("Invalid size for file " + fileid.ToString());

            //Copy file
            this.folders[folderid].Seek(offset, SeekOrigin.Begin);
            Int64 totalbytesread = 0;
            Byte[] filedata = new Byte[unpackedLength];
            // Copies in chunks of up to 4048 bytes, both to the target and into filedata for the
            // CRC check. The last pass asks for 0 bytes, gets 0 and stops. Example: 5000 bytes
            // take passes of 4048, 952 and 0.
            while (true)
            {
                int BytesToRead = (int)Math.Min(4048, unpackedLength - totalbytesread);
                Byte[] tmpbuffer = new Byte[BytesToRead];
                int BytesRead = this.folders[folderid].Read(tmpbuffer,0,BytesToRead);
                tmpbuffer.CopyTo(filedata, totalbytesread);
                if (BytesRead == 0)
                    break;
                targetstream.Write(tmpbuffer, 0, BytesRead);
                totalbytesread += BytesRead;
            }
            //Control CRC
            //Don't want to modify the stream pointer
            if (!CRC.VerifyDigest(crc, filedata, 0, (UInt32)unpackedLength))
                throw new Exception("CRC check failed on file " + fileid.ToString());

            //Lets save some memory! 
            if (this.folders[folderid].Length > 0x1400000 || this.archiveheader.main_streamsinfo.unpackinfo.folders[folderid].numunpackstreamsinfolder == 1)
            {
                //only save if below 20MB
                this.folders[folderid].Close();
                // Clearing the slot makes the next ReadFile on this folder decode it again. A
                // folder with several entries and at most 0x1400000 bytes stays cached, so the
                // following entries from it skip decoding.
                this.folders[folderid] = null;
            }
            // Reached only after the data was written and its CRC matched.
            return true;

        }//Readfile

        /// <summary>
        /// Checks a count read from the header before it sizes an array or a loop. Each item needs
        /// at least one header byte, so a count larger than the bytes left after pos is rejected.
        /// Example: with 100 header bytes, pos 90 and count 20, it throws.
        /// </summary>
        private static UInt64 CheckCount(UInt64 count, Byte[] data, int pos)
        {
            if (pos < 0 || pos > data.Length || count > (UInt64)(data.Length - pos))
                throw new HPIException("Invalid count in archive header!");
            return count;
        }

        /// <summary>
        /// Parses the plain header: the Header id, then the optional ArchiveProperties id,
        /// AdditionalStreamsInfo, MainStreamsInfo and FilesInfo sections in that order, then End.
        /// Each optional id is tested with data[pos++] and stepped back with pos-- when it is
        /// absent.
        /// </summary>
        static zHeader ReadHeader(Byte[] data, int pos)
        {
            if (data[pos++] != (byte)k7zID.Header)
                throw new HPIException("Header Expected!");
            zHeader h = new zHeader();
            if (data[pos++] != (byte)k7zID.ArchiveProperties)
                pos--;
            if (data[pos++] == (byte)k7zID.AdditionalStreamsInfo)
            {
                //Not used
                h.ad_streamsinfo = ReadStreamsInfo(data, pos);
                pos = h.ad_streamsinfo.end_position;
            }
            else
                pos--;
            if (data[pos++] == (byte)k7zID.MainStreamsInfo)
            {
                h.main_streamsinfo = ReadStreamsInfo(data, pos);
                pos = h.main_streamsinfo.end_position;
            }
            else
                pos--;
            if (data[pos++] == (byte)k7zID.FilesInfo)
            {
                h.filesinfo = ReadFilesInfo(data, pos, h.main_streamsinfo.unpackinfo);
                pos = h.filesinfo.end_position;
            }
            else
                pos--;
            // Anything other than End here, such as a section out of the expected order, throws.
            if (data[pos++] != (byte)k7zID.End)
                throw new HPIException("Something went wrong in the header!");

            h.end_position = pos;
            return h;
        }
        /// <summary>
        /// Reads the entry count, then property records until End; each record is a type byte, an
        /// encoded size, then its data. Bit-vector records are read by walking their bits, and
        /// names by scanning to each terminator; only the skipped types rely on the size.
        /// </summary>
        static zFilesInfo ReadFilesInfo(Byte[] data, int pos, zUnpackInfo zui)
        {
            zFilesInfo fi = new zFilesInfo();
            DecodedUInt64 decoded;
            decoded = GetDecodedUInt64(data, pos);
            pos += decoded.nr_of_bytes;
            System.UInt64 numfiles = CheckCount(decoded.value, data, pos);
            fi.numfiles = numfiles;
            fi.files = new zFile[numfiles];
            while (true)
            {
                Byte type = data[pos++];
                if (type == (Byte)k7zID.End)
                    break;

                decoded = GetDecodedUInt64(data, pos);
                pos += decoded.nr_of_bytes;
                UInt64 length = decoded.value;
                switch (type)
                {
                    case (Byte)k7zID.EmptyStream:
                    case (Byte)k7zID.EmptyFile:
                    case (Byte)k7zID.Anti:
                        {
                            //Properties
                            int maxsize = 7;

                            // Bit vectors are read most significant bit first, one bit per counted
                            // entry, and maxsize is the bit under test. After bit 0, maxsize goes
                            // to 9 and drops to 8; on the next entry the 8 triggers reading the
                            // next byte and dropping to bit 7. Example: bytes 0x80 0x40 over 10
                            // entries set entries 0 and 9.
                            Byte bytedata = data[pos++];
                            for (ulong i = 0; i < numfiles; i++)
                            {
                                // EmptyFile and Anti bits exist only for entries without a stream,
                                // so other entries are skipped and take no bit. For this to work,
                                // the EmptyStream record has to come before them.
                                if (type != (Byte)k7zID.EmptyStream && !fi.files[i].isemptystream)
                                    continue;
                                if (maxsize == 8)
                                {
                                    bytedata = data[pos++];
                                    maxsize--;
                                }
                                if ((bytedata & (int)Math.Pow(2, maxsize)) == 0)
                                {
                                    switch (type)
                                    {
                                        case (Byte)k7zID.EmptyStream:
                                            fi.files[i].isemptystream = false;
                                            break;
                                        case (Byte)k7zID.EmptyFile:
                                            fi.files[i].isemptyfile = false;
                                            break;
                                        case (Byte)k7zID.Anti:
                                            fi.files[i].isanti = false;
                                            break;
                                    }
                                }
                                else
                                {
                                    switch (type)
                                    {
                                        case (Byte)k7zID.EmptyStream:
                                            fi.files[i].isemptystream = true;
                                            break;
                                        case (Byte)k7zID.EmptyFile:
                                            fi.files[i].isemptyfile = true;
                                            break;
                                        case (Byte)k7zID.Anti:
                                            fi.files[i].isanti = true;
                                            break;
                                    }
                                }
                                
                                if (maxsize == 0)
                                    maxsize = 9;                                
                                maxsize--;
                            }
                        }
                        break;

                    case (Byte)k7zID.Name:
                        {
                            // A non-zero external byte means the names are stored in another data
                            // stream; only its index is kept and no names are read.
                            Byte external = data[pos++];
                            if (external != 0)
                            {
                                decoded = GetDecodedUInt64(data, pos);
                                pos += decoded.nr_of_bytes;
                                fi.name_dataindex = decoded.value;
                            }
                            else
                            {
                                //Filename stuff
                                int nameend;
                                int namelength = 0;
                                for (ulong i = 0; i < numfiles; i++)
                                {
                                    // Names are UTF-16LE, each ending in two zero bytes. The scan
                                    // moves in steps of two so that the zero high byte of a
                                    // character is not taken for the end.
                                    nameend = pos;
                                    //search the terminating zero character
                                    while (data[nameend] != 0x00 || data[nameend + 1] != 0x00)
                                        nameend += 2;

                                    namelength = nameend - pos;

                                    System.Text.UnicodeEncoding unicoder = new System.Text.UnicodeEncoding();
                                    char[] chars = new char[namelength / 2];
                                    unicoder.GetChars(data, pos, namelength, chars, 0);

                                    fi.files[i].name = new String(chars);
                                    // Steps over the name and the first terminator byte; the next
                                    // read then checks the second terminator byte and moves past
                                    // it. Example: "a" stored as 61 00 00 00 gives namelength 2,
                                    // pos moves by 3, byte 3 must be 0, and pos ends at 4.
                                    pos += namelength + 1;
                                    if (data[pos++] != 0x00)
                                        throw new HPIException("Something's gone wrong with reading the filenames");
                                }
                            }
                        } break;
                    case (Byte)k7zID.CreationTime:
                    case (Byte)k7zID.LastAccessTime:
                    case (Byte)k7zID.LastWriteTime:
                    case (Byte)k7zID.WinAttributes:
                    case (Byte)k7zID.Dummy:
                        {
                            // Times, attributes and Dummy padding are not kept; their encoded size
                            // is used to skip their data.
                            pos += (int)length;
                            //Ignore.
                        }
                        break;
                    default:
                        // Any other type, including Comment, stops parsing with an exception.
                        throw new HPIException("Unknown Action");
                }
            }//while infinitely

            fi.end_position = pos;
            return fi;
        }
        /// <summary>
        /// Decodes the header's variable-length number. The count of leading 1 bits in the first
        /// byte is the number of extra bytes, which follow in little-endian order, and the bits
        /// below the first 0 bit become the highest byte. Example: 0x81 0x2C has one leading 1, so
        /// 0x01 from the first byte sits above 0x2C, giving 300 in 2 bytes; 0x05 alone is 5 in 1
        /// byte.
        /// </summary>
        static DecodedUInt64 GetDecodedUInt64(Byte[] bytes, int offset)
        {
            for (Int16 bit = 7; bit >= 0; bit--)
            {
                int mask = (int)Math.Pow(2, bit);
                if ((mask & bytes[offset]) == 0)
                {
                    // value becomes the mask of the bits below the first clear bit; for bit 6 it
                    // is 0x3F.
                    int value = 0;
                    for (int j = bit - 1; j >= 0; j--)
                    {
                        value += (int)Math.Pow(2, j);
                    }
                    Byte[] copy = new Byte[8];
                    copy[7 - bit] = (Byte)(value & bytes[offset]);
                    for (int i = 0; i < 7 - bit; i++)
                    {
                        copy[i] = bytes[i + offset + 1];
                    }

                    DecodedUInt64 decoded = new DecodedUInt64();
                    decoded.value = BitConverter.ToUInt64(copy, 0);
                    decoded.nr_of_bytes = (Int16)(8 - bit);
                    return decoded;
                }
            }
            {                
                // When all eight bits are set, the value is the eight following bytes, 9 bytes in
                // all.
                DecodedUInt64 decoded = new DecodedUInt64();
                decoded.nr_of_bytes = 9;
                {
                    Byte[] copy = new Byte[8];
                    for (int j = 0; j < 8; j++)
                        copy[j] = bytes[j + offset + 1];
                    decoded.value = BitConverter.ToUInt64(copy, 0);
                }
                return decoded;
            }
        }
        /// <summary>
        /// Reads PackInfo, UnPackInfo and SubStreamsInfo sections in any order until End; any other
        /// id byte also ends the loop and is consumed. SubStreamsInfo writes into the folders array
        /// of zsi.unpackinfo, so it must come after UnPackInfo.
        /// </summary>
        static zStreamsInfo ReadStreamsInfo(Byte[] header, int pos)
        {
            zStreamsInfo zsi = new zStreamsInfo();
            Boolean goon = true;
            while (goon)
            {
                int type = header[pos++];
                switch (type)
                {
                    case (Byte)k7zID.PackInfo:
                        zPackInfo zpi = ReadPackInfo(header, pos);
                        pos = zpi.end_position;
                        zsi.packinfo = zpi;
                        break;
                    case (Byte)k7zID.UnPackInfo:
                        zUnpackInfo zui = ReadUnpackInfo(header, pos);
                        pos = zui.end_position;
                        zsi.unpackinfo = zui;
                        break;
                    case (Byte)k7zID.SubStreamsInfo:
                        pos = ReadSubStreamsInfo(header, pos, zsi.unpackinfo);
                        break;
                    case 0x00:
                        goon = false;
                        break;
                    default:
                        goon = false;
                        break;
                }
            }
            zsi.end_position = pos;
            return zsi;
        }

        /// <summary>
        /// Fills in the per-folder stream counts, sizes and CRCs of unpackinfo. The struct is
        /// passed by value, but its folders array is shared, so the writes reach the caller's copy.
        /// Returns the position just after End.
        /// </summary>
        static int ReadSubStreamsInfo(Byte[] data, int pos, zUnpackInfo unpackinfo)
        {
            // Without a NumUnPackStream record, each folder holds one stream.
            for (UInt64 i = 0; i < unpackinfo.numfolders; i++)
                unpackinfo.folders[i].numunpackstreamsinfolder = 1;
            
            //ID of NUMUNPACKSTREAM

            Byte id = data[pos++];
            UInt64 nrOfSubStreams = unpackinfo.numfolders;
            if (id == (Byte)k7zID.NumUnPackStream)
            {
                nrOfSubStreams = 0;
                for (ulong i = 0; i < unpackinfo.numfolders; i++)
                {
                    DecodedUInt64 decoded = GetDecodedUInt64(data, pos);
                    pos += decoded.nr_of_bytes;
                    unpackinfo.folders[i].numunpackstreamsinfolder = CheckCount(decoded.value, data, pos);
                    nrOfSubStreams += unpackinfo.folders[i].numunpackstreamsinfolder;
                }
                id = data[pos++];
            }
            //SubSize
            if (nrOfSubStreams > 0 && id == (Byte)k7zID.Size)
            {
                // For a folder with n streams, n - 1 sizes are stored and the last is the folder's
                // total minus their sum. Example: a total of 1000 with 3 streams and stored sizes
                // 300 and 200 gives 300, 200 and 500. The total adds the folder's numpackedstreams
                // entries of unpacksizes from curIn, which then moves on by that count.
                ulong curIn = 0;
                for (UInt64 i = 0; i < unpackinfo.numfolders; i++)
                {
                    UInt64 howmanyStreamInFolder = unpackinfo.folders[i].numunpackstreamsinfolder;
                    UInt64 sum = 0;
                    if (howmanyStreamInFolder > 0)
                    {
                        unpackinfo.folders[i].subsizes = new ulong[CheckCount(howmanyStreamInFolder, data, pos)];
                        for (UInt64 j = 1; j < howmanyStreamInFolder; j++)
                        {
                            DecodedUInt64 decoded = GetDecodedUInt64(data, pos);
                            pos += decoded.nr_of_bytes;
                            unpackinfo.folders[i].subsizes[j - 1] = decoded.value;
                            sum += unpackinfo.folders[i].subsizes[j - 1];
                        }
                        ulong sum2 = unpackinfo.unpacksizes[curIn];
                        for (ulong j = 1; j < unpackinfo.folders[i].numpackedstreams; j++)
                        {
                            sum2 += unpackinfo.unpacksizes[curIn + j];
                        }
                        unpackinfo.folders[i].subsizes[howmanyStreamInFolder - 1] = sum2 - sum;

                    }
                    curIn += unpackinfo.folders[i].numpackedstreams;
                }
                id = data[pos++];
            }
            if (nrOfSubStreams > 0 && id == (Byte)k7zID.CRC)
            {
                // CRCs are stored only for folders whose own digest is 0 or that hold other than
                // one stream. They arrive as one block read by ReadDigests and are handed out in
                // folder order. A single-stream folder with its own folder CRC keeps subcrcs null.
                UInt64 numdigests = 0;
                for (UInt64 k = 0; k < unpackinfo.numfolders; k++)
                {
                    if (unpackinfo.digests[k] == 0 || unpackinfo.folders[k].numunpackstreamsinfolder != 1)
                    {
                        numdigests += unpackinfo.folders[k].numunpackstreamsinfolder;
                    }
                }
                UInt32[] block_subcrcs = ReadDigests(data, ref pos, numdigests);
                ulong blockIndex = 0;
                for (UInt64 i = 0; i < unpackinfo.numfolders; i++)
                {
                    if (unpackinfo.digests[i] == 0 || unpackinfo.folders[i].numunpackstreamsinfolder != 1)
                    {
                        unpackinfo.folders[i].subcrcs = new UInt32[unpackinfo.folders[i].numunpackstreamsinfolder];
                        for (ulong j = 0; j < unpackinfo.folders[i].numunpackstreamsinfolder; j++)
                        {
                            unpackinfo.folders[i].subcrcs[j] = block_subcrcs[blockIndex++];
                        }
                    }
                }
                id=data[pos++];
            }

            // Any trailing record other than End throws.
            if (id != (Byte)k7zID.End)
                throw new HPIException("End expected at "+pos.ToString()+", got "+id.ToString());
            return pos;
        }

        /// <summary>
        /// Reads an all-defined byte; if it is 0, reads a bit vector, most significant bit first.
        /// Then it reads a 4-byte little-endian CRC for each defined digest, and undefined ones
        /// stay 0. Example: 3 digests with bits 0xA0 read digests 0 and 2 and leave digest 1 at 0.
        /// The guard allows one bit per count in the bytes that remain.
        /// </summary>
        static UInt32[] ReadDigests(Byte[] data, ref int pos, UInt64 numcrcs)
        {
            if (pos < 0 || pos > data.Length || numcrcs > (UInt64)(data.Length - pos) * 8)
                throw new HPIException("Invalid number of digests in archive header!");
            Boolean alldefined = data[pos++] != 0;
            Boolean[] digestsDefined = new bool[numcrcs];
            UInt32[] digests = new uint[numcrcs];
            if (!alldefined)
            {
                byte definedbits = 0;
                Int32 mask = 0;
                for (UInt64 i = 0; i < numcrcs; i++)
                {
                    if (mask == 0)
                    {
                        definedbits = data[pos++];
                    }
                    digestsDefined[i] = ((0x80 >> mask) & definedbits) != 0;
                    mask++;
                    if (mask == 8)
                        mask = 0;
                }
            }

            for (UInt64 i = 0; i < numcrcs; i++)
            {
                if (alldefined || digestsDefined[i])
                {
                    digests[i] = BitConverter.ToUInt32(data, pos);
                    pos = pos + 4;
                }
            }

            return digests;

        }

        /// <summary>
        /// Parses the Folder record: the folder count, an external byte, the folders, then the
        /// CodersUnPackSize sizes and optional folder CRCs. With external 0 the folders follow
        /// inline; with 1 only a data stream index is kept and folders stays null.
        /// </summary>
        static zUnpackInfo ReadUnpackInfo(Byte[] header, int pos)
        {
            zUnpackInfo zui = new zUnpackInfo();
            //ID
            if (header[pos++] != (byte)k7zID.Folder)
                throw new HPIException("Trouble in UnPackInfo header");
            DecodedUInt64 decoded;
            decoded = GetDecodedUInt64(header, pos);
            pos += decoded.nr_of_bytes;
            UInt64 numfolders = CheckCount(decoded.value, header, pos);
            zui.numfolders = numfolders;
            UInt64 numcoders = 0;
            switch (header[pos++])
            {
                case 0x00:
                    zui.folders = new zFolder[numfolders];
                    {
                        for (UInt64 i = 0; i < numfolders; i++)
                        {
                            zui.folders[i] = ReadFolder(header, pos);
                            pos = zui.folders[i].end_position;
                            // Each folder has numbindpairs + 1 coder output streams, each with its
                            // own unpack size, so this sums to the number of sizes to read.
                            // Example: two single-coder folders give 2.
                            numcoders += zui.folders[i].numbindpairs + 1;
                        }
                    }
                    break;
                case 0x01:
                    decoded = GetDecodedUInt64(header, pos);
                    pos += decoded.nr_of_bytes;
                    UInt64 datastreamindex = decoded.value;
                    zui.datastreamindex = datastreamindex;
                    break;
            }
            if (header[pos++] != (Byte)k7zID.CodersUnPackSize)
                throw new HPIException("Trouble in UnPackInfo header (2); position: " + pos.ToString());
            zui.unpacksizes = new ulong[CheckCount(numcoders, header, pos)];
            int index = 0;
            for (UInt64 i = 0; i < numfolders; i++)
            {
                for (UInt64 j = 0; j < zui.folders[i].numbindpairs + 1; j++)
                {
                    decoded = GetDecodedUInt64(header, pos);
                    pos += decoded.nr_of_bytes;
                    zui.unpacksizes[index] = decoded.value;
                    index++;
                }
            }
            zui.digests = new UInt32[numfolders];
            // After the sizes comes either CRC, followed by the digests and End, or End on its
            // own; this byte is consumed either way.
            if (header[pos++] == (Byte)k7zID.CRC)
            {
               zui.digests = ReadDigests(header, ref pos, numfolders);
               int id = header[pos++];
               if (id != (int)k7zID.End)
                   throw new HPIException("End expected, got " + id.ToString());
            }

            zui.end_position = pos;
            return zui;
        }
        /// <summary>
        /// Parses PackInfo: the pack position and the pack stream count, then optional Size and CRC
        /// records, then End. Without a Size record, packsizes stays null.
        /// </summary>
        static zPackInfo ReadPackInfo(Byte[] header, int pos)
        {
            zPackInfo zpi = new zPackInfo();
            DecodedUInt64 d, c;
            d = GetDecodedUInt64(header, pos);
            pos += d.nr_of_bytes;
            UInt64 packpos = d.value;
            zpi.position = packpos;
            
            c = GetDecodedUInt64(header, pos);
            pos += c.nr_of_bytes;
            UInt64 numPackStreams = CheckCount(c.value, header, pos);
            zpi.numpackstreams = numPackStreams;
            Byte id = header[pos++];
            if (id == (Byte)k7zID.Size)
            {
                zpi.packsizes = new ulong[numPackStreams];
                for (ulong i = 0; i < numPackStreams; i++)
                {
                    d = GetDecodedUInt64(header, pos);
                    pos += d.nr_of_bytes;
                    UInt64 size = d.value;
                    zpi.packsizes[i] = size;
                }
                id = header[pos++];
            }
            if (id == (Byte)k7zID.CRC)
            {
                zpi.crcdigests = ReadDigests(header, ref pos, numPackStreams);
                id = header[pos++];
            }

            //End:
            if (id != (byte)k7zID.End)
                throw new HPIException("Expected Ending!");
            zpi.end_position = pos;
            return zpi;
        }

        /// <summary>
        /// Parses one folder: its coders, bind pairs and packed stream indices, leaving the
        /// SubStreamsInfo fields at their defaults. Example: one plain LZMA coder has 1 input and 1
        /// output stream, so 0 bind pairs and 1 packed stream.
        /// </summary>
        static zFolder ReadFolder(Byte[] data, int pos)
        {
            zFolder retval = new zFolder();
            DecodedUInt64 temp;
            temp = GetDecodedUInt64(data, pos);
            pos += temp.nr_of_bytes;
            UInt64 numcoders = CheckCount(temp.value, data, pos);
            zCoder[] coders = new zCoder[numcoders];
            UInt64 numinstreams = 0;
            UInt64 numoutstreams = 0;
            UInt64 i = 0;
            while (i < numcoders)
            {
                Byte bytefield = data[pos++];
                // Flag byte: the low four bits give the method id length, 0x10 means the input and
                // output stream counts follow, and 0x20 means properties follow.
                coders[i].method_size = bytefield & 0xF;
                coders[i].method = new Byte[coders[i].method_size];
                for (int j = 0; j < coders[i].method_size; j++)
                {
                    coders[i].method[j] = data[pos++];
                }
                if ((bytefield & 0x10) != 0)
                {
                    coders[i].is_simple = false;
                    temp = GetDecodedUInt64(data, pos);
                    pos += temp.nr_of_bytes;
                    coders[i].numinstreams = temp.value;
                    temp = GetDecodedUInt64(data, pos);
                    pos += temp.nr_of_bytes;
                    coders[i].numoutstreams = temp.value;
                }
                else
                {
                    coders[i].is_simple = true;
                    coders[i].numinstreams = 1;
                    coders[i].numoutstreams = 1;
                }
                if ((bytefield & 0x20) != 0)
                {
                    temp = GetDecodedUInt64(data, pos);
                    pos += temp.nr_of_bytes;
                    coders[i].propertysize = CheckCount(temp.value, data, pos);
                    coders[i].properties = new Byte[coders[i].propertysize];
                    for (ulong j = 0; j < coders[i].propertysize; j++)
                    {
                        coders[i].properties[j] = data[pos++];
                    }
                }
                // With 0x80 set, i is not advanced and this coder's counts are not added, so the
                // next coder record is read into the same slot and replaces this one.
                if ((bytefield & 0x80) != 0)
                    continue;
                numinstreams += coders[i].numinstreams;
                numoutstreams += coders[i].numoutstreams;
                i++;
            }
            if (numoutstreams == 0)
                throw new HPIException("Invalid number of coder streams in archive header!");
            // Every output stream but one is bound to an input by a pair, giving numoutstreams - 1
            // pairs.
            UInt64 numbindpairs = CheckCount(numoutstreams - 1, data, pos);
            UInt64[] inindex = new UInt64[numbindpairs];
            UInt64[] outindex = new UInt64[numbindpairs];
            for (ulong k = 0; k < numbindpairs; k++)
            {
                temp = GetDecodedUInt64(data, pos);
                pos += temp.nr_of_bytes;
                inindex[k] = temp.value;
                temp = GetDecodedUInt64(data, pos);
                pos += temp.nr_of_bytes;
                outindex[k] = temp.value;
            }
            if (numinstreams < numbindpairs)
                throw new HPIException("Invalid number of coder streams in archive header!");
            UInt64 numpackedstreams = numinstreams - numbindpairs;
            // A single packed stream has no stored index. Otherwise each index is read, although
            // only their count is kept in the result.
            if (numpackedstreams != 1)
                CheckCount(numpackedstreams, data, pos);
            UInt64[] packedstreams = new UInt64[numpackedstreams];

            if (numpackedstreams != 1)
                for (UInt64 k = 0; k < numpackedstreams; k++)
                {
                    temp = GetDecodedUInt64(data, pos);
                    pos += temp.nr_of_bytes;
                    packedstreams[k] = temp.value;
                }

            retval.coders = coders;
            retval.inindex = inindex;
            retval.outindex = outindex;
            retval.numbindpairs = numbindpairs;
            retval.numcoders = numcoders;
            retval.numpackedstreams = numpackedstreams;
            retval.end_position = pos;
            return retval;

        }

        /// <summary>
        /// Writes the whole archive to instream from its current position: a 32-byte placeholder,
        /// the packed data of every entry, the header and a trailing ASCII text. It then goes back
        /// to fill in the start header. The header offset written is the total packed size, which
        /// matches what the reader expects because packed data starts right after the placeholder
        /// with pack position 0.
        /// </summary>
        public static void ExecWriteFile(Stream instream, Archive archive, Int16 compression_method)
        {
            Int64 headerpos = instream.Position;

            // Placeholder for the start header, which needs the header's size and CRC and so can
            // only be written last.
            Byte[] tempheader = new Byte[0x20];
            instream.Write(tempheader, 0, 0x20);
            archive.Callback.StartCompression(HpiUtil.SEVENZIP);
            archive.Callback.SetNumFiles(archive.files.Count);            

            //create packed stream
            ulong[] StreamSizes = new ulong[0]; Byte[][] CoderProperties = new Byte[0][]; UInt32[] unpackcrcs = new UInt32[0];
            // Produces one pack size, one 5-byte coder property set and one CRC per entry, all in
            // archive.files order. The header writers below rely on that same order to match
            // entries with folders.
            Zip7.CompressFiles(archive, instream,ref StreamSizes, ref CoderProperties, ref unpackcrcs, compression_method);
            

            //now write the header:
            MemoryStream HeaderBuffer = new MemoryStream();
            // The header is laid out as Header, then MainStreamsInfo holding PackInfo, UnPackInfo
            // and SubStreamsInfo, then the End closing MainStreamsInfo, then FilesInfo and the End
            // closing Header, as ReadHeader expects.
            HeaderBuffer.WriteByte((Byte)k7zID.Header);
            HeaderBuffer.WriteByte((Byte)k7zID.MainStreamsInfo);
            Zip7.CreatePackInfo(HeaderBuffer, 0,StreamSizes);
            Zip7.CreateUnpackInfo(HeaderBuffer, CoderProperties, archive);
            Zip7.CreateSubStreamsInfo(HeaderBuffer,unpackcrcs,archive);
            HeaderBuffer.WriteByte((Byte)k7zID.End);
            Zip7.CreateFilesInfo(HeaderBuffer, archive);
            HeaderBuffer.WriteByte((Byte)k7zID.End);

            //Write FileHeader and further data
            MemoryStream startheader = new MemoryStream();
            ulong TotalPackSize = 0;
            foreach (ulong l in StreamSizes)
                TotalPackSize += l;
            // The header offset counts from the end of the start header; since packed data sits
            // right behind the placeholder, it equals the packed total.
            byte[] headeroffset = BitConverter.GetBytes(TotalPackSize);
            byte[] headersize = BitConverter.GetBytes((UInt64)HeaderBuffer.Length);
            //CRC auf PackedHeader
            byte[] headercrc = BitConverter.GetBytes(CRC.CalculateDigest(HeaderBuffer.ToArray(), 0, (UInt32)HeaderBuffer.Length));
            startheader.Write(headeroffset, 0, 8);
            startheader.Write(headersize, 0, 8);
            startheader.Write(headercrc, 0, 4);
            // The start header CRC covers the 20 bytes of offset, size and header CRC, matching
            // the constructor's check.
            byte[] startheadercrc = BitConverter.GetBytes(CRC.CalculateDigest(startheader.ToArray(), 0, (UInt32)startheader.Length));
            HeaderBuffer.WriteTo(instream);
            HeaderBuffer.Close();
            byte[] comment = Encoding.ASCII.GetBytes("Created with HPIUtil.NET by Jane Doe (jane.doe@mail.example)");
            // This text lies outside the header length, so the reader never looks at it.
            instream.Write(comment, 0, comment.Length);

            // Back at the placeholder, writes eight signature and version bytes, the last two of
            // which the constructor reads as major and minor version. Then come the start header
            // CRC and the 20 bytes. The stream is left just after these 32 bytes, not at the end
            // of the archive.
            instream.Seek(headerpos, SeekOrigin.Begin);
            byte[] signature = { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C, 0x00, 0x02 };
            instream.Write(signature, 0, 8);
            instream.Write(startheadercrc, 0, 4);
            startheader.WriteTo(instream);
            startheader.Close();
            //finished.
            archive.Callback.EndCompression();
        }//ExecWriteFile7Z

        /// <summary>
        /// Packs each entry as its own LZMA stream, appended to instream in archive.files order.
        /// For each entry it returns the packed size, the five coder property bytes and the CRC of
        /// the unpacked data. Each entry is read fully into memory first.
        /// </summary>
        static void CompressFiles(HPIUtil.NET.Archive archive, System.IO.Stream instream, 
            ref UInt64[] streamsizes, 
            ref Byte[][] coderproperties, ref UInt32[] unpackcrcs,
            Int16 compression_method)
        {
            streamsizes = new ulong[archive.files.Count];
            coderproperties = new Byte[archive.files.Count][];
            unpackcrcs = new UInt32[archive.files.Count];
            for (int i = 0; i < archive.files.Count; i++)
            {
                archive.Callback.CompressionProgress(((SubFile)archive.files[i]).Name);
                System.IO.MemoryStream filedata = new System.IO.MemoryStream();

                ((SubFile)archive.files[i]).ReadData(filedata);
                filedata.Seek(0, SeekOrigin.Begin);
                unpackcrcs[i] = SevenZip.CRC.CalculateDigest(filedata.ToArray(), 0, (UInt32)filedata.Length);
                //encode with lzma
                if (compression_method == SubFile.COMPRESSION_LZMA_NATIVE)
                {
                    //fast native lzma dll
                    Byte[] inbuffer = filedata.ToArray();
                    // The output buffer is the input size plus 5120 bytes of room. The first five
                    // output bytes are taken as coder properties and the outsize bytes after them
                    // as the packed stream; an outsize of 0 means the encoder failed.
                    UInt64 buffersize = (UInt64)inbuffer.LongLength + 5120;
                    Byte[] outbuffer = new Byte[buffersize];
                    // Both buffers are pinned so the native code gets fixed addresses; the handles
                    // are freed even if the call throws.
                    GCHandle inpin = GCHandle.Alloc(inbuffer, GCHandleType.Pinned);
                    GCHandle outpin = GCHandle.Alloc(outbuffer, GCHandleType.Pinned);
                    UInt64 outsize;
                    try
                    {
                        outsize = lzma_compress(inpin.AddrOfPinnedObject(), outpin.AddrOfPinnedObject(), (UInt64)inbuffer.LongLength, buffersize);
                    }
                    finally
                    {
                        inpin.Free();
                        outpin.Free();
                    }
                    if (outsize == 0)
                        throw new HPIException("Something went wrong in the native LZMA encoder!");
                    streamsizes[i] = outsize;
                    instream.Write(outbuffer, 5, (int)outsize);
                    coderproperties[i] = new Byte[5];
                    for (int j = 0; j < 5; j++)
                        coderproperties[i][j] = outbuffer[j];
                }
                else //use standard C# implementation (for low compression rate)
                {
                    //read file in memory
                    System.IO.MemoryStream ostream = new System.IO.MemoryStream();

                    // The managed encoder packs with its default settings and then writes its own
                    // properties, of which the first five bytes are kept for the coder.
                    SevenZip.Compression.LZMA.Encoder enc = new SevenZip.Compression.LZMA.Encoder();
                    enc.Code(filedata, ostream, filedata.Length, 0, null);

                    filedata.Close();
                    streamsizes[i] = (UInt64)ostream.Length;
                    ostream.WriteTo(instream);
                    ostream.Close();

                    MemoryStream ms = new MemoryStream();
                    enc.WriteCoderProperties(ms);
                    ms.Flush();
                    Byte[] tempbytes = ms.ToArray();
                    //build coderproperties
                    coderproperties[i] = new Byte[5];
                    for (int j = 0; j < 5; j++)
                        coderproperties[i][j] = tempbytes[j];
                    ms.Close();
                }
            }
        }//CompressFiles

        /// <summary>
        /// Writes FilesInfo: the entry count, an EmptyStream vector of all-zero bytes so every
        /// entry reads back as holding a stream, and the names. Example: 10 entries need (10 + 7) /
        /// 8 = 2 bytes.
        /// </summary>
        static void CreateFilesInfo(Stream buffer, Archive archive)
        {
            buffer.WriteByte((Byte)k7zID.FilesInfo);
            WriteEncodedUInt64(buffer, (UInt64)archive.files.Count);
            buffer.WriteByte((Byte)k7zID.EmptyStream);
            int tempval = (archive.files.Count + 7) / 8;
            WriteEncodedUInt64(buffer, (UInt64)tempval);
            for (int i = 0; i < tempval; i++)
                buffer.WriteByte(0x00);
            buffer.WriteByte((Byte)k7zID.Name);
            MemoryStream temp = new MemoryStream();
            foreach (HPIUtil.NET.SubFile file in archive.files)
            {
                byte[] filenameasbytearray = System.Text.Encoding.Unicode.GetBytes(file.FullName);
                temp.Write(filenameasbytearray, 0, filenameasbytearray.Length);
                temp.WriteByte(0x00);
                temp.WriteByte(0x00);
            }
            // The Name record size counts the external byte as well as the names. Each full name
            // is UTF-16LE with a two-byte zero terminator, which is what ReadFilesInfo scans for.
            WriteEncodedUInt64(buffer, (UInt64)temp.Length + 1);
            buffer.WriteByte(0x00);
            temp.WriteTo(buffer);
            temp.Close();
            buffer.WriteByte((Byte)k7zID.End);
        }

        /// <summary>
        /// Writes PackInfo: the start position of the packed data, the stream count and one size
        /// per stream. ExecWriteFile passes 0, which places the packed data right after the start
        /// header.
        /// </summary>
        static void CreatePackInfo(Stream buffer, UInt64 packpos, System.UInt64[] streamsizes)
        {
            buffer.WriteByte((Byte)k7zID.PackInfo);
            WriteEncodedUInt64(buffer, packpos); //Position where packedstreams are begin
            WriteEncodedUInt64(buffer, (UInt64)streamsizes.Length); //Number of packedstreams
            buffer.WriteByte((Byte)k7zID.Size);
            foreach (UInt64 size in streamsizes)
                WriteEncodedUInt64(buffer, size); //The sizes!
            buffer.WriteByte((Byte)k7zID.End);
        }

        /// <summary>
        /// Writes one folder per entry, each with a single coder. The flag byte 0x23 means a 3-byte
        /// method id followed by properties, and the method 03 01 01 starts with the bytes ReadFile
        /// takes for LZMA. No folder CRCs are written, so every folder digest reads back as 0.
        /// </summary>
        static void CreateUnpackInfo(Stream buffer, Byte[][] coderproperties, Archive archive)
        {
            buffer.WriteByte((Byte)k7zID.UnPackInfo);
            buffer.WriteByte((Byte)k7zID.Folder);
            WriteEncodedUInt64(buffer, (UInt64)coderproperties.Length);
            //External=0 - no compressed data after numFolders
            buffer.WriteByte(0x00);
            for (int i = 0; i < coderproperties.Length; i++)
            {
                WriteEncodedUInt64(buffer, 1);
                //SDMF
                buffer.WriteByte(0x23);
                buffer.WriteByte(0x03);
                buffer.WriteByte(0x01);
                buffer.WriteByte(0x01);
                WriteEncodedUInt64(buffer, (UInt64)coderproperties[i].Length);
                buffer.Write(coderproperties[i], 0, coderproperties[i].Length);
            }
            buffer.WriteByte((Byte)k7zID.CodersUnPackSize);
            // Writes one unpack size per folder, taken from the entry's Size; it has to equal the
            // number of bytes CompressFiles packed for that entry. The final 0 is End.
            foreach (HPIUtil.NET.SubFile file in archive.files)
                WriteEncodedUInt64(buffer, (UInt64)file.Size);
            buffer.WriteByte(0x00);
        }

        /// <summary>
        /// Writes SubStreamsInfo with only a CRC record. Without NumUnPackStream, each folder reads
        /// back as one stream, and since every folder digest is 0, the reader expects exactly one
        /// CRC per folder; the all-defined byte and the list supply that.
        /// </summary>
        static void CreateSubStreamsInfo(Stream buffer, UInt32[] unpackcrcs, Archive archive)
        {
            buffer.WriteByte((Byte)k7zID.SubStreamsInfo);
            buffer.WriteByte((Byte)k7zID.CRC);
            //all digests defined, as there is only one data stream per folder
            buffer.WriteByte(0x01);
            for (int i = 0; i < unpackcrcs.Length; i++)
                buffer.Write(BitConverter.GetBytes(unpackcrcs[i]), 0, 4);
            // SubStreams+End for substreams, far as I understand
            buffer.WriteByte(0x00);
        }

        /// <summary>
        /// Receives the LZMA decoder's progress reports; nothing is done with them.
        /// </summary>
        public void SetProgress(Int64 inSize, Int64 outSize)
        {
        }

        /// <summary>
        /// Writes value in the variable-length form that GetDecodedUInt64 reads. The first byte has
        /// one leading 1 bit per extra byte and carries the highest remaining bits, and the lower
        /// bytes follow little-endian. Example: 300 = 0x012C is written as 0x81 0x2C; values of
        /// 0x7F and below take one byte.
        /// </summary>
        static void WriteEncodedUInt64(Stream s, UInt64 value)
        {
            Byte[] buffer;
            if (value <= 0x7F)
            {
                buffer = BitConverter.GetBytes((UInt16)value);
                s.WriteByte(buffer[0]);
                return;
            }

            if (value <= 0x3FFF)
            {
                buffer = BitConverter.GetBytes((UInt16)value);
                //buffer is backwards, so [1] is what we need first
                s.WriteByte((Byte)(buffer[1] + 0x80));
                s.WriteByte(buffer[0]);
                return;
            }

            if (value <= 0x1FFFFF)
            {
                buffer = BitConverter.GetBytes((UInt32)value);
                // Three-byte form: the prefix 0xC0 plus bits 16 to 20, then the two low bytes.
                s.WriteByte((Byte)(buffer[2] + 0x80 + 0x40));
                s.Write(buffer, 0, 2);
                return;
            }

            if (value <= 0x0FFFFFFF)
            {
                buffer = BitConverter.GetBytes((UInt32)value);
                s.WriteByte((Byte)(buffer[3] + 0x80 + 0x40 + 0x20));
                s.Write(buffer, 0, 3);
                return;
            }

            if (value <= 0x07FFFFFFFF)
            {
                buffer = BitConverter.GetBytes(value);
                s.WriteByte((Byte)(buffer[4] + 0x80 + 0x40 + 0x20 + 0x10));
                s.Write(buffer, 0, 4);
                return;
            }

            if (value <= 0x03FFFFFFFFFF)
            {
                buffer = BitConverter.GetBytes(value);
                s.WriteByte((Byte)(buffer[5] + 0x80 + 0x40 + 0x20 + 0x10 + 0x08));
                s.Write(buffer, 0, 5);
                return;
            }

            if (value <= 0x01FFFFFFFFFFFF)
            {
                buffer = BitConverter.GetBytes(value);
                s.WriteByte((Byte)(buffer[6] + 0x80 + 0x40 + 0x20 + 0x10 + 0x08 + 0x04));
                s.Write(buffer, 0, 6);
                return;
            }

            if (value <= 0xFFFFFFFFFFFFFF)
            {
                buffer = BitConverter.GetBytes(value);
                // Values above 0x01FFFFFFFFFFFF get a full prefix byte: 0xFE with seven bytes, or
                // 0xFF with eight.
                s.WriteByte(0xFE);
                s.Write(buffer, 0, 7);
                return;
            }

            if (value <= UInt64.MaxValue)
            {
                buffer = BitConverter.GetBytes(value);
                s.WriteByte(0xFF);
                s.Write(buffer, 0, 8);
                return;
            }
            return;
        }//EncodeNumber
    }//Class
}//Namespace
