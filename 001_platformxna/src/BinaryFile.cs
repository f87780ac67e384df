/*
 * Loads a whole file into memory once and hands out consecutive little-endian 32-bit values from a
 * read cursor, which ResetPosition rewinds to the start.
 */
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace platform_xna
{
	/// <summary>
	/// Wrapper around contents of a binary file.
	/// </summary>
	class BinaryFile
	{
		byte[] data;
		int length;
		int offset;
		string name;

		public BinaryFile( string filename )
		{
			name = filename;

			// Load entire file as array
			FileStream datafile = File.Open( filename, FileMode.Open, FileAccess.Read );

			length = (int) datafile.Length;
			data = new byte[length];

			int i = 0;
			while (i < length)
			{
				int bytesRead = datafile.Read( data, i, length - i );
				if (bytesRead <= 0) return;
				i += bytesRead;
			}

			datafile.Dispose();
			datafile = null;

			// Start reading at beginning of file
			offset = 0;
		}

		public int GetLength() { return length; }

		/// <summary>
		/// Assembles four bytes least significant first, so 01 02 00 00 gives 513; with fewer than
		/// four bytes left it returns 0 and leaves the cursor where it was.
		/// </summary>
		public int GetInt()
		{
			if (offset > length - 4) return 0;

			int ret = 0;

			ret += data[offset++];
			ret += data[offset++] << 8;
			ret	+= data[offset++] << 16;
			ret += data[offset++] << 24;

			return ret;
		}

		/// <summary>
		/// Uses the same byte order as GetInt, reinterpreted as unsigned, so FF FF FF FF gives
		/// 4294967295 rather than -1.
		/// </summary>
		public uint GetUInt32()
		{
			if (offset > length - 4) return 0;

			int ret = 0;

			ret += data[offset++];
			ret += data[offset++] << 8;
			ret += data[offset++] << 16;
			ret += data[offset++] << 24;

			return (uint) ret;
		}

		public string GetFilename()
		{
			return name;
		}

		public void ResetPosition()
		{
			offset = 0;
		}
	}
}
