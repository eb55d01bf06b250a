using System;
using System.Collections;
using System.Runtime.InteropServices;

using WelmeVio.Logging;
using WelmeVio.Exceptions;
using WelmeVio.Settings;
using WelmeVio.CortexLib;
using WelmeVio.Globalization;
using WelmeVio.Compress;

using WelmeVio.RSM.API;
using WelmeVio.RSM.Exceptions;


namespace WelmeVio.RSM
{
  #region Enums
  #endregion



  /// <summary>
  ///    Native RSM tape drive class for accessing information about a tape drive.
  /// </summary>
  /// <remarks>
  ///     Any methods that don't require IMB class functions should work with TapeMaid.  Any functions that require
  ///     IMB will not be available on a workstation.  I'm not sure that's the case.  From the information
  ///     it seems that most everything we need will work (at least on 2k and above).
  /// </remarks>
  [Serializable]
  [SettingContext("Dynamic text used when working with RSM, used mostly in event log messages", "")]
  public class TapeDrive : LoggingBase, ILoggable
  {
    #region Text

    [LocalizedSetting]
    public static string RetensionFailedText = "Retension failed.";
    [LocalizedSetting]
    public static string GetUsageFailedText = "Get usage failed, could not rewind/forward tape.";
    [LocalizedSetting]
    public static string GetUsageFailedText2 = "Get usage failed, capacity returned was <= 0";
    [LocalizedSetting]
    public static string GetUsageFailedText3 = "Get usage failed due to an exception.";
    [LocalizedSetting]
    private static readonly string GetUsageDetailsText = " Capacity = {0}, Absolute position = {1}, Blocksize = {2}, Remaining = {3}";
    [LocalizedSetting]
    public static string AttemptingGetUsageText = "Attempting to get usage for tape in {0}...";
    [LocalizedSetting]
    public static string SucceededText = "Operation succeeded";
    [LocalizedSetting]
    public static string AttemptingPrepareTapeText = "Attempting to prepare tape...";
    [LocalizedSetting]
    public static string InventoryResultText = "Preliminary inventory result = {0}...";
    [LocalizedSetting]
    public static string GetTapeInDriveText = "Attempting to get tape in drive...";
    [LocalizedSetting]
    public static string FoundTapeInDriveText = "Successfully found tape {0}";

    #endregion


    #region Static Initializer

    /// <summary>
    /// Runs once before any TapeDrive member is first used, so StaticSettings sees this type before
    /// any of the text fields above are read.
    /// </summary>
    static TapeDrive()
    {
      StaticSettings.Load(typeof(TapeDrive));
    }

    #endregion

    #region Private Fields

    private RSMWrapper mySession;
    private DriveInfo info;
    private Guid guid;

    private const int INVENTORY_WAIT_TIME = 120000;

    #endregion


    #region Construction

    /// <summary>
    /// An unknown drive guid (ERROR_OBJECT_NOT_FOUND) becomes RSMNoSuchTapeDriveException, which
    /// Tape.WaitForCompletion catches to skip waiting. Other RSM errors are rethrown unchanged.
    /// </summary>
    public TapeDrive(Guid tapeDriveGuid)
    {
      //initialize the virgin session
      mySession = new RSMWrapper(true);
      try
      {
        this.info = this.mySession.GetDriveInfoByGuid(tapeDriveGuid);
      }
      catch (RSMException rsmex)
      {
        if (rsmex.ErrorCode == (int)APIErrors.ERROR_OBJECT_NOT_FOUND)
        {
          throw new RSMNoSuchTapeDriveException(rsmex);
        }
        else
        {
          throw;
        }
      }
      this.guid = tapeDriveGuid;
    }


    /// <summary>
    /// Placeholder with an empty guid and default info; reachable only from inside this class.
    /// </summary>
    private TapeDrive()
    {
      mySession = new RSMWrapper(true);
      info = new DriveInfo();
      guid = Guid.Empty;
    }
    #endregion


    #region Properties

    public Guid Guid
    {
      get
      {
        return this.guid;
      }
    }

