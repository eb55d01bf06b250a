/*
 * Wraps the RSM enumeration, information and media-operation calls in Calls behind Guid-based
 * methods for media pools, libraries, drives, physical and logical media, partitions and slots.
 * Every call uses the session handle read from RSMSession. Non-success result codes go to
 * NTMSErrorHandler.ResultHandler, and caught exceptions go to ExceptionHandler. Enumerations run
 * through the two GetGuids overloads, and lookups then fetch a per-object info struct by Guid and
 * filter on its fields. Operations that change the library stamp lastRequestTime, which
 * WaitForLastRequestCompletion later uses to poll the library's requests, so the wait must run on
 * the same instance that issued the operation.
 */
using System;
using System.Collections;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using WelmeVio.Logging;
using WelmeVio.Settings;
using WelmeVio.Globalization;
using WelmeVio.RSM.API;
using Exceptions = WelmeVio.RSM.Exceptions;

namespace WelmeVio.RSM
{
	/// <summary>
	/// Need to create a new one of these for each thread that uses this!!!
	/// </summary>
	[Serializable]
	[SettingContext("Dynamic text used when working with RSM, used mostly in event log messages")]
	public class RSMWrapper : LoggingBase, ILoggable {

		/// <summary>
		/// Each text below except WaitForRequestCompletionStartingText and the plain messages is
		/// passed to String.Format, so a localized replacement must keep its placeholders within
		/// the argument count its caller supplies, or the format call throws.
		/// </summary>
		[LocalizedSetting] static internal string NoTapeErrorText = "No physical media was found in the drive";
		[LocalizedSetting] static internal string MediaFoundInLocationText = "{0} found in: {1}";
		[LocalizedSetting] static internal string LocationFoundText = "Location found containing physical media {0}";
		[LocalizedSetting] static internal string MediaFoundInSlotText = "{0} found in slot: {1}";
		[LocalizedSetting] static internal string FullTapeDrivesText = "Drive {0} found in state {1}";
		[LocalizedSetting] static internal string NoMountedPartitionText = "Could not find mounted partition for {0}";
		[LocalizedSetting] static internal string CouldNotEjectDueToMountedPartition = "Could not find mounted partition needed to eject physical media {0}";
		[LocalizedSetting] static internal string NoTapeFoundToEject = "Could not find a tape to eject in drive: {0}";
		[LocalizedSetting] static internal string FoundPartForDeallocate = "Found partition {0} while deallocating media";
		[LocalizedSetting] static internal string FoundLogForDeallocate = "Found logical media {0} while deallocating media";
		[LocalizedSetting] static internal string getMediaPoolPathText = "Error finding full path for {0}";
		[LocalizedSetting] static internal string ErrorInventoryLibraryGuidEmptyText = "An empty Guid was passed to RSM for inventory";
		[LocalizedSetting] static internal string ErrorLibraryInventory = "Error calling Inventory on library {0}";
		[LocalizedSetting] static internal string StartingMountText = "Attempting to mount {0} to drive {1}...";
		[LocalizedSetting] static internal string AccessLibraryDoorText = "Attempting to access library door for {0}...";
		[LocalizedSetting] static internal string FullInventoryLibraryText = "Starting full inventory for Library {0}...";
		[LocalizedSetting] static internal string MoveTapeToMediaPoolText = "Moving tape {0} to media pool {1}...";
		[LocalizedSetting] static internal string WaitForRequestCompletionStartingText = "Waiting for library request to finish... last request time: ";
		[LocalizedSetting] static internal string WaitForRequestCompletionFinishingText = "...Library request finished";
		[LocalizedSetting] static internal string WaitForRequestCompletionTimedOutText = "Waiting time for library has exceeded the maximum wait time.  Library may not be responding";
		[LocalizedSetting] static internal string EnableObjectText = "Enabling {0}:{1}";
		[LocalizedSetting] static internal string DisableObjectText = "Disabling {0}:{1}";
		[LocalizedSetting] static internal string StartingInventoryText = "Starting inventory for {0}";
		[LocalizedSetting] static internal string FoundLibraryRequestText = "Found library request {0} in state {1}";
		[LocalizedSetting] static internal string ChildrenOfEmptyGuid = "Error - attempted to find child media pools of an empty Guid";

		/// <summary>
		/// Used only by the one-argument WaitForLastRequestCompletion overload, which polls every
		/// 500 ms, so this allows roughly 130 polls.
		/// </summary>
		internal const int MAX_WAIT_TIME = 65000; //maximum wait for library requests. Wait at about 1 minute, plus a little
		//wait forever if media is waiting to be loaded, or RSM could freeze
		private const int MOUNT_WAIT_TIME = -1;
		/// <summary>
		/// Limits only the buffer-growth loop in getMediaPoolPath; GetGuids has its own limit of
		/// 1000 attempts.
		/// </summary>
		private const int MAX_RETRIES = 50;

		/// <summary>
		/// The field initializers run before this body, so each text field already holds its
		/// default when StaticSettings.Load receives the type.
		/// </summary>
		static RSMWrapper() {
			StaticSettings.Load(typeof(RSMWrapper));
		}

		/// <summary>
		/// Set by each library-changing operation and read by WaitForLastRequestCompletion; it
		/// belongs to this instance, so a wait on another instance compares against a different
		/// time.
		/// </summary>
		private SYSTEMTIME lastRequestTime;
		private string applicationName;
		
		public RSMWrapper( bool defaultSession) {
            applicationName = RSMSession.ApplicationName;
		}

		~RSMWrapper() {
		}


		#region Private
		/// <summary>
		/// Read from RSMSession on every call rather than stored, so all instances share the
		/// session that RSMSession holds.
		/// </summary>
		private int SessionHandle {
			get { return RSMSession.SessionHandle; }
		}
		#endregion

