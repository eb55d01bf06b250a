/*
 * Runs the tape drive, tape, wrapper, pool navigator, error handler and tape header code against a
 * library model copied from the example into a temporary directory for each test. The constructor
 * sets WELMEVIO_STUBS and WELMEVIO_DATA before copying the model to RsmModel.FilePath, so the copy
 * lands under that directory. Each test then acts through the public API and checks the result by
 * reading objects back from the model with Stored, or by searching the data log with Log. The
 * class shares the "Console" collection, so xUnit does not run it in parallel with other classes
 * there; this matters because environment variables are process-wide.
 */
using System;
using System.Diagnostics;
using System.IO;
using WelmeVio.Compress;
using WelmeVio.RSM;
using WelmeVio.RSM.API;
using WelmeVio.RSM.Exceptions;
using WelmeVio.Stubs.Rsm;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The tape library through the RSM stand-in, on the example's model: a tape library (drive
	/// D1 holding "Tuesday", "Monday" and "Spare" in slots, pools Free, Import and Backup with the
	/// children "LTO Ultrium pool" and "Free LTO") and a DVD library.
	/// </summary>
	[Collection("Console")]
	public class RsmTests : IDisposable
	{
		/// <summary>
		/// The tests expect these GUIDs, built by Id, to match objects in the copied library file.
		/// </summary>
		private static readonly Guid Drive = Id(3), Slot1 = Id(4), Slot2 = Id(5), FreeLto = Id(11), Monday = Id(12), Tuesday = Id(15), Spare = Id(18);
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own directory and its
		/// own copy of the model.
		/// </summary>
		private string root = Path.Combine(Path.GetTempPath(), "rsm-" + Guid.NewGuid().ToString("N"));

		private static Guid Id(int n)
		{
			// The number fills the last group as twelve lowercase hex digits, so Id(11) ends in
			// "00000000000b".
			return new Guid("52534d00-0000-4000-8000-" + n.ToString("x12"));
		}

		public RsmTests()
		{
			Directory.CreateDirectory(Path.Combine(root, "stubs"));
			Environment.SetEnvironmentVariable("WELMEVIO_STUBS", Path.Combine(root, "stubs"));
			Environment.SetEnvironmentVariable("WELMEVIO_DATA", Path.Combine(root, "data"));
			// The path climbs four directories from the test output folder to the examples folder.
			// File.Copy would throw if the target existed, but the new root rules that out.
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../examples/RsmExample/library.xml"), RsmModel.FilePath);
		}

		public void Dispose()
		{
			// The recursive delete removes the model copy, the log and anything else a test wrote.
			Directory.Delete(root, true);
		}

		private static RsmObject Stored(Guid id)
		{
			// Update is used here only to read: the delegate's return value is passed back. A null
			// kind searches without one, while other calls pass "Media" or "Pool".
			return RsmModel.Update(delegate(RsmModel model) { return model.Find(id, null); });
		}

		private string Log
		{
			// File.ReadAllText throws if nothing has been logged yet.
			get { return File.ReadAllText(Path.Combine(root, "data", "log.txt")); }
		}

		[Fact]
		public void ListsTheTapeDriveItsTapeAndPool()
		{
			TapeDrive[] drives = TapeDrive.GetTapeDrives();
			Assert.Single(drives);
			Assert.Equal("Tape0", drives[0].DeviceName);
			Assert.True(drives[0].IsPresent);
			Assert.Equal(NtmsDriveState.NTMS_DRIVESTATE_MOUNTED, drives[0].GetStatus());
			Assert.Equal(Id(1), drives[0].GetLibrary().Guid);
			Tape tape = drives[0].GetTapeInDrive();
			Assert.Equal("Tuesday", tape.Name);
			Assert.Equal("LTO Ultrium pool", tape.GetShortMediaPoolName());
			// The full name joins the parent pool and the child pool with a backslash.
			Assert.Equal("Backup\\LTO Ultrium pool", tape.GetFullMediaPoolName());
			Assert.Equal(new[] { Drive }, new RSMWrapper(true).GetAllFullTapeDrives());
			Assert.Equal(Monday, new RSMWrapper(true).GetPhysicalMediaBySlot(Slot1));
		}

		[Fact]
		public void DismountMountFreeAndEject()
		{
			TapeDrive drive = new TapeDrive(Drive);
			Tape tape = drive.GetTapeInDrive();
			Guid logicalMedia = tape.GetLogicalMedia()[0];

			// Dismounting returns 0 and stores Slot2 as Tuesday's location, so a later
			// GetTapeInDrive finds no tape and throws.
			Assert.Equal(0, drive.Dismount());
			Assert.Equal(Slot2, Stored(Tuesday).Location);
			Assert.Throws<RSMNoTapeInDriveException>(() => drive.GetTapeInDrive());

			Assert.Equal(0, new RSMWrapper(true).Mount(logicalMedia, Drive));
			Assert.Equal(Drive, Stored(Tuesday).Location);
			// Mounting Monday while Tuesday is already in the drive returns the nonzero code 170
			// instead of throwing.
			Assert.Equal(170, new RSMWrapper(true).Mount(new Tape(Monday).GetLogicalMedia()[0], Drive));

			// Freeing moves the tape into the FreeLto pool and leaves it with no logical media.
			Assert.Equal(0, tape.Free(600));
			Assert.Equal(FreeLto, Stored(Tuesday).Pool);
			Assert.Empty(tape.GetLogicalMedia());

			// After ejecting, the tape has an empty location and the drive reports dismounted.
			Assert.Equal(0, tape.Eject());
			Assert.Equal(Guid.Empty, Stored(Tuesday).Location);
			Assert.Equal(NtmsDriveState.NTMS_DRIVESTATE_DISMOUNTED, new TapeDrive(Drive).GetStatus());
		}

		[Fact]
		public void PrepareTapeLeavesItFreeAndOffline()
		{
			Assert.Equal(0, new TapeDrive(Drive).PrepareTape());
			RsmObject tape = Stored(Tuesday);
			Assert.Equal(FreeLto, tape.Pool);
			Assert.Equal(Guid.Empty, tape.Location);
			// RSM007 is the entry a timed-out wait logs (see WaitsEndWithTheLastRequest), so
			// preparing the tape finished without such a timeout.
			Assert.DoesNotContain("RSM007", Log);
		}

		[Fact]
		public void MissingDrivesAndTapesHaveTheirExceptions()
		{
			// Building a drive from a slot's GUID throws, and the exception carries code 4312.
			Assert.Equal(4312, Assert.Throws<RSMNoSuchTapeDriveException>(() => new TapeDrive(Slot1)).ErrorCode);
			new TapeDrive(Drive).Dismount();
			// On an empty drive, Eject, WriteMTFHeader and a second Dismount each report failure
			// through their return values. Only the Dismount failure is written to the log.
			Assert.Equal(-3, new TapeDrive(Drive).Eject());
			Assert.False(new TapeDrive(Drive).WriteMTFHeader("Tuesday", "weekly"));
			Assert.Equal(5023, new TapeDrive(Drive).Dismount());
			Assert.Contains("Dismount failed: ", Log);
			Assert.DoesNotContain("Eject failed: ", Log);

			RSMWrapper rsm = new RSMWrapper(true);
			// Unknown GUIDs give empty arrays rather than exceptions.
			Assert.Empty(rsm.GetDriveGuids(Guid.NewGuid()));
			Assert.Empty(rsm.GetMediaPoolChildren(Guid.NewGuid()));
		}

		[Fact]
		public void EjectFallsBackToTheToolByName()
		{
			// The Tape object keeps Monday's old id, and the model then gives Monday a new one.
			// The Eject call can no longer find the tape by id and has to use the command-line
			// tool, found by name through PATH.
			Tape tape = new Tape(Monday);
			RsmModel.Update(delegate(RsmModel model) { model.Find(Monday, "Media").Id = Guid.NewGuid(); return 0; });
			string path = Environment.GetEnvironmentVariable("PATH");
			Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/tools")) + Path.PathSeparator + path);
			try
			{
				Assert.Equal(0, tape.Eject());
			}
			finally
			{
				// PATH is process-wide, so it is restored even if the assertion throws.
				Environment.SetEnvironmentVariable("PATH", path);
			}
			Stopwatch waited = Stopwatch.StartNew();
			// Polls every 100 ms, for at most 20 seconds, because the tool may clear the location
			// only after Eject has returned.
			while (RsmModel.Update(delegate(RsmModel model) { return model.All("Media").Find(m => m.Name == "Monday").Location; }) != Guid.Empty && waited.ElapsedMilliseconds < 20000)
				System.Threading.Thread.Sleep(100);
			Assert.Equal(Guid.Empty, RsmModel.Update(delegate(RsmModel model) { return model.All("Media").Find(m => m.Name == "Monday").Location; }));
		}

		[Fact]
		public void ResultsThrowOnlyForLookups()
		{
			// A nonzero result throws only for lookups such as GetInfo and OpenSession. The same
			// code passed with Eject is accepted without an exception.
			NTMSErrorHandler.ResultHandler(0, CFunction.GetInfo);
			NTMSErrorHandler.ResultHandler(4312, CFunction.Eject);
			Assert.Equal(4312, Assert.Throws<RSMException>(() => NTMSErrorHandler.ResultHandler(4312, CFunction.GetInfo)).ErrorCode);
			Assert.Throws<RSMException>(() => NTMSErrorHandler.ResultHandler(-1, CFunction.OpenSession));
			// For Eject, a DllNotFoundException is absorbed; for Dismount, an RSMException is
			// thrown back out.
			NTMSErrorHandler.ExceptionHandler(CFunction.Eject, new DllNotFoundException("ntmsapi.dll"));
			Assert.Throws<RSMException>(() => NTMSErrorHandler.ExceptionHandler(CFunction.Dismount, new RSMException(4312, "gone")));
			Assert.Contains("Eject failed: ERROR_OBJECT_NOT_FOUND", Log);
		}

		[Fact]
		public void EnableDisableAndDoorReportRsmsResult()
		{
			RSMWrapper rsm = new RSMWrapper(true);
			Assert.Equal(0, new Tape(Spare).Disable());
			Assert.False(Stored(Spare).Enabled);
			Assert.Equal(0, new Tape(Spare).Enable());
			Assert.True(Stored(Spare).Enabled);
			Assert.Equal(0, rsm.DisableDrive(Drive));
			Assert.False(new TapeDrive(Drive).Enabled);
			// An unknown library gives 4312 as a return value, not as an exception.
			Assert.Equal(4312, rsm.DisableLibrary(Guid.NewGuid()));
			Assert.Equal(0, rsm.AccessLibraryDoor(Id(1)));
			Assert.Equal(1, Stored(Id(1)).DoorAccesses);
		}

		[Fact]
		public void PoolsAreNavigatedAmongSiblings()
		{
			RSMWrapper rsm = new RSMWrapper(true);
			// GetAllMediaPoolGuids counts all five pools, child pools included, while
			// GetMediaPools returns only the three top-level ones.
			Assert.Equal(5, rsm.GetAllMediaPoolGuids().Length);
			Assert.Equal(3, rsm.GetMediaPools().Length);
			MediaPoolNavigator navigator = new MediaPoolNavigator(Id(10));
			Assert.False(navigator.IsFreePool);
			// The navigator moves from pool Id(10) to FreeLto, its free sibling; Id(8) moves to
			// Id(7) in the same way.
			Assert.True(navigator.NavigateToParallelFree());
			Assert.Equal(FreeLto, navigator.CurrentGuid);
			Assert.True(navigator.IsFreePool);
			MediaPoolNavigator import = new MediaPoolNavigator(Id(8));
			Assert.True(import.NavigateToParallelFree());
			Assert.Equal(Id(7), import.CurrentGuid);
			// Once FreeLto is removed, Id(10) has no free sibling, so navigation fails and Free
			// returns 1.
			RsmModel.Update(delegate(RsmModel model) { model.Objects.Remove(model.Find(FreeLto, "Pool")); return 0; });
			Assert.False(new MediaPoolNavigator(Id(10)).NavigateToParallelFree());
			Assert.Equal(1, new Tape(Tuesday).Free(600));
			// Preparing the tape stops at the failed free, leaving it in the drive.
			Assert.Equal(1, new TapeDrive(Drive).PrepareTape());
			Assert.Equal(Drive, Stored(Tuesday).Location);
		}

		[Fact]
		public void WaitsEndWithTheLastRequest()
		{
			TapeDrive drive = new TapeDrive(Drive);
			// With nothing pending, the wait gives up after 600 ms, returns false and logs RSM007.
			Assert.False(drive.WaitForCompletion(600));
			Assert.Contains("RSM007", Log);
			System.Threading.Thread.Sleep(20);
			drive.Dismount();
			// The wait now returns true because a Dismount request exists to complete. The tape
			// has no request of its own, so its wait fails.
			Assert.True(drive.WaitForCompletion(5000));
			Assert.False(new Tape(Tuesday).WaitForCompletion(600));
		}

		[Fact]
		public void MtfHeaderIsWrittenToTheTape()
		{
			MTFHeader header = new MTFHeader();
			header.MediaName = "Tuesday";
			header.SoftwareName = RSMSession.APPLICATION_NAME;
			// The header is padded to the requested 1024-byte block.
			byte[] block = header.ToByteArray(1024);
			Assert.Equal(1024, block.Length);
			Assert.Equal("TAPE", System.Text.Encoding.ASCII.GetString(block, 0, 4));
			int checksum = 0;
			// XOR-ing the 26 little-endian 16-bit words in bytes 0 to 51 gives zero, as the header
			// checksum requires.
			for (int i = 0; i < 52; i += 2)
				checksum ^= block[i] | block[i + 1] << 8;
			Assert.Equal(0, checksum);
			// Bytes 68 and 70 hold the byte size and the offset of the media name, which is stored
			// as UTF-16.
			int size = BitConverter.ToUInt16(block, 68), offset = BitConverter.ToUInt16(block, 70);
			Assert.Equal("Tuesday", System.Text.Encoding.Unicode.GetString(block, offset, size));
			Assert.Equal(0, BitConverter.ToUInt16(block, 76));

			TapeDrive drive = new TapeDrive(Drive);
			Assert.True(drive.WriteMTFHeader("Tuesday", "weekly"));
			ulong capacity, used;
			Assert.True(drive.GetUsage(out capacity, out used));
			// Writing the header leaves 2 × 65536 = 131072 bytes used on a 64 MiB tape.
			Assert.Equal(2 * 65536UL, used);
			Assert.Equal(64UL * 1024 * 1024, capacity);
			Assert.True(drive.Retension());
		}
	}
}