    public string Name
    {
      get
      {
        return this.info.SzName;
      }
    }

    public string DeviceName
    {
      get
      {
        return this.info.SzDeviceName;
      }
    }

    /// <summary>
    /// Cached from construction or the last successful RefreshInfo. Every wait in this class
    /// targets this library.
    /// </summary>
    internal Guid LibraryGuid
    {
      get
      {
        return info.Library;
      }
    }


    public bool Enabled
    {
      get
      {
        return info.Enabled;
      }//end get
    }//end Enabled property


    public bool IsPresent
    {
      get
      {
        // A drive that needs service still counts as present. Any other state, such as
        // NTMS_NOT_PRESENT, counts as absent.
        return (OperationalState.NTMS_READY == info.dwOperationalState)
          || (OperationalState.NTMS_NEEDS_SERVICE == info.dwOperationalState);
      }
    }

    #endregion


    #region Methods

    public void RefreshInfo()
    {
      // Any failure is swallowed and the previous info is kept, so callers cannot tell whether the
      // refresh worked.
      try
      {
        this.info = mySession.GetDriveInfoByGuid(this.guid);
      }
      catch
      {
      }
    }


    /// <summary>
    ///     Loops through the complete list of libraries on the system, collecting all tape drive guids, then 
    ///     returns an array of type TapeDrive to support the enumeration pattern.
    /// </summary>
    /// <returns></returns>
    public static TapeDrive[] GetTapeDrives()
    {
      // Returns an empty array when there are no tape libraries or none of them has drives.
      ArrayList driveList = new ArrayList();

      foreach (Library lib in Library.GetTapeLibraries())
      {
        //put the driveguids in to the drivelist
        driveList.AddRange(lib.GetTapeDrives());
      }//end foreach

      //now we have a list of all the tape drives in all the tape libraries on the system
      return (TapeDrive[])driveList.ToArray(typeof(TapeDrive));
    }


    /// <summary>
    ///     Returns the TapeLib.PMReadTape object occupying the tape drive.
    /// </summary>
    /// <returns></returns>
    /// <remarks>
    ///     Tape objects don't know anything about tape drives so I'm not sure if this should be here or in the
    ///     TapeLib.PMReadTape object so for what it's worth, here it is.
    /// </remarks>
    public Tape GetTapeInDrive()
    {
      Tape tape = null;
      try
      {
        LogDebug(GetTapeInDriveText);
        // ERROR_OBJECT_NOT_FOUND from this lookup surfaces as RSMNoTapeInDriveException; other RSM
        // errors propagate unchanged.
        tape = new Tape(mySession.GetPhysicalMediaByDrive(guid), mySession);
        LogDebug(string.Format(FoundTapeInDriveText, tape.Name));
      }
      catch (RSMException rsmex)
      {
        if (rsmex.ErrorCode == (int)APIErrors.ERROR_OBJECT_NOT_FOUND)
        {
          throw new RSMNoTapeInDriveException(rsmex);
        }
        else
        {
          throw;
        }
      }
      return tape;
    }


    /// <summary>
    ///     Calls to RSM to eject the tape in the drive
    /// </summary>
    /// <returns></returns>
    public int Eject()
    {
      // Ejects through the drive object, so no tape guid is needed. Returns RSM's code.
      return mySession.EjectTape(this.guid, NtmsObjectsTypes.NTMS_DRIVE);
    }//end Eject


    /// <summary>
    ///     Returns the NtmsDriveState which is an enumerated type defining the current state of the drive.  This is
    ///     documented by microsoft.
    /// </summary>
    /// <returns></returns>
    public NtmsDriveState GetStatus()
    {
      // Read from cached info; call RefreshInfo first to see the current state.
      return info.State;
    }//end get status


