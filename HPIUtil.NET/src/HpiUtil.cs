/*
 * Opens an archive stream by its first eight bytes, or creates an empty archive from a type
 * constant, and hands the work to the HPI1, HPI2, Zip and Zip7 classes. The short constants have
 * two roles: filetype values for archives, and INFLATE/DEFLATE action codes that callbacks report
 * and HPI2_File checks. Zip reads PkZip archives through SharpZipLib and writes each file of an
 * archive as one zip entry.
 */
using System.IO;

namespace HPIUtil.NET
{
    /// <summary>
    /// Exception class thrown by all functions of HPIUtil.NET
    /// </summary>
    public class HPIException : System.Exception
    {
        public HPIException(string reason) : base(reason) { }
    }

    /// <summary>
    /// Opens and creates HPIUtil archives
    /// </summary>
    public class HpiUtil
    {
        // filetypes
        public const short HPI_TA = 1; // needs no explanation
        public const short HPI_TAK = 2; // HPIUtil v2 archive, created by Savegame/Gamedata Packagers
        public const short ZIP = 3; // ZIP archive
        public const short SEVENZIP = 4; // 7-zip archive

        // compression methods
        public const short INFLATE = 1;
        /// <summary>
        /// Callback action codes: INFLATE marks extraction and DEFLATE packing; HPI2_File skips its
        /// own progress reports while the action is DEFLATE.
        /// </summary>
        public const short DEFLATE = 2;

        // element types
        internal const short TYPE_FILE = 0;
        internal const short TYPE_DIR = 1;


        /// <summary>
        /// Abstract Factory method to open files depending on their signature
        /// </summary>
        /// <param name="file">Stream of the file to open</param>
        /// <returns>HPIUtil archive object representing the file</returns>
        public static Archive Open(Stream file)
        {
            // A NullCallback lets callers open archives without a progress handler.
            return Open(file, new NullCallback());
        }
        public static Archive Open(Stream file, IHpiUtilCallback Callback)
        {
            // read the signature from the file
            byte[] sig = new byte[8];
            // This read leaves the stream at position 8; HPI2 seeks to absolute positions, so it
            // does not rely on that.
            file.Read(sig, 0, 8);

            // switch type
            if (sig[0] != 'H' || sig[1] != 'A' || sig[2] != 'P' || sig[3] != 'I')
            {
                if (sig[0] == 0x37 && sig[1] == 0x7A && sig[2] == 0xBC && sig[3] == 0xAF && sig[4] == 0x27 && sig[5] == 0x1C)
                {
                    // a 7z archive (0x377ABCAF271C)
                    return new Zip7(file, Callback);
                }
                else if (sig[0] == 0x50 && sig[1] == 0x4B && sig[2] == 0x03 && sig[3] == 0x04)
                {
                    // a PkZip archive (50 4b 03 04) [*.hpi, *.ufo, *.gp3 in v1.x of HPIUtil]
                    return new Zip(file, Callback);
                }
                else
                {
                    throw new HPIException("Not an HAPI, zip or 7z archive");
                }
            }
            else
            {
                // For HAPI files byte 6 carries the version, which HPI2.ExecWriteFile sets to 2.
                switch (sig[6])
                {
                    case 1:
                        // HPI version 1 archive
                        return new HPI1(file, Callback);
                    case 2:
                        // HPI version 2 archive
                        return new HPI2(file, Callback);
                    default:
                        throw new HPIException("Unknown HAPI version or savegame");
                }
            }
        }

        public static Archive Create(short type)
        {
            return Create(type, new NullCallback());
        }
        /// <summary>
        /// Creates a new HpiUtil archive.
        /// </summary>
        /// <param name="type">Specifies the desired type of archive. Possible values are
        /// HPI_TA, HPI_TAK, ZIP and SEVENZIP</param>
        /// <returns>HpiUtil Objekt representing an empty archive</returns>
        public static Archive Create(short type, IHpiUtilCallback callback)
        {
            switch (type)
            {
                case HPI_TA:
                    return new HPI1(callback);
                case HPI_TAK:
                    return new HPI2(callback);
                case ZIP:
                    return new Zip(callback);
                case SEVENZIP:
                    return new Zip7(callback);
                default:
                    throw new HPIException("Format not implemented!");
            }
        }
    }

    /// <summary>
    /// This Class represents an HPIUtil zipped file
    /// </summary>
    internal class Zip : Archive
    {
        public ICSharpCode.SharpZipLib.Zip.ZipFile zip;

        /// <summary>
        /// Initializes an HPIUtil Archive object reading data from a ZIP
        /// </summary>
        /// <param name="file">The archive containing the data to be read</param>
        public Zip(Stream file, IHpiUtilCallback callback) : base(file, callback)
        {
            this.filetype = HpiUtil.ZIP;
            zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(file);
            // TestArchive(false) checks the archive structure without testing each entry's data.
            if (!zip.TestArchive(false))
            {
                throw new HPIException("Zip file is damaged!");
            }
            root = new Zip_Dir("", null, this, 1);
        }

        public Zip(IHpiUtilCallback callback) : base(callback)
        {
            this.filetype = HpiUtil.ZIP;
            root = new Zip_Dir("", null, this);
        }

        /// <summary>
        /// Writes every file in archive.files as a zip entry named from its full path, streaming
        /// each file's data straight into the ZipOutputStream after PutNextEntry; Finish then
        /// writes the central directory without closing filestream.
        /// </summary>
        public static void ExecWriteFile(Stream filestream, Archive archive, IHpiUtilCallback callback)
        {
            callback.StartCompression(HpiUtil.DEFLATE);
            callback.SetNumFiles(archive.files.Count);
            ICSharpCode.SharpZipLib.Zip.ZipOutputStream instream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(filestream);
            ICSharpCode.SharpZipLib.Zip.ZipNameTransform transform = new ICSharpCode.SharpZipLib.Zip.ZipNameTransform();
            // Level 9, the strongest deflate setting, applies to every entry.
            instream.SetLevel(9);
            instream.SetComment("Created with HPIUtil.NET by Jan Example (author@mail.example)");
            foreach (SubFile file in archive.files)
            {
                callback.CompressionProgress(file.Name);
                ICSharpCode.SharpZipLib.Zip.ZipEntry entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(transform.TransformFile(file.FullName));
                instream.PutNextEntry(entry);
                file.ReadData(instream);
            }
            instream.Finish();
            callback.EndCompression();
        }
    }
}
