/*
 * Enum types holding the numeric constants exchanged with the native RSM layer: object kinds
 * passed to eject, dismount and GUID lookups, state codes read back from drive and media info,
 * option flags, request states, and the return codes checked against RSMException.ErrorCode. The
 * types carry no behaviour. Callers cast them to and from int, so each member's number, not its
 * name, is what must stay fixed.
 */
using System;

using WelmeVio.Logging;
using WelmeVio.Exceptions;

using WelmeVio.RSM.Exceptions;

namespace WelmeVio.RSM.API
{
  #region Enums



  /// <summary>
  /// Selects the object kind an RSM call acts on. Tape.Eject passes NTMS_PHYSICAL_MEDIA,
  /// TapeDrive.Eject and Dismount pass NTMS_DRIVE, and partition lookups for a tape pass
  /// NTMS_PARTITION.
  /// </summary>
  public enum NtmsObjectsTypes
  {
    NTMS_UNKNOWN               = 0,
    NTMS_OBJECTNTMS_OBJECT     = 0x00000001,
    NTMS_CHANGER               = 0x00000002,
    NTMS_CHANGER_TYPE          = 0x00000003,
    NTMS_COMPUTER              = 0x00000004,
    NTMS_DRIVE                 = 0x00000005,
    NTMS_DRIVE_TYPE            = 0x00000006,
    NTMS_IEDOOR                = 0x00000007,
    NTMS_IEPORT                = 0x00000008,
    NTMS_LIBRARY               = 0x00000009,
    NTMS_LIBREQUEST            = 0x0000000a,
    NTMS_LOGICAL_MEDIA         = 0x0000000b,
    NTMS_MEDIA_POOL            = 0x0000000c,
    NTMS_MEDIA_TYPE            = 0x0000000d,
    NTMS_PARTITION             = 0x0000000e,
    NTMS_PHYSICAL_MEDIA        = 0x0000000f,
    NTMS_STORAGESLOT           = 0x00000010,
    NTMS_OPREQUEST             = 0x00000011,
    NTMS_UI_DESTINATION        = 0x00000012
  }

  /// <summary>
  /// Numbered independently of NtmsObjectsTypes. NTMS_DRIVE matches (5), but NTMS_STORAGESLOT is 0
  /// here and 0x10 there, and NTMS_IEPORT is 12 here and 8 there, so values must not be cast
  /// between the two enums.
  /// </summary>
  public enum LocationType
  {
    NTMS_STORAGESLOT = 0,
    NTMS_DRIVE = 5,
    NTMS_IEPORT = 12
  }


  public enum NtmsEjectOperation
  {
    NTMS_EJECT_START   = 0,
    NTMS_EJECT_STOP    = 1,
    NTMS_EJECT_QUEUE   = 2,
    NTMS_EJECT_FORCE   = 3,
    NTMS_EJECT_IMMEDIATE = 4,
    NTMS_EJECT_ASK_USER  = 5
  }


  public enum NtmsInjectOperation
  {
    NTMS_INJECT_START     = 0,
    NTMS_INJECT_STOP      = 1,
    NTMS_INJECT_RETRACT   = 2,
    NTMS_INJECT_STARTMANY = 3
  }


  public enum CFunction : int
  {
    Eject       = 0,
    Mount       = 1,
    Dismount    = 2,
    OpenSession = 3,
    CloseSession = 4,
    GetGuids    = 5,
    AccessDoor  = 6,
    Inventory   = 7,
    Deallocate  = 8,
    MoveToPool  = 9,
    Enable      = 10,
    Disable     = 11,
    GetInfo     = 12,
    GetMediaPoolName = 13
  }


  /// <summary>
  /// TapeDrive.IsPresent counts both NTMS_READY and NTMS_NEEDS_SERVICE as present, so only
  /// NTMS_NOT_PRESENT or an unlisted value makes it false.
  /// </summary>
  public enum OperationalState
  {
    NTMS_READY         = 0,
    NTMS_NEEDS_SERVICE = 0x00000014,
    NTMS_NOT_PRESENT   = 0x00000015
  }



  public enum PoolTypeEnum : int
  {
    pteUnknown = 0,
    pteScratch = 1,
    pteForeign = 2,
    pteImport = 3,
    pteApplication = 1000
  }


  public enum NtmsDismountOptions
  {
    NTMS_DISMOUNT_DEFERRED = 1
  }


  public enum NtmsInventoryMethod
  {
    NTMS_INVENTORY_NONE    = 0,
    NTMS_INVENTORY_FAST    = 1,
    NTMS_INVENTORY_OMID    = 2,
    NTMS_INVENTORY_DEFAULT = 3,
    NTMS_INVENTORY_SLOT    = 4,
    NTMS_INVENTORY_STOP    = 5,
    NTMS_INVENTORY_MAX     = 6
  }


  public enum LibRequestState : int
  {
    NTMS_LM_QUEUED   = 0,
    NTMS_LM_INPROCESS= 1,
    NTMS_LM_PASSED   = 2,
    NTMS_LM_FAILED   = 3,
    NTMS_LM_INVALID  = 4,
    NTMS_LM_WAITING  = 5,
    NTMS_LM_DEFFERED = 6,
  }


  /// <summary>
  /// Values 3 and 4 are not declared. TapeDrive.GetStatus returns this from drive info cached at
  /// construction, so it stays stale until RefreshInfo reloads it.
  /// </summary>
  public enum NtmsDriveState : int
  {
    NTMS_DRIVESTATE_DISMOUNTED = 0,
    NTMS_DRIVESTATE_MOUNTED = 1,
    NTMS_DRIVESTATE_LOADED = 2,
    NTMS_DRIVESTATE_UNLOADED = 5,
    NTMS_DRIVESTATE_BEING_CLEANED = 6,
    NTMS_DRIVESTATE_DISMOUNTABLE = 7
  }