    /// <summary>
    ///     Executes a barcode scan of the library and updates the RSM database with all new information.  Initiates a
    ///     LibRequest for this work so we can later WFC on it.
    /// </summary>
    /// <returns></returns>
    public int Inventory(int waitTime)
    {
      int nRC;
      Guid guidLib;

      // The inventory covers the whole library that houses this drive, not just the drive.
      guidLib = mySession.GetLibraryByDrive(this.guid);
      nRC = mySession.InventoryLibrary(guidLib);

      if (nRC == 0)
      {
        // Waits only when RSM accepted the request (0). It blocks at least 10 s plus up to
        // waitTime ms, and the returned code does not show whether the wait finished or timed out.
        System.Threading.Thread.Sleep(10000); // Seem to have some initial timing issues
        WaitForCompletion(waitTime);
      }
      return nRC;
    }


    /// <summary>
    ///     Executes a barcode scan of the library and updates the RSM database with all new information.  Initiates a
    ///     LibRequest for this work so we can later WFC on it.  Uses the default wait time of 65 s.
    /// </summary>
    /// <returns></returns>
    public int Inventory()
    {
      // A 65000 ms wait after the fixed 10 s pause, so up to about 75 s in total.
      return Inventory(RSMWrapper.MAX_WAIT_TIME);
    }


    /// <summary>
    ///     Attempts to retension a tape using Win32 FTM calls
    /// </summary>
    /// <returns></returns>
    /// <remarks>
    ///     This should be refactored to use a logical name for the device to not break when the physical device name
    ///     changes.
    /// </remarks>
    public bool Retension()
    {
      TapeAPI api = null;

      try
      {
        // The device is opened by its device name. The finally block closes it on every path.
        api = new TapeAPI(info.SzDeviceName);

        bool bResult = api.Retension();

        // A false result and any exception are logged the same way and both return false.
        if (bResult) return true;
        LogError(ErrorLevel.Medium, LogCategory.ErrorRetensionFailed, RetensionFailedText);
        return false;
      }
      catch
      {
        LogError(ErrorLevel.Medium, LogCategory.ErrorRetensionFailed, RetensionFailedText);
        return false;
      }
      finally
      {
        if (api != null)
          api.Close();
      }
    }//end Retension()


    /// <summary>
    ///     Writes an MTF format media header to a tape.
    /// </summary>
    /// <param name="tapeName"></param>
    /// <returns></returns>
    public bool WriteMTFHeader(string tapeName, string tapeDescription)
    {
      TapeAPI api = null;

      try
      {
        api = new TapeAPI(this.info.SzDeviceName);

        //write the index information given to us
        bool bResult = false;

        //force the block size to match the device blocksize
        uint uiBlockSize = api.DriveInfo.DefaultBlockSize;

        //create and populate the MTF header structure
        MTFHeader mtfHeader = new MTFHeader();

        //populate the structure with the information we have
        mtfHeader.MediaName = tapeName;
        mtfHeader.MediaDescription = tapeDescription;
        mtfHeader.MediaPassword = null;
        mtfHeader.SoftwareName = RSMSession.APPLICATION_NAME;

        //convert the structure into a byte array
        uint uiBytesWritten;
        // The header is laid out to the drive's default block size rather than to a fixed size.
        byte[] bytes = mtfHeader.ToByteArray((int)uiBlockSize);
        api.WriteFile(bytes, (uint)bytes.Length, out uiBytesWritten);

        int nError = Marshal.GetLastWin32Error();

        //determine if all the blocks were written
        bResult = (uiBytesWritten == bytes.Length);

        // The filemark and rewind run even after a short write. Their results do not affect the
        // return value, which reflects only whether every byte was written.
        api.WriteFilemark(TapeAPI.TapeMarkType.LongFilemark);
        api.Rewind();

        return bResult;
      }
      catch
      {
        // Any exception, including failure to open the device, gives false.
        return false;
      }
      finally
      {
        if (api != null)
          api.Close();
      }
    }

