// Stand-in for the LZMA SDK's C# classes (namespace SevenZip) that Zip7.cs and Zip7.2.cs call:
// only the members they use. The LZMA coding itself is handed on to SharpCompress.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip
{
	/// <summary>Receives the progress of a coder.</summary>
	public interface ICodeProgress
	{
		void SetProgress(long inSize, long outSize);
	}

	/// <summary>Thrown when compressed data is corrupt.</summary>
	public class DataErrorException : Exception
	{
		public DataErrorException() : base("Data Error") { }
	}

	/// <summary>The CRC-32 (polynomial 0xEDB88320) that 7z uses.</summary>
	public class CRC
	{
		static readonly uint[] Table = MakeTable();
		uint value = 0xFFFFFFFF;

		static uint[] MakeTable()
		{
			uint[] table = new uint[256];
			for (uint i = 0; i < 256; i++)
			{
				uint r = i;
				for (int j = 0; j < 8; j++)
					r = (r & 1) != 0 ? (r >> 1) ^ 0xEDB88320 : r >> 1;
				table[i] = r;
			}
			return table;
		}

		public void Update(byte[] data, uint offset, uint size)
		{
			for (uint i = 0; i < size; i++)
				value = Table[(byte)value ^ data[offset + i]] ^ (value >> 8);
		}

		public uint GetDigest()
		{
			return value ^ 0xFFFFFFFF;
		}

		public static uint CalculateDigest(byte[] data, uint offset, uint size)
		{
			CRC crc = new CRC();
			crc.Update(data, offset, size);
			return crc.GetDigest();
		}

		public static bool VerifyDigest(uint digest, byte[] data, uint offset, uint size)
		{
			return CalculateDigest(data, offset, size) == digest;
		}
	}
}

namespace SevenZip.Compression.LZMA
{
	/// <summary>Decodes a raw LZMA stream whose 5 property bytes are given apart.</summary>
	public class Decoder
	{
		byte[] properties;

		public void SetDecoderProperties(byte[] properties)
		{
			if (properties == null || properties.Length < 5)
				throw new DataErrorException();
			this.properties = properties;
		}

		/// <summary>Writes exactly outSize bytes decoded from inSize bytes of inStream.</summary>
		public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
		{
			byte[] buffer = new byte[65536];
			long written = 0;
			try
			{
				LzmaStream lzma = new LzmaStream(properties, inStream, inSize, outSize);
				while (written < outSize)
				{
					int read = lzma.Read(buffer, 0, (int)Math.Min(buffer.Length, outSize - written));
					if (read <= 0)
						break;
					outStream.Write(buffer, 0, read);
					written += read;
					if (progress != null)
						progress.SetProgress(inSize, written);
				}
			}
			catch (Exception)
			{
				throw new DataErrorException();
			}
			if (written != outSize)
				throw new DataErrorException();
		}
	}

	/// <summary>Encodes a raw LZMA stream without end marker; the properties are written apart.</summary>
	public class Encoder
	{
		byte[] properties;

		public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
		{
			LzmaStream lzma = new LzmaStream(new LzmaEncoderProperties(), false, outStream);
			properties = lzma.Properties;
			inStream.CopyTo(lzma);
			lzma.Close();
		}

		public void WriteCoderProperties(Stream outStream)
		{
			outStream.Write(properties, 0, 5);
		}
	}
}
