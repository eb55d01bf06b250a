/*
 * Declares the RSM result codes, location kinds and marshalled info structures that the wrapper
 * exchanges with the native API, together with the handler for RSM results. ResultHandler takes a
 * returned code: success passes silently and any failure is logged as a warning. Only GetInfo and
 * OpenSession failures then throw RSMException; for other functions the code is left to the
 * caller. ExceptionHandler passes RSMException up and logs any other exception without throwing
 * it.
 */
using System;
using System.Runtime.InteropServices;

using WelmeVio.Logging;
using WelmeVio.RSM.Exceptions;

namespace WelmeVio.RSM.API
{
  /// <summary>The RSM result codes the wrapper compares against.</summary>
  public static class NtmsApiErrors
  {
    public const int NTMS_SUCCESS = 0;
    /// <summary>
    /// The Win32 code for a buffer too small to hold the result.
    /// </summary>
    public const int ERROR_INSUFFICIENT_BUFFER = 122;
  }

  /// <summary>Where a piece of media is; the values are RSM's.</summary>
  public enum LocationTypes
  {
    /// <summary>
    /// Each value equals its LocationType counterpart, so a cast between the two enums keeps the
    /// meaning.
    /// </summary>
    NTMS_LOCATION_STORAGESLOT = (int)LocationType.NTMS_STORAGESLOT,
    NTMS_LOCATION_DRIVE = (int)LocationType.NTMS_DRIVE,
    NTMS_LOCATION_IEPORT = (int)LocationType.NTMS_IEPORT
  }

  /// <summary>A time as RSM keeps it (UTC), field by field.</summary>
  [Serializable]
  [StructLayout(LayoutKind.Sequential)]
  public struct SYSTEMTIME
  {
    public ushort wYear;
    public ushort wMonth;
    public ushort wDayOfWeek;
    public ushort wDay;
    public ushort wHour;
    public ushort wMinute;
    public ushort wSecond;
    public ushort wMilliseconds;

    /// <summary>
    /// The fields are copied as they are, with no conversion, so the DateTime's kind is ignored and
    /// a local time is stored as though it were UTC.
    /// </summary>
    public SYSTEMTIME(DateTime time)
    {
      wYear = (ushort)time.Year;
      wMonth = (ushort)time.Month;
      // DayOfWeek casts to 0 for Sunday through 6 for Saturday, the same numbering SYSTEMTIME
      // uses.
      wDayOfWeek = (ushort)time.DayOfWeek;
      wDay = (ushort)time.Day;
      wHour = (ushort)time.Hour;
      wMinute = (ushort)time.Minute;
      wSecond = (ushort)time.Second;
      wMilliseconds = (ushort)time.Millisecond;
    }

    public override string ToString()
    {
      // Prints zero-padded year-month-day hour:minute:second.milliseconds and leaves out
      // wDayOfWeek.
      return string.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}.{6:000}", wYear, wMonth, wDay, wHour, wMinute, wSecond, wMilliseconds);
    }
  }

  [Serializable]
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
  public struct MediaPoolInfo
  {
    /// <summary>
    /// By the Win32 convention, the leading dwSize holds the structure's size in bytes.
    /// </summary>
    public int dwSize;
    public Guid ParentGUID;
    /// <summary>
    /// With Ansi marshalling, ByValTStr of 64 reserves 64 bytes inline, including the terminator,
    /// so a longer name is cut to 63 characters.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string SzName;
    public PoolTypeEnum PoolType;
  }

  [Serializable]
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
  public struct LibraryInfo
  {
    public int dwSize;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string SzName;
  }

  [Serializable]
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
  public struct DriveInfo
  {
    public int dwSize;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string SzName;
    public NtmsDriveState State;
    public Guid DriveType;
    public Guid Library;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string SzDeviceName;
    /// <summary>
    /// Marshalled as a 4-byte Win32 BOOL rather than a single byte.
    /// </summary>
    [MarshalAs(UnmanagedType.Bool)]
    public bool Enabled;
    public OperationalState dwOperationalState;
  }

  [Serializable]
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
  public struct DriveTypeInfo
  {
    public int dwSize;
    public WelmeVio.RSM.DeviceType DeviceType;
  }

  [Serializable]
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
  public struct PhysicalMediaInfo
  {
    public int dwSize;
    public Guid Location;
    public LocationTypes LocationType;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string SzName;
    /// <summary>
    /// An inline buffer of 127 characters, with the terminator among them.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 127)]
    public string SzDescription;
    public Guid MountedPartition;
    public Guid MediaPool;
  }

  [Serializable]
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
  public struct PartitionInfo
  {
    public int dwSize;
  }

  [Serializable]
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
  public struct MediaTypeInfo
  {
    public int dwSize;
  }

  [Serializable]
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
  public struct SlotInfo
  {
    public int dwSize;
  }

  [Serializable]
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
  public struct LibRequestInfo
  {
    public int dwSize;
    public SYSTEMTIME created;
    public LibRequestState State;

    /// <summary>Whether the request has not finished yet.</summary>
    public bool IsInProgress
    {
      get
      {
        // Queued, in-process, waiting and deferred count as unfinished, and any other state counts
        // as finished.
        return State == LibRequestState.NTMS_LM_QUEUED || State == LibRequestState.NTMS_LM_INPROCESS
          || State == LibRequestState.NTMS_LM_WAITING || State == LibRequestState.NTMS_LM_DEFFERED;
      }
    }
  }

  /// <summary>
  /// What becomes of an RSM result: a failed lookup (GetInfo) or session throws RSMException with
  /// RSM's code; any other failure is logged, and its code is left for the caller to return.
  /// </summary>
  public static class NTMSErrorHandler
  {
    private const string Category = "RSM";

    public static void ResultHandler(int code, CFunction function)
    {
      // Success returns at once, with nothing logged.
      if (code == NtmsApiErrors.NTMS_SUCCESS)
        return;
      // Uses the APIErrors name when the code is defined there, or the bare number otherwise.
      string message = string.Format("{0} failed: {1}", function, Enum.IsDefined(typeof(APIErrors), code) ? ((APIErrors)code).ToString() : code.ToString());
      EventLog.LogError(ErrorLevel.Warning, Category, code.ToString(), message);
      // Only these two functions throw. For all others the method returns after logging.
      if (function == CFunction.GetInfo || function == CFunction.OpenSession)
        throw new RSMException(code, message);
    }

    /// <summary>An RSMException goes on to the caller; any other is logged, and the call's preset result stands.</summary>
    public static void ExceptionHandler(CFunction function, Exception exception)
    {
      // RSMException goes on to the caller as it is.
      if (exception is RSMException)
        throw exception;
      // Any other exception is logged with an empty code and not rethrown.
      EventLog.LogError(ErrorLevel.Warning, Category, "", function + " failed: " + exception.Message);
    }
  }
}