    /// <summary>
    ///     Gets the tape capacity and used by forwarding the tape to the end and then rewinding it and reading the
    ///     block offset.
    /// </summary>
    /// <param name="capacity">
    ///     Returns the capacity of the tape in bytes.  May be 0 if there is not enough information to determine a true
    ///     estimate of the tape capacity.
    /// </param>
    /// <param name="used">
    ///     Returns the amount of tape used in bytes.  May be 0 if there is not enough information to determine a
    ///     true estimate of the tape usage.
    /// </param>
    /// <returns></returns>
    public bool GetUsage(out ulong capacity, out ulong used)
    {
      LogEvent(EventLevel.Information, string.Format(AttemptingGetUsageText, this.DeviceName));

      // Outputs are zeroed first, so the rewind failure and exception paths leave 0 and 0.
      used = capacity = 0;
      TapeAPI api = null;

      try
      {
        api = new TapeAPI(info.SzDeviceName);
        ulong uladjPos;
        TapeAPI.TapeParameters tapeInfo = api.TapeInfo;

        // Rewinding first gives ForwardToEnd a known start. Used is the absolute block position
        // there times the block size, for example 2,000,000 blocks × 512 = 1,024,000,000 bytes.
        if (api.Rewind() && api.ForwardToEnd())
        {
          api.GetAbsolutePosition(out uladjPos);
          used = (uladjPos * tapeInfo.BlockSize);
          capacity = tapeInfo.Capacity;

          // If the capacity or used isn't working attempt to use other methods
          // Remaining isn't returning the correct free space, but when combined with capacity it does...
          if (!IsUsedValid(used, capacity))
          {
            // Second estimate: capacity minus remaining, for example 400,000,000,000 −
            // 150,000,000,000 = 250,000,000,000. If Remaining exceeds Capacity, the unsigned
            // result wraps in the default unchecked context to a huge number, which the next check
            // rejects.
            used = capacity - tapeInfo.Remaining;
          }
          if (!IsUsedValid(used, capacity))
          {
            TapeAPI.TapePositionInfo position = api.TapePosition;
            // Third estimate, from the logical position offset times the block size.
            used = position.offset * tapeInfo.BlockSize;
          }
          if (!IsUsedValid(used, capacity))
          {
            // On this path capacity and used keep their last computed values, not 0, even though
            // false is returned.
            LogError(ErrorLevel.Medium, LogCategory.ErrorGetUsageFailed, GetUsageFailedText2 + string.Format(GetUsageDetailsText, capacity, uladjPos, tapeInfo.BlockSize, tapeInfo.Remaining));
            return false;
          }

          LogEvent(EventLevel.Information, SucceededText + string.Format(GetUsageDetailsText, capacity, uladjPos, tapeInfo.BlockSize, tapeInfo.Remaining));
          return true;
        }
        else
        {
          LogError(ErrorLevel.Medium, LogCategory.ErrorGetUsageFailed, GetUsageFailedText);
          return false;
        }
      }
      catch (Exception ex)
      {
        LogError(ErrorLevel.Medium, LogCategory.ErrorGetUsageFailed, GetUsageFailedText3, ex);
        return false;
      }
      finally
      {
        if (api != null)
          api.Close();
      }
    }

    /// <summary>
    /// Used 0 is invalid. Capacity 0 means unknown and skips the upper-bound check, and anything
    /// above 16,000,000,000,000 bytes is rejected regardless. For example, capacity 0 with used
    /// 5,000,000,000 is valid, while capacity 400,000,000,000 with used 500,000,000,000 is not.
    /// </summary>
    private bool IsUsedValid(ulong used, ulong capacity)
    {
      // If it requires 0 tape, its 0 bytes, or it requires more tape than the tape supports
      if ((used <= 0) || ((capacity > 0) && (used > capacity)))
      {
        return false;
      }

      // Something bad happened, used too large to be right, markes 0
      if (used > 16000000000000)
      {
        // I'm not positive about this because Overland Storage and the StorageTek Powder-Push
        // loaders aren't able to position perfectly, so even if you rewind, your offset could be
        // something like 20 from the beginning of the tape.  Multiply that by 512 and get a human-
        // readable number.  This really may have to be if (used = 0) as a result.
        //
        // Allow 16TB to be written so nTools won't prevent an idiot from forcibly locking the
        // tape drive and take a massive performance hit during backups as a result.
        return false;
      }
      return true;
    }