		#region Media Pool Calls
		public Guid[] GetMediaPools() {
			return GetGuids(NtmsObjectsTypes.NTMS_MEDIA_POOL);
		}

		public Guid[] GetMediaPools(Guid lpContainerId) {
			return GetGuids(lpContainerId, NtmsObjectsTypes.NTMS_MEDIA_POOL);
		}

		/// <summary>
		/// The result includes mPoolGuid itself, because it lists the parent's children. A pool
		/// with no parent gets the container-less enumeration, which GetAllMediaPoolGuids also
		/// treats as the top-level pools. An empty Guid returns null rather than an empty array.
		/// </summary>
		public Guid[] GetMediaPoolSiblings(Guid mPoolGuid) {
			if (mPoolGuid == Guid.Empty) {
				return null;
			}
			Guid[] pools = null;
			MediaPoolInfo mPoolInfo = GetMediaPoolInfoByGuid(mPoolGuid);
			if (mPoolInfo.ParentGUID == Guid.Empty) {
				pools = GetMediaPools();
			} else {
				pools = GetMediaPools(mPoolInfo.ParentGUID);
			}
			return pools;
		}

		/// <summary>
		/// Top-level pools come first, then each top-level pool's descendants in depth-first order
		/// from GetMediaPoolChildren.
		/// </summary>
		public Guid[] GetAllMediaPoolGuids() {
			ArrayList pools = new ArrayList();
			//get the parents media pools
			Guid[] parents = GetMediaPools();

			pools.AddRange(parents);
			//get all the childern!
			foreach (Guid parent in parents) {
				pools.AddRange( GetMediaPoolChildren(parent) );
			}
			return GuidArrayFromArrayList(pools);
		}

		/// <summary>
		/// Recurses depth-first, so each child is followed directly by its own descendants. If A
		/// has children B and C, and B has child D, the result is [B, D, C]. A leaf pool ends the
		/// recursion with an empty array.
		/// </summary>
		public Guid[] GetMediaPoolChildren(Guid parentPool) {
			ArrayList pools = new ArrayList();
			if (parentPool == Guid.Empty) { LogError(ErrorLevel.Warning, LogCategory.GuidEmpty, ChildrenOfEmptyGuid); return null;} //shouldn't ever happen, but just in case
			
			Guid[] children = GetMediaPools(parentPool);
			if (children.Length == 0) {
				return new Guid[0];
			}
			
			foreach (Guid child in children) {
				pools.Add(child);
				pools.AddRange( GetMediaPoolChildren(child) );
			}
			return GuidArrayFromArrayList(pools);
		}
		#endregion

		#region Library Calls
		public Guid[] GetLibraryGuids() {
			return GetGuids(NtmsObjectsTypes.NTMS_LIBRARY);
		}

		/// <summary>
		/// Enumerates the drives of every library and returns the first library that lists
		/// driveGuid. It throws RSMException with ERROR_OBJECT_NOT_FOUND instead of returning an
		/// empty Guid.
		/// </summary>
		public Guid GetLibraryByDrive( Guid driveGuid ) {
			Guid[] libGuids = GetLibraryGuids();
			Guid[] driveGuids;
			foreach (Guid libGuid in libGuids) {
				driveGuids = GetDriveGuids(libGuid);
				foreach (Guid guid in driveGuids) {
					if (guid == driveGuid) {
						return libGuid;
					}
				}
			}
			throw new Exceptions.RSMException((int)APIErrors.ERROR_OBJECT_NOT_FOUND, "Library not found");
		}

		#region Library Requests
		public Guid[] GetLibRequests() {
			return GetGuids(NtmsObjectsTypes.NTMS_LIBREQUEST);
		}

		public Guid[] GetLibRequestsForLibrary(Guid libraryGuid) {
			return GetGuids(libraryGuid, NtmsObjectsTypes.NTMS_LIBREQUEST);
		}
		#endregion
		#endregion

		#region Physical Media Calls
		public Guid[] GetPhysicalMediaGuids() {
			return GetGuids(NtmsObjectsTypes.NTMS_PHYSICAL_MEDIA);
		}

		public Guid[] GetPhysicalMediaGuids(Guid lpContainerId) {
			return GetGuids(lpContainerId, NtmsObjectsTypes.NTMS_PHYSICAL_MEDIA);
		}

		/// <summary>
		/// Only media enumerated under the drive's own library are checked. The match is on the
		/// media's Location being the drive Guid. EjectByDrive relies on the ERROR_OBJECT_NOT_FOUND
		/// code thrown below to recognise an empty drive.
		/// </summary>
		public Guid GetPhysicalMediaByDrive(Guid driveGuid) {
			//get the drive by its guid
			DriveInfo driveInfo = GetDriveInfoByGuid(driveGuid);
			//get the library the drive is in by its guid
			Guid[] guids = GetGuids(driveInfo.Library, NtmsObjectsTypes.NTMS_PHYSICAL_MEDIA);
			//search all media until we find the media with a location of the drives guid
			foreach (Guid guid in guids) {
				PhysicalMediaInfo physInfo = GetPhysicalMediaInfoByGuid(guid);
				if (physInfo.Location == driveGuid) {
					return guid;
				}
			}
			LogDebug(NoTapeErrorText);
			throw new Exceptions.RSMException((int)APIErrors.ERROR_OBJECT_NOT_FOUND, "No tape found in drive");
		}