  public enum NtmsSlotState : int
  {
    NTMS_SLOTSTATE_UNKNOWN        = 0,
    NTMS_SLOTSTATE_FULL           = 1,
    NTMS_SLOTSTATE_EMPTY          = 2,
    NTMS_SLOTSTATE_NOTPRESENT     = 3,
    NTMS_SLOTSTATE_NEEDSINVENTORY = 4
  }


  public enum NtmsCreateOptions
  {
    NTMS_OPEN_EXISTING = 0x1,
    NTMS_CREATE_NEW = 0x2,
    NTMS_OPEN_ALWAYS = 0x3
  }


  public enum NtmsAllocateOptions
  {
    NTMS_ALLOCATE_NEW   = 0x00000001,
    NTMS_ALLOCATE_NEXT  = 0x00000002,
    NTMS_ALLOCATE_ERROR_IF_UNAVAILABLE = 0x00000004
  }

  /// <summary>
  /// Members combine with |, e.g. NTMS_MOUNT_READ | NTMS_MOUNT_WRITE is 0x3. Two pairs of names
  /// share a bit (0x4 and 0x8), so each pair is interchangeable and either name may be printed.
  /// </summary>
  [Flags]
  public enum NtmsMountOptions
  {
    NTMS_MOUNT_READ                 = 0x00000001,
    NTMS_MOUNT_WRITE                = 0x00000002,
    NTMS_MOUNT_ERROR_NOT_AVAILABLE  = 0x00000004,
    NTMS_MOUNT_ERROR_IF_UNAVAILABLE = 0x00000004,
    NTMS_MOUNT_ERROR_OFFLINE        = 0x00000008,
    NTMS_MOUNT_ERROR_IF_OFFLINE     = 0x00000008,
    NTMS_MOUNT_SPECIFIC_DRIVE       = 0x00000010,
    NTMS_MOUNT_NOWAIT               = 0x00000020
  }


  public enum NtmsLibraryType
  {
    NTMS_LIBRARYTYPE_UNKNOWN    = 0x00000000,
    NTMS_LIBRARYTYPE_OFFLINE    = 0x00000001,
    NTMS_LIBRARYTYPE_ONLINE     = 0x00000002,
    NTMS_LIBRARYTYPE_STANDALONE = 0x00000003
  }


  /// <summary>
  /// Priorities run from -15 to 15. NTMS_PRIORITY_DEFAULT and NTMS_PRIORITY_NORMAL are both 0 and
  /// compare equal.
  /// </summary>
  public enum NtmsMountPriority
  {
    NTMS_PRIORITY_DEFAULT = 0,
    NTMS_PRIORITY_HIGHEST = 15,
    NTMS_PRIORITY_HIGH    = 8,
    NTMS_PRIORITY_NORMAL  = 0,
    NTMS_PRIORITY_LOW     = -8,
    NTMS_PRIORITY_LOWEST  = -15
  }


  /// <summary>
  ///     Directly maps to all the MS RSM API error codes.
  /// </summary>
  public enum APIErrors : int
  {
    INVALID_HANDLE_VALUE       = -1,
    ERROR_INVALID_PARAMETER    = 87,
    ERROR_INSUFFICIENT_BUFFER  = 122,
    ERROR_INVALID_HANDLE       = 6,
    ERROR_NOT_ENOUGH_MEMORY    = 8,
    ERROR_BAD_FORMAT           = 11,
    /// <summary>
    /// Success is 0. Tape.Eject treats any nonzero result of the GUID eject as failure and retries
    /// by name.
    /// </summary>
    ERROR_SUCCESS              = 0,
    /// <summary>
    /// TapeDrive turns this code into a narrower exception for each call: no such drive when
    /// loading drive info, no tape in drive when looking up the mounted media, and no such library
    /// when resolving the drive's library. Every other code is rethrown unchanged.
    /// </summary>
    ERROR_OBJECT_NOT_FOUND     = 4312,
    ERROR_ACCESS_DENIED        = 5,
    ERROR_BUSY                 = 170,
    ERROR_DATABASE_FAILURE     = 4313,
    ERROR_DATABASE_FULL        = 4314,
    ERROR_INVALID_MEDIA_POOL   = 4302,
    ERROR_INVALID_MEDIA        = 4300,
    ERROR_INVALID_STATE        = 5023,
    ERROR_MEDIA_INCOMPATIBLE   = 4315,
    ERROR_WRITE_PROTECT        = 19,
    ERROR_DEVICE_NOT_AVAILABLE = 4319,
    ERROR_INVALID_LIBRARY      = 4301,
    ERROR_NOT_CONNECTED        = 2250,
    ERROR_INVALID_OPERATION    = 4317,
    ERROR_LIBRARY_OFFLINE      = 4305,
    ERROR_MEDIA_NOT_AVAILABLE  = 4318,
    ERROR_INVALID_COMPUTERNAME = 1210,
    ERROR_NO_NETWORK           = 1222,
    ERROR_NOT_READY            = 21,
    RPC_S_NO_INTERFACES        = 1817,
    ERROR_MEDIA_OFFLINE        = 4304,
    ERROR_TIMEOUT              = 1460,
    ERROR_RESOURCE_NOT_PRESENT = 4316
  }


  #endregion

}//end namespace