    /// <summary>
    ///     Loads any tape sitting in the drive, runs an inventory so we know what is there, gets the tape in the drive, and frees it up
    ///     by deallocating it and moving it to free.  Finally, the tape is ejected.
    /// </summary>
    /// <returns>Returns any error code encountered during the operation.</returns>
    /// <remarks>
    ///     In nTools manager there is a button called PrepTape that does this.  I didn't know we had a method for it.  This code
    ///     is essentially identical to the _btnPrepTape_Click event handler code that was there previously.  We should be 
    ///     able to refactor nTools manager using this and remove much of that event.
    /// </remarks>
    public int PrepareTape()
    {
      int returnCode = (int)APIErrors.ERROR_ACCESS_DENIED;

      LogEvent(EventLevel.Information, AttemptingPrepareTapeText);

      // A failed inventory or free ends here with its code; otherwise Eject's code is returned.
      returnCode = Inventory();
      LogDebug(string.Format(InventoryResultText, returnCode.ToString()));
      if (returnCode != NtmsApiErrors.NTMS_SUCCESS)
        return returnCode;
      // This extra wait comes after the one Inventory already performs.
      WaitForCompletion(INVENTORY_WAIT_TIME);
      LogDebug(SucceededText);

      // RSMNoTapeInDriveException from an empty drive leaves PrepareTape here, before any free or
      // eject.
      Tape tape = GetTapeInDrive();
      // When Free moves the tape, it blocks at least 10 s plus up to 100 s.
      returnCode = tape.Free(100000);
      tape.WaitForCompletion();
      if (returnCode != NtmsApiErrors.NTMS_SUCCESS)
        return returnCode;
      returnCode = tape.Eject();
      tape.WaitForCompletion();

      return returnCode;
    }

    public int Dismount()
    {
      // Dismounts through the drive object and returns RSM's code.
      return mySession.DismountTape(this.guid, NtmsObjectsTypes.NTMS_DRIVE);
    }

    /// <summary>
    ///     Uses RSM to find the tape library which houses this tape drive object.
    /// </summary>
    /// <returns></returns>
    public Library GetLibrary()
    {
      try
      {
        // ERROR_OBJECT_NOT_FOUND becomes RSMNoSuchLibraryException; other RSM errors are rethrown
        // unchanged.
        return new Library(mySession.GetLibraryByDrive(this.guid));
      }
      catch (RSMException rsmex)
      {
        if (rsmex.ErrorCode == (int)APIErrors.ERROR_OBJECT_NOT_FOUND)
        {
          throw new RSMNoSuchLibraryException(rsmex);
        }
        else
        {
          throw;
        }
      }
    }
    #endregion


    public override string ToString()
    {
      return "Name: " + this.Name + " DeviceName: " + this.DeviceName + " Guid: " + this.Guid.ToString();
    }


    #region Waiting for asynchronous functions

    /// <summary>
    ///     Waits for the drive to transition from a non-idle OperationalState to an idle OperationState.
    /// </summary>
    /// <returns></returns>
    public bool WaitForCompletion()
    {
      // Waits with no timeout on the last request of the drive's cached library.
      return mySession.WaitForLastRequestCompletion(this.LibraryGuid);
    }

    /// <summary>
    ///     Waits for the drive to transition from a non-idle OperationalState to an idle OperationState.
    /// </summary>
    /// <param name="waitTimeMS">Time (in milliseconds) to wait for completion before a timeout occurs and WaitForCompletion returns false.</param>
    /// <returns></returns>
    public bool WaitForCompletion(int waitTimeMS)
    {
      return mySession.WaitForLastRequestCompletion(waitTimeMS, this.LibraryGuid);
    }


    #endregion


    #region ILoggable Members

    WelmeVio.Logging.ILogCategory WelmeVio.Logging.ILoggable.LogCategory
    {
      get { return LogCategory; }
    }

    public RSM.RSMLC LogCategory
    {
      get { return thisLogCategory; }
    }

    private static RSM.RSMLC thisLogCategory
    {
      // A new RSMLC is built on each read of LogCategory.
      get { return new RSM.RSMLC(); }
    }
    #endregion
  }//end class TapeDrive
}//end namepace
