// Stand-in for the tape hardware and the Win32 tape I/O (CreateFile on \\.\TapeN, WriteFile,
// WriteTapemark, SetTapePosition, GetTapeParameters, GetTapePosition). Opening a device finds the
// tape that the RSM stand-in's model ($WELMEVIO_STUBS/rsm.xml) has in the drive of that device
// name, and fails with "no media" when there is none. Each tape is kept in
// $WELMEVIO_STUBS/tapes/<media id>/: "data" holds the blocks written, "marks" the block numbers of
// its filemarks, "position" the block the head is at, and "capacity" its size in bytes (64 MB when
// the file is missing). Writing at a position cuts off what lay beyond it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using WelmeVio.Stubs;

namespace WelmeVio.Compress
{
	public class TapeAPI
	{
		public enum TapeMarkType
		{
			LongFilemark
		}

		public struct TapeDriveParameters
		{
			public uint DefaultBlockSize;
		}

		public struct TapeParameters
		{
			public uint BlockSize;
			public ulong Capacity;
			public ulong Remaining;
		}

		public struct TapePositionInfo
		{
			public ulong offset;
		}

		private const uint BlockSize = 65536;

		private string folder;
		private ulong position;

		public TapeAPI(string deviceName)
		{
			folder = Path.Combine(Path.Combine(StandInState.Folder, "tapes"), TapeInDrive(deviceName));
			Directory.CreateDirectory(folder);
			string file = Path.Combine(folder, "position");
			position = File.Exists(file) ? ulong.Parse(File.ReadAllText(file)) : 0;
		}

		/// <summary>The id of the media that the model has in the drive of that device name.</summary>
		private static string TapeInDrive(string deviceName)
		{
			string model = Path.Combine(StandInState.Folder, "rsm.xml");
			XmlDocument document = new XmlDocument();
			if (File.Exists(model))
			{
				using (FileStream stream = new FileStream(model, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					document.Load(stream);
			}
			XmlNode drive = document.SelectSingleNode("//RsmObject[Kind='Drive' and DeviceName='" + deviceName + "']/Id");
			XmlNode media = drive == null ? null : document.SelectSingleNode("//RsmObject[Kind='Media' and Location='" + drive.InnerText + "']/Id");
			if (media == null)
				throw new IOException("No media in drive " + deviceName + ".");
			return media.InnerText;
		}

		private string DataFile
		{
			get { return Path.Combine(folder, "data"); }
		}

		private ulong Blocks
		{
			get { return File.Exists(DataFile) ? (ulong)((new FileInfo(DataFile).Length + BlockSize - 1) / BlockSize) : 0; }
		}

		private ulong Capacity
		{
			get
			{
				string file = Path.Combine(folder, "capacity");
				return File.Exists(file) ? ulong.Parse(File.ReadAllText(file)) : 64UL * 1024 * 1024;
			}
		}

		public TapeDriveParameters DriveInfo
		{
			get
			{
				TapeDriveParameters parameters = new TapeDriveParameters();
				parameters.DefaultBlockSize = BlockSize;
				return parameters;
			}
		}

		public TapeParameters TapeInfo
		{
			get
			{
				TapeParameters parameters = new TapeParameters();
				parameters.BlockSize = BlockSize;
				parameters.Capacity = Capacity;
				ulong used = Blocks * BlockSize;
				parameters.Remaining = used < Capacity ? Capacity - used : 0;
				return parameters;
			}
		}

		public TapePositionInfo TapePosition
		{
			get
			{
				TapePositionInfo info = new TapePositionInfo();
				info.offset = position;
				return info;
			}
		}

		private List<ulong> Marks()
		{
			List<ulong> marks = new List<ulong>();
			string file = Path.Combine(folder, "marks");
			if (File.Exists(file))
			{
				foreach (string line in File.ReadAllLines(file))
					marks.Add(ulong.Parse(line));
			}
			return marks;
		}

		/// <summary>Cuts the tape at the head, then writes <c>count</c> bytes there, in whole blocks.</summary>
		public void WriteFile(byte[] data, uint count, out uint written)
		{
			ulong blocks = (count + BlockSize - 1) / BlockSize;
			if ((position + blocks) * BlockSize > Capacity)
				throw new IOException("End of tape.");
			using (FileStream stream = new FileStream(DataFile, FileMode.OpenOrCreate))
			{
				stream.SetLength((long)(position * BlockSize));
				stream.Position = (long)(position * BlockSize);
				stream.Write(data, 0, (int)count);
				stream.SetLength((long)((position + blocks) * BlockSize));
			}
			List<ulong> marks = Marks().FindAll(delegate(ulong mark) { return mark < position; });
			File.WriteAllLines(Path.Combine(folder, "marks"), marks.ConvertAll(delegate(ulong mark) { return mark.ToString(); }).ToArray());
			position += blocks;
			written = count;
		}

		/// <summary>A filemark takes the block at the head.</summary>
		public void WriteFilemark(TapeMarkType type)
		{
			byte[] empty = new byte[BlockSize];
			uint written;
			ulong at = position;
			WriteFile(empty, BlockSize, out written);
			File.AppendAllText(Path.Combine(folder, "marks"), at + Environment.NewLine);
		}

		public bool Rewind()
		{
			position = 0;
			return true;
		}

		/// <summary>Moves the head to the end of what is written.</summary>
		public bool ForwardToEnd()
		{
			position = Blocks;
			return true;
		}

		public void GetAbsolutePosition(out ulong block)
		{
			block = position;
		}

		/// <summary>Winds the tape to its end and back: the head ends at the start.</summary>
		public bool Retension()
		{
			return ForwardToEnd() && Rewind();
		}

		public void Close()
		{
			File.WriteAllText(Path.Combine(folder, "position"), position.ToString());
		}
	}
}
