using System;
using System.Text;

namespace WelmeVio.Compress
{
	/// <summary>
	/// The TAPE descriptor block that starts a Microsoft Tape Format (MTF 1.00a) tape: the common
	/// block header (type "TAPE", header checksum), the TAPE block's fields, and its strings
	/// (UTF-16) in the variable area, each named by a (size, offset) pair.
	/// </summary>
	public class MTFHeader
	{
		private const int CommonHeaderSize = 52;
		private const int VariableAreaStart = 94;
		private const byte UnicodeStrings = 2;

		private string mediaName;
		private string mediaDescription;
		private string mediaPassword;
		private string softwareName;

		public string MediaName
		{
			get { return mediaName; }
			set { mediaName = value; }
		}

		public string MediaDescription
		{
			get { return mediaDescription; }
			set { mediaDescription = value; }
		}

		public string MediaPassword
		{
			get { return mediaPassword; }
			set { mediaPassword = value; }
		}

		public string SoftwareName
		{
			get { return softwareName; }
			set { softwareName = value; }
		}

		/// <summary>The block, padded with zeros to <c>blockSize</c> (at least the block's own size).</summary>
		public byte[] ToByteArray(int blockSize)
		{
			string[] strings = new string[] { mediaName, mediaDescription, mediaPassword, softwareName };
			int variableSize = 0;
			foreach (string text in strings)
				variableSize += Encoding.Unicode.GetByteCount(text ?? "");
			int firstEvent = (VariableAreaStart + variableSize + 3) & ~3;
			byte[] block = new byte[Math.Max(blockSize, firstEvent)];

			Encoding.ASCII.GetBytes("TAPE").CopyTo(block, 0);
			PutUInt16(block, 8, firstEvent);
			PutUInt16(block, 48, UnicodeStrings);

			PutUInt32(block, 52, (uint)Environment.TickCount);  // media family id
			PutUInt16(block, 60, 1);                            // media sequence number
			PutUInt16(block, 64, blockSize / 512);              // soft filemark block size
			int offset = VariableAreaStart;
			for (int i = 0; i < strings.Length; i++)
			{
				byte[] text = Encoding.Unicode.GetBytes(strings[i] ?? "");
				PutUInt16(block, 68 + 4 * i, text.Length);
				PutUInt16(block, 70 + 4 * i, text.Length == 0 ? 0 : offset);
				text.CopyTo(block, offset);
				offset += text.Length;
			}
			PutUInt16(block, 84, 512);                          // format logical block size
			PutDate(block, 88, DateTime.Now);
			block[93] = 1;                                      // MTF major version

			int checksum = 0;
			for (int i = 0; i < CommonHeaderSize - 2; i += 2)
				checksum ^= block[i] | block[i + 1] << 8;
			PutUInt16(block, 50, checksum);
			return block;
		}

		private static void PutUInt16(byte[] block, int at, int value)
		{
			block[at] = (byte)value;
			block[at + 1] = (byte)(value >> 8);
		}

		private static void PutUInt32(byte[] block, int at, uint value)
		{
			PutUInt16(block, at, (int)(value & 0xFFFF));
			PutUInt16(block, at + 2, (int)(value >> 16));
		}

		/// <summary>MTF_DATE_TIME: 14-bit year, 4-bit month, 5-bit day, 5-bit hour, 6-bit minute, 6-bit second, big-endian in 5 bytes.</summary>
		private static void PutDate(byte[] block, int at, DateTime time)
		{
			ulong packed = (ulong)time.Year << 26 | (ulong)time.Month << 22 | (ulong)time.Day << 17 | (ulong)time.Hour << 12 | (ulong)time.Minute << 6 | (ulong)time.Second;
			for (int i = 0; i < 5; i++)
				block[at + i] = (byte)(packed >> (8 * (4 - i)));
		}
	}
}