		/// <summary>
		/// Scans every physical media object and keeps those whose LocationType is a drive, logging
		/// the name and location of each one.
		/// </summary>
		public Guid[] GetPhysicalMediaInDrives() {
			ArrayList tapes = new ArrayList();
			Guid[] arrTapes = GetPhysicalMediaGuids();
			foreach (Guid tape in arrTapes) {
				PhysicalMediaInfo physInfo = GetPhysicalMediaInfoByGuid(tape);
				if (physInfo.LocationType == LocationTypes.NTMS_LOCATION_DRIVE) {
					LogEvent(EventLevel.Debug, String.Format(MediaFoundInLocationText, physInfo.SzName, physInfo.Location.ToString()));
					tapes.Add(tape);
				}
			}

			return GuidArrayFromArrayList(tapes);
		}

		/// <summary>
		/// Media with an empty Location are left out. Two media that report the same location both
		/// add it, so the result can hold repeats.
		/// </summary>
		public Guid[] GetAllPhysicalMediaLocations() {
			Guid[] tapes = GetPhysicalMediaGuids();
			ArrayList locations = new ArrayList();
			foreach (Guid tape in tapes) {
				PhysicalMediaInfo physInfo = GetPhysicalMediaInfoByGuid(tape);
				if (physInfo.Location != Guid.Empty) {
					LogEvent(EventLevel.Debug, String.Format(LocationFoundText, physInfo.Location.ToString()));
					locations.Add(physInfo.Location);
				}
			}
			return GuidArrayFromArrayList(locations);
		}

		/// <summary>
		/// Unlike GetPhysicalMediaByDrive, a miss here returns Guid.Empty instead of throwing, so
		/// callers must test the result.
		/// </summary>
		public Guid GetPhysicalMediaBySlot(Guid slotGuid) {
			Guid[] arrTapes = GetPhysicalMediaGuids();
			foreach (Guid tape in arrTapes) {
				PhysicalMediaInfo physInfo = GetPhysicalMediaInfoByGuid(tape);
				if (physInfo.Location == slotGuid) {
					LogEvent(EventLevel.Debug, String.Format(MediaFoundInSlotText, physInfo.SzName, slotGuid.ToString()));
					return tape;
				}
			}
			return new Guid();
		}
		#endregion

		#region Drive Calls
		public Guid[] GetDriveGuids() {
			return GetGuids(NtmsObjectsTypes.NTMS_DRIVE);
		}

		public Guid[] GetDriveGuids(Guid lpContainerId) {
			return GetGuids(lpContainerId, NtmsObjectsTypes.NTMS_DRIVE);
		}

		/// <summary>
		/// Each drive costs two info lookups: one for the drive and one for its drive type. Only
		/// types whose DeviceType is Tape are kept.
		/// </summary>
		public Guid[] GetAllTapeDrives() {
			ArrayList tapeDrives = new ArrayList();
			Guid[] drives = GetGuids(NtmsObjectsTypes.NTMS_DRIVE);
			DriveInfo driveInfo;
			DriveTypeInfo typeInfo;
			foreach (Guid driveGuid in drives) {
				//get the drive info by guid
				driveInfo = GetDriveInfoByGuid(driveGuid);
				//get the type of the drive by drive type guid
				typeInfo = GetDriveTypeInfoByGuid(driveInfo.DriveType);
				//check if the type of drive is DEVICE_TAPE
				if (typeInfo.DeviceType == DeviceType.Tape) {
					tapeDrives.Add(driveGuid);
				}
			}

			return GuidArrayFromArrayList(tapeDrives);
		}

		/// <summary>
		/// Fetches each tape drive's info a second time after GetAllTapeDrives. Only drives in the
		/// MOUNTED state count as full, and every drive's state is logged at debug level.
		/// </summary>
		public Guid[] GetAllFullTapeDrives() {
			Guid[] drives = GetAllTapeDrives();
			ArrayList fullTapeDrives = new ArrayList();
			DriveInfo driveInfo;

			foreach (Guid driveGuid in drives) {
				driveInfo = GetDriveInfoByGuid(driveGuid);
				LogEvent(EventLevel.Debug, String.Format(FullTapeDrivesText, driveInfo.SzName.ToString(), driveInfo.State.ToString()));
				if (driveInfo.State == NtmsDriveState.NTMS_DRIVESTATE_MOUNTED) {
					fullTapeDrives.Add(driveGuid);
				}
			}

			return GuidArrayFromArrayList(fullTapeDrives);
		}
		#endregion

		#region Partition Calls
		public Guid[] GetPartitionGuids(Guid lpContainerId) {
			return GetGuids(lpContainerId, NtmsObjectsTypes.NTMS_PARTITION);
		}

		/// <summary>
		/// An empty MountedPartition is logged as an Alert and returned as Guid.Empty.
		/// DismountByPhysicalMedia checks for that value.
		/// </summary>
		public Guid GetMountedPartitionByPMID(Guid PMIDGuid) {
			PhysicalMediaInfo pmInfo = GetPhysicalMediaInfoByGuid(PMIDGuid);
			if (pmInfo.MountedPartition != Guid.Empty) {
				return pmInfo.MountedPartition;
			}
			LogError(ErrorLevel.Alert, LogCategory.NoMountedPartitionFound, String.Format(NoMountedPartitionText, PMIDGuid.ToString())); 
			return Guid.Empty;
		}

		#endregion

		#region Logical Media Calls
		public Guid[] GetLogicalMediaGuids() {
			return GetGuids(NtmsObjectsTypes.NTMS_LOGICAL_MEDIA);
		}

		public Guid[] GetLogicalByPartition(Guid partGuid) {
			return GetGuids(partGuid, NtmsObjectsTypes.NTMS_LOGICAL_MEDIA);
		}
		#endregion

		#region Storage Slot Calls

		public Guid[] GetStorageSlotsByLibrary ( Guid libGuid ) {
			return GetGuids(libGuid, NtmsObjectsTypes.NTMS_STORAGESLOT);
		}
		#endregion

		/// <summary>
		/// Starts with room for one Guid and relies on the call writing the needed count into
		/// nCount when it returns ERROR_INSUFFICIENT_BUFFER. For a library with 3 drives, the first
		/// pass fails with a size of 1, and the second pass allocates 3 and succeeds. Any final
		/// non-success result, including giving up after 1000 passes, is reported and yields an
		/// empty array.
		/// </summary>
		public Guid[] GetGuids( Guid lpContainerId, NtmsObjectsTypes objectType ) {
			int i = 0;
			Guid[] lpDefinedContainers = null;
			int ret = 5;
			int nCount = 1;
			try {
				do { //run this loop until we succeed, or give up
					// A fresh array is needed each pass because the size may have changed in
					// nCount.
					lpDefinedContainers = new Guid[nCount];
					ret = Calls.EnumerateNtmsObject(SessionHandle, ref lpContainerId, lpDefinedContainers, ref nCount, objectType, 0);
					//if the buffer was too small, make it bigger next loop
					i ++;
 				} while ( ret == NtmsApiErrors.ERROR_INSUFFICIENT_BUFFER && i<1000);
				
			} catch (Exception ex) {
				NTMSErrorHandler.ExceptionHandler(CFunction.GetGuids, ex);
			}

			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.GetGuids);
				nCount = 0;
			}
			if (nCount == 0) {
				return new Guid[0]; 
			}
			return lpDefinedContainers;
		}

		/// <summary>
		/// Same buffer-growth loop as the overload above, but it passes IntPtr.Zero as the
		/// container, so the enumeration is not limited to one parent object.
		/// </summary>
		public Guid[] GetGuids( NtmsObjectsTypes objectType )
		{
			int i = 0;
			Guid[] lpDefinedContainers = null;
			int ret = NtmsApiErrors.NTMS_SUCCESS;
			int nCount = 1;
			try
			{

				// The handle is read once before the loop, so every retry uses the same session
				// handle.
				int handle = SessionHandle;
				do
				{ //run this loop until we succeed, or give up
					lpDefinedContainers = new Guid[nCount];
					ret = Calls.EnumerateNtmsObjectNull(handle, IntPtr.Zero, lpDefinedContainers, ref nCount,
					                                    objectType, 0);
					//if the buffer was too small, make it bigger next loop
					i++;
				} while (ret == NtmsApiErrors.ERROR_INSUFFICIENT_BUFFER && i < 1000);
			}
			catch (Exception ex)
			{
				NTMSErrorHandler.ExceptionHandler(CFunction.GetGuids, ex);
			}

			if (ret != NtmsApiErrors.NTMS_SUCCESS)
			{
				NTMSErrorHandler.ResultHandler(ret, CFunction.GetGuids);
				nCount = 0;
			}
			if (nCount == 0)
			{
				return new Guid[0];
			}
			return lpDefinedContainers;
		}

		#region Info Value Retrieval

		/// <summary>
		/// Every info lookup below follows this pattern. dwSize is set to the struct's marshalled
		/// size before the call, the call fills the struct through its ref parameter, and a failure
		/// is reported. If the handlers return, the struct is returned as it stands.
		/// </summary>
		public MediaPoolInfo GetMediaPoolInfoByGuid(Guid mPoolGuid) {
			MediaPoolInfo pInfo = new MediaPoolInfo();
			pInfo.dwSize = Marshal.SizeOf(pInfo);
			int ret = 5;
			try {
				ret = Calls.GetNtmsObjectInformation(SessionHandle, ref mPoolGuid, ref pInfo);
			} catch (Exception ex) {
				NTMSErrorHandler.ExceptionHandler(CFunction.GetInfo, ex);
			}
			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.GetInfo);
			}
			return pInfo;
		}

		public LibraryInfo GetLibraryInfoByGuid(Guid libraryGuid) {
			LibraryInfo lInfo = new LibraryInfo();
			lInfo.dwSize = Marshal.SizeOf(lInfo);
			int ret = 5;
			try {
				ret = Calls.GetNtmsObjectInformation(SessionHandle, ref libraryGuid, ref lInfo);
			} catch (Exception ex) {
				NTMSErrorHandler.ExceptionHandler(CFunction.GetInfo, ex);
			}
			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.GetInfo);
			}
			return lInfo;
		}

		public DriveInfo GetDriveInfoByGuid(Guid driveGuid) {
			DriveInfo dInfo = new DriveInfo();
			dInfo.dwSize = Marshal.SizeOf(dInfo);
			int ret = 5;
			try {
				ret = Calls.GetNtmsObjectInformation(SessionHandle, ref driveGuid, ref dInfo);
			} catch (Exception ex) {
				NTMSErrorHandler.ExceptionHandler(CFunction.GetInfo, ex);
			}
			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.GetInfo);
			}

			return dInfo;
		}

		public DriveTypeInfo GetDriveTypeInfoByGuid(Guid driveTypeGuid) {
			DriveTypeInfo dTypeInfo = new DriveTypeInfo();
			dTypeInfo.dwSize = Marshal.SizeOf(dTypeInfo);
			int ret = 5;
			try {
				ret = Calls.GetNtmsObjectInformation(SessionHandle, ref driveTypeGuid, ref dTypeInfo);
			} catch (Exception ex) {
				NTMSErrorHandler.ExceptionHandler(CFunction.GetInfo, ex);
			}
			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.GetInfo);
			}
			return dTypeInfo;
		}

		public PhysicalMediaInfo GetPhysicalMediaInfoByGuid(Guid physicalMediaGuid) {
			PhysicalMediaInfo pmInfo = new PhysicalMediaInfo();
			pmInfo.dwSize = Marshal.SizeOf(pmInfo);
			int ret = 5;
			try {
				ret = Calls.GetNtmsObjectInformation(SessionHandle, ref physicalMediaGuid, ref pmInfo);
			} catch (Exception ex) {
				NTMSErrorHandler.ExceptionHandler(CFunction.GetInfo, ex);
			}
			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.GetInfo);
			}
			return pmInfo;
		}

		public PartitionInfo GetPartitionInfoByGuid(Guid partitionGuid) {
			PartitionInfo pInfo = new PartitionInfo();
			pInfo.dwSize = Marshal.SizeOf(pInfo);
			int ret = 5;
			try {
				ret = Calls.GetNtmsObjectInformation(SessionHandle, ref partitionGuid, ref pInfo);
			} catch (Exception ex) {
				NTMSErrorHandler.ExceptionHandler(CFunction.GetInfo, ex);
			}
			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.GetInfo);
			}
			return pInfo;
		}

		public MediaTypeInfo GetMediaTypeInfoByGuid(Guid mediaTypeGuid) {
			MediaTypeInfo mtInfo = new MediaTypeInfo();
			mtInfo.dwSize = Marshal.SizeOf(mtInfo);
			int ret = 5;
			try {
				ret = Calls.GetNtmsObjectInformation(SessionHandle, ref mediaTypeGuid, ref mtInfo);
			} catch (Exception ex) {
				NTMSErrorHandler.ExceptionHandler(CFunction.GetInfo, ex);
			}
			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.GetInfo);
			}
			return mtInfo;
		}

		public LibRequestInfo GetLibRequestInfoByGuid(Guid libRequestGuid) {
			LibRequestInfo libReqInfo = new LibRequestInfo();
			libReqInfo.dwSize = Marshal.SizeOf(libReqInfo);
			int ret = 5;
			try {
				ret = Calls.GetNtmsObjectInformation(SessionHandle, ref libRequestGuid, ref libReqInfo);
			} catch (Exception ex) {
				NTMSErrorHandler.ExceptionHandler(CFunction.GetInfo, ex);
			}
			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.GetInfo);
			}
			return libReqInfo;
		}

		public SlotInfo GetSlotInfoByGuid(Guid slotGuid) {
			SlotInfo sInfo = new SlotInfo();
			sInfo.dwSize = Marshal.SizeOf(sInfo);
			int ret = 5;
			try {
				ret = Calls.GetNtmsObjectInformation(SessionHandle, ref slotGuid, ref sInfo);
			} catch (Exception ex) {
				NTMSErrorHandler.ExceptionHandler(CFunction.GetInfo, ex);
			}
			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.GetInfo);
			}
			return sInfo;
		}

		#endregion

		#region General Tape Operation Calls

		/// <summary>
		/// Accepts only a physical media Guid or a drive Guid; any other object type returns -2
		/// without calling RSM.
		/// </summary>
		public int DismountTape(Guid guid, NtmsObjectsTypes guidType) {
			if (guidType == NtmsObjectsTypes.NTMS_PHYSICAL_MEDIA) {
				return DismountByPhysicalMedia(guid);
			}
			if (guidType == NtmsObjectsTypes.NTMS_DRIVE) {
				return DismountByDrive(guid);
			}
			return -2;
		}

		/// <summary>
		/// When the media has no mounted partition, a warning is logged on top of the Alert from
		/// GetMountedPartitionByPMID, and the result is treated as success, so nothing is reported
		/// as a failure.
		/// </summary>
		private int DismountByPhysicalMedia(Guid PMIDGuid) {

			lastRequestTime = GetCurrentSystemTime();
			int ret = -2;
			Guid mountedPartition = new Guid();
			try {
				mountedPartition = GetMountedPartitionByPMID(PMIDGuid);
				if (mountedPartition != Guid.Empty) {
					ret = Calls.DismountNtmsMedia(SessionHandle, ref mountedPartition, 1, 2);
				} else {
					LogError(ErrorLevel.Warning, LogCategory.NoMountedPartitionFound, string.Format(CouldNotEjectDueToMountedPartition, PMIDGuid.ToString())); 
					ret = NtmsApiErrors.NTMS_SUCCESS;
				}
			} catch (Exception ex) {
				NTMSErrorHandler.ExceptionHandler(CFunction.Dismount, ex);
			}
			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.Dismount);
			}

			return ret;
		}

		/// <summary>
		/// Dismounts whatever is in the drive by the drive's Guid, without looking up the media
		/// first.
		/// </summary>
		private int DismountByDrive(Guid driveGuid) {
			lastRequestTime = GetCurrentSystemTime();
			int ret = -2;
			try {
				ret = Calls.DismountNtmsDrive(SessionHandle, ref driveGuid);
			} catch (Exception ex) {
				NTMSErrorHandler.ExceptionHandler(CFunction.Dismount, ex);
			}

			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.Dismount);
			}
			return ret;
		}

		/// <summary>
		/// Same dispatch as DismountTape: -2 for an unsupported object type.
		/// </summary>
		public int EjectTape(Guid guid, NtmsObjectsTypes guidType) {
			if (guidType == NtmsObjectsTypes.NTMS_PHYSICAL_MEDIA) {
				return EjectByPhysicalMedia(guid);
			}
			if (guidType == NtmsObjectsTypes.NTMS_DRIVE) {
				return EjectByDrive(guid);
			}
			return -2;
		}

		/// <summary>
		/// moveTo stays an empty Guid when it is passed, and no target slot is chosen here.
		/// </summary>
		private int EjectByPhysicalMedia(Guid physicalGuid) {
			lastRequestTime = GetCurrentSystemTime();
			int ret = -2;
			Guid moveTo = new Guid();
			try {
				//eject the standard way
				ret = Calls.EjectNtmsMedia(SessionHandle, ref physicalGuid, ref moveTo, 0);
			} catch (Exception ex) {
				NTMSErrorHandler.ExceptionHandler(CFunction.Eject, ex);
			}
			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.Eject);
			}
			return ret;
		}

		/// <summary>
		/// Does not stamp lastRequestTime itself; EjectByPhysicalMedia does that once a tape is
		/// found. An RSMException with any other error code, and any other exception type, leaves
		/// this method.
		/// </summary>
		private int EjectByDrive(Guid driveGuid) {

			Guid tape = new Guid();
			//first get the tape inside the drive!
			try {
				tape = GetPhysicalMediaByDrive(driveGuid);
			} catch (Exceptions.RSMException ex) {
				// An empty drive throws ERROR_OBJECT_NOT_FOUND, which leaves tape empty.
				if (ex.ErrorCode != (int)APIErrors.ERROR_OBJECT_NOT_FOUND) {
					throw;
				}
			}
			if (tape == Guid.Empty) {
				LogError(ErrorLevel.Alert, LogCategory.WarningNoTapeFoundInDriveToEject, string.Format(NoTapeFoundToEject, driveGuid.ToString()));
				// -3 separates an empty drive from the -2 that means an unsupported object type or
				// a call that never ran.
				return -3;
			}
			return EjectByPhysicalMedia(tape);
		}

		/// <summary>
		/// Use the RSM command line, the RSM API doesn't have the functionality I need.
		/// Returns Start() bool value.
		/// </summary>
		/// <param name="tapeName"></param>
		/// <returns></returns>
		public bool EjectTape(string tapeName) {
			//need to use the command line
			lastRequestTime = GetCurrentSystemTime();

			// The result only says whether the process started. The method does not wait for the
			// process to exit, and the eject outcome is not checked.
			bool ret = false;
			try {
				// Disposing the Process object releases the handle only; the started process keeps
				// running.
				using (Process p = new Process()) {
					p.EnableRaisingEvents = false;
					p.StartInfo.FileName = "RSM";
					//don't add a t after the /p or it will move the media to the assigned pool
					p.StartInfo.Arguments = "Eject /pf\"" + (tapeName ?? "").Replace("\"", "") + "\"";
					ret = p.Start();
				}
			} catch (Exception ex) {
				NTMSErrorHandler.ExceptionHandler(CFunction.Eject, ex);
			}
			if (ret == false ) {
				NTMSErrorHandler.ResultHandler(1, CFunction.Eject);
			}
			return ret;
		}

		public int DeallocateLogicalMedia(Guid lmGuid) {
			lastRequestTime = GetCurrentSystemTime();
			int ret = -2;
			try {
				ret = Calls.DeallocateNtmsMedia(SessionHandle, ref lmGuid, 0);
			} catch (Exception ex) {
				NTMSErrorHandler.ExceptionHandler(CFunction.Deallocate, ex);
			}
			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.Deallocate);
			}
			return ret;
		}

		/// <summary>
		/// Walks the media's partitions, then each partition's logical media, and deallocates every
		/// non-empty one. It returns the result of the last deallocation, or -2 when none was
		/// found, so an earlier failure can be hidden by a later success.
		/// </summary>
		public int DeallocateByPMID(Guid physicalGuid) {
			int ret = -2;
			Guid[] guids = GetPartitionGuids(physicalGuid);
			Guid[] lmGuids;
			foreach (Guid guid in guids) {
				LogDebug(String.Format(FoundPartForDeallocate, guid.ToString()));
				lmGuids = GetLogicalByPartition(guid);
				foreach (Guid lm in lmGuids) {
					if (lm != Guid.Empty) {
						LogDebug(String.Format(FoundLogForDeallocate, lm.ToString()));
						ret = DeallocateLogicalMedia(lm);
					}
				}
			}
			return ret;
		}

		#endregion

		/// <summary>
		/// The options make an offline media report an error, and MOUNT_WAIT_TIME lets the call
		/// block with no limit.
		/// </summary>
		public int Mount(Guid logicalGuid, Guid driveGuid) {
			lastRequestTime = GetCurrentSystemTime();
			int ret = -2;
			try {			
				LogEvent(EventLevel.Debug, string.Format(StartingMountText, logicalGuid, driveGuid));
				ret = Calls.MountNtmsMedia(SessionHandle, ref logicalGuid, ref driveGuid, 1, NtmsMountOptions.NTMS_MOUNT_ERROR_OFFLINE, NtmsMountPriority.NTMS_PRIORITY_DEFAULT, MOUNT_WAIT_TIME, IntPtr.Zero);
			} catch (Exception ex) {
				NTMSErrorHandler.ExceptionHandler(CFunction.Mount, ex);
			}
			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.Mount);
			}
			return ret;
		}

		/// <summary>
		/// The inventory method passed here is the fast one.
		/// </summary>
		public int AccessLibraryDoor(Guid libraryGuid) {
			
			lastRequestTime = GetCurrentSystemTime();
			int ret = -2;
			try {
				LogEvent(EventLevel.Debug, String.Format(AccessLibraryDoorText, libraryGuid.ToString()));
				ret = Calls.AccessNtmsLibraryDoor(SessionHandle, ref libraryGuid, NtmsInventoryMethod.NTMS_INVENTORY_FAST);
			} catch (Exception ex) {
				NTMSErrorHandler.ExceptionHandler(CFunction.AccessDoor, ex);
			}
			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.AccessDoor);
			}
			return ret;
		}

		/// <summary>
		/// Each pass allocates an ANSI buffer of strLength bytes: strLength-1 placeholder
		/// characters plus the terminator. The loop relies on the call writing the needed size back
		/// into strLength. If the path needs 20 bytes, the 1-byte first pass fails and the second
		/// pass allocates 19 characters plus the terminator. The loop stops after MAX_RETRIES
		/// passes.
		/// </summary>
		public string getMediaPoolPath(Guid mPoolGuid) {
			int strLength = 1;
			string outStr = "";
			int ret = -2;
			int i = 0;
			try {
				do {
					i++;
					string x = new string('x', strLength-1);
					IntPtr pstr=Marshal.StringToHGlobalAnsi(x);
					ret = Calls.GetNtmsMediaPoolName(SessionHandle, ref mPoolGuid, pstr, ref strLength);
					outStr = Marshal.PtrToStringAnsi(pstr);
					Marshal.FreeHGlobal(pstr);
				} while (ret == NtmsApiErrors.ERROR_INSUFFICIENT_BUFFER && i<MAX_RETRIES );
			} catch (Exception ex) {
				// Exceptions here are logged directly rather than passed to
				// NTMSErrorHandler.ExceptionHandler, so the method goes on to report ret and
				// return outStr.
				LogError(ErrorLevel.Warning, LogCategory.ErrorMediaPoolPath, string.Format(getMediaPoolPathText, mPoolGuid.ToString()), ex);
				
			}
			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.GetMediaPoolName);
			}
			return outStr;
		}


		/// <summary>
		/// An empty Guid is only logged, so ret stays -2 and is still reported through
		/// ResultHandler. Exceptions are logged rather than handed to ExceptionHandler.
		/// </summary>
		public int InventoryLibrary(Guid libGuid) {
			lastRequestTime = GetCurrentSystemTime();

			int ret = -2;
			try {
				if (libGuid != Guid.Empty) {
					LogEvent(EventLevel.Information, String.Format(StartingInventoryText, libGuid.ToString()));
					ret = Calls.InventoryNtmsLibrary(SessionHandle, ref libGuid, NtmsInventoryMethod.NTMS_INVENTORY_DEFAULT);
				} else {
					LogError(ErrorLevel.Warning, LogCategory.ErrorInventoryLibraryGuidEmpty, ErrorInventoryLibraryGuidEmptyText);
				}
			} catch (Exception ex) {
				LogError(ErrorLevel.Warning, LogCategory.ErrorInventoryLibraryGuid, String.Format(ErrorLibraryInventory, libGuid.ToString()), ex);
			}
			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.Inventory);
			}
			return ret;
		}

		/// <summary>
		/// Unlike InventoryLibrary, there is no try/catch here, so an exception from the call
		/// leaves this method. An empty Guid is reported as -2 without a log entry.
		/// </summary>
		public int FullInventoryLibrary(Guid libGuid) {
			lastRequestTime = GetCurrentSystemTime();

			int ret = -2;
			if (libGuid != Guid.Empty) {
				LogEvent(EventLevel.Debug, string.Format(FullInventoryLibraryText, libGuid.ToString()));
				ret = Calls.InventoryNtmsLibrary(SessionHandle, ref libGuid, NtmsInventoryMethod.NTMS_INVENTORY_OMID);
			}
			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.Inventory);
			}
			return ret;
		}

		public int MoveTapeToMediaPool(Guid physicalGuid, Guid mpoolGuid) {
			lastRequestTime = GetCurrentSystemTime();

			int ret = -2;
			try {
				LogEvent(EventLevel.Debug, String.Format(MoveTapeToMediaPoolText, physicalGuid.ToString(), mpoolGuid.ToString()));
				ret = Calls.MoveToNtmsMediaPool(SessionHandle, ref physicalGuid, ref mpoolGuid);
			} catch (Exception ex) {
				NTMSErrorHandler.ExceptionHandler(CFunction.MoveToPool, ex);
			}
			if (ret != NtmsApiErrors.NTMS_SUCCESS) {
				NTMSErrorHandler.ResultHandler(ret, CFunction.MoveToPool);
			}
			return ret;
		}

		public bool WaitForLastRequestCompletion( Guid libraryGuid) {
			return WaitForLastRequestCompletion(MAX_WAIT_TIME, libraryGuid);
		}

		/// <summary>
		/// Each pass fetches the library's requests, sleeps 500 ms, then looks for requests created
		/// at or after lastRequestTime. Finding one marks the wait complete, and any such request
		/// still in progress keeps the loop going. If no matching request ever appears, for example
		/// because it finished and vanished before the first poll, the loop runs until the time
		/// limit and returns false.
		/// </summary>
		public bool WaitForLastRequestCompletion(int waitTimeMS, Guid libraryGuid) {
			bool complete = false;
			bool requestMatch = false;
			LogDebug(WaitForRequestCompletionStartingText + lastRequestTime.ToString());
			DateTime startTime = DateTimeEx.Now;
			TimeSpan timeElapsed;
			do {
				// The request list is read before the sleep, so a request that appears during the
				// sleep is seen on the next pass.
				Guid[] guids = GetLibRequestsForLibrary(libraryGuid);
				requestMatch = false;
				//loop until we at least give up on getting the request we want
				System.Threading.Thread.Sleep( 500 );
				
				timeElapsed = DateTimeEx.Now - startTime; 

				foreach (Guid guid in guids) {
					try {
						LibRequestInfo info = GetLibRequestInfoByGuid(guid);
						
						// lastRequestTime is built from DateTimeEx.UtcNow, and info.created is
						// compared with it field by field with no conversion.
						if (IsSystemTimeAfterOrSame(info.created, lastRequestTime)) {
							//the request was created at or after our last request time
							complete = true;
							if (info.IsInProgress) {
								//the request is still running, keep waiting
								requestMatch = true;
							}
						}
					} catch {
						//request totally gone
					}
				}
			} while ( timeElapsed.TotalMilliseconds < waitTimeMS && (requestMatch || !complete));
			//don't exceed some set wait limit
			
			if (timeElapsed.TotalMilliseconds >= waitTimeMS) {
				LogError(ErrorLevel.Alert, LogCategory.ErrorLibraryWaitTimedOut, WaitForRequestCompletionTimedOutText);
				return false;
			}
			LogDebug(WaitForRequestCompletionFinishingText);
			return true;
		}

		#region Enable / Disable calls

		/// <summary>
		/// There is no try/catch here, so call exceptions leave this method. ResultHandler is
		/// called even on success, unlike the other wrappers that call it only on failure.
		/// </summary>
		private int EnableObject(Guid objGuid, NtmsObjectsTypes type) {
			LogEvent(EventLevel.Debug, String.Format(EnableObjectText, type.ToString(), objGuid.ToString()));
			int ret = Calls.EnableNtmsObject(SessionHandle, type, ref objGuid);
			NTMSErrorHandler.ResultHandler(ret, CFunction.Enable);
			return ret;
		}

		private int DisableObject(Guid objGuid, NtmsObjectsTypes type) {
			LogEvent(EventLevel.Debug, String.Format(DisableObjectText, type.ToString(), objGuid.ToString()));
			int ret = Calls.DisableNtmsObject(SessionHandle, type, ref objGuid);
			NTMSErrorHandler.ResultHandler(ret, CFunction.Disable);
			return ret;
		}

		public int EnableTape(Guid physicalGuid) {
			return EnableObject(physicalGuid, NtmsObjectsTypes.NTMS_PHYSICAL_MEDIA);
		}

		public int DisableTape(Guid physicalGuid) {
			return DisableObject(physicalGuid, NtmsObjectsTypes.NTMS_PHYSICAL_MEDIA);
		}

		public int EnableLibrary(Guid libGuid) {
			return EnableObject(libGuid, NtmsObjectsTypes.NTMS_LIBRARY);
		}

		public int DisableLibrary(Guid libGuid) {
			return DisableObject(libGuid, NtmsObjectsTypes.NTMS_LIBRARY);
		}

		public int EnableDrive(Guid driGuid) {
			return EnableObject(driGuid, NtmsObjectsTypes.NTMS_DRIVE);
		}

		public int DisableDrive(Guid driGuid) {
			return DisableObject(driGuid, NtmsObjectsTypes.NTMS_DRIVE);
		}

		#endregion

		#region Private support methods
		/// <summary>
		/// Helper method, because can't pass an array list in calls self, results into a dynamic structure of some kind
		/// </summary>
		private Guid[] GuidArrayFromArrayList(ArrayList oArray) {
			// ToArray(typeof(Guid)) throws InvalidCastException if the list holds anything but
			// Guids; an empty list gives an empty array.
			return (oArray.ToArray(typeof(Guid))) as Guid[];
		}

		/// <summary>
		/// Compares field by field from year down to milliseconds, and the first field that differs
		/// decides. For 10:05:03.200 against 10:05:03.150, everything matches down to seconds, and
		/// 200 &gt; 150 returns true. Equal times also return true, and wDayOfWeek is not compared.
		/// </summary>
		private bool IsSystemTimeAfterOrSame(SYSTEMTIME time1, SYSTEMTIME time2) {

			//return true if time1 is greater than or equal to time2, otherwise false

			if (time1.wYear != time2.wYear) {
				if ( time1.wYear > time2.wYear ) {
					return true;
				} else {
					return false;
				}
			}

			if (time1.wMonth != time2.wMonth) {
				if ( time1.wMonth > time2.wMonth ) {
					return true;
				} else {
					return false;
				}
			}

			if (time1.wDay != time2.wDay) {
				if ( time1.wDay > time2.wDay ) {
					return true;
				} else {
					return false;
				}
			}

			if (time1.wHour != time2.wHour) {
				if ( time1.wHour > time2.wHour ) {
					return true;
				} else {
					return false;
				}
			}

			if (time1.wMinute != time2.wMinute) {
				if ( time1.wMinute > time2.wMinute ) {
					return true;
				} else {
					return false;
				}
			}

			if (time1.wSecond != time2.wSecond) {
				if ( time1.wSecond > time2.wSecond ) {
					return true;
				} else {
					return false;
				}
			}

			if (time1.wMilliseconds != time2.wMilliseconds) {
				if ( time1.wMilliseconds > time2.wMilliseconds ) {
					return true;
				} else {
					return false;
				}
			}

			return true;          
		}

		/// <summary>
		/// Stamps are in UTC, which is the basis WaitForLastRequestCompletion compares request
		/// creation times against.
		/// </summary>
		private SYSTEMTIME GetCurrentSystemTime() {
			return new SYSTEMTIME( DateTimeEx.UtcNow);

		}

		#endregion


		public RSMLC LogCategory
		{
			get { return thisLogCategory; }
		}
		/// <summary>
		/// A new RSMLC is created on every read, so callers never share one category instance.
		/// </summary>
		static RSMLC thisLogCategory { get { return new RSMLC();} }
		/// <summary>
		/// The explicit interface member lets ILoggable callers get the same category typed as
		/// ILogCategory.
		/// </summary>
		ILogCategory ILoggable.LogCategory
		{
			get { return LogCategory; }
		}
		
	}
}
