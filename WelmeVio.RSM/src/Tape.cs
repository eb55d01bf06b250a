using System;
using System.Runtime.InteropServices;
using System.Collections;

using WelmeVio.Logging;
using WelmeVio.Exceptions;
using WelmeVio.Settings;
using WelmeVio.CortexLib;
using WelmeVio.Globalization;

using WelmeVio.RSM.API;
using WelmeVio.RSM.Exceptions;


namespace WelmeVio.RSM
{
  #region Enums
  #endregion


  /// <summary>
  ///     Native RSM Tape media tape
  /// </summary>
  [Serializable]
  [SettingContext("Dynamic text used when working with RSM, used mostly in event log messages", "")]
  public class Tape : LoggingBase, ILoggable
  {
    #region Text

    [LocalizedSetting]
    public static string CantEjectEmptyGuidText = "Tape guid is empty and cannot be ejected.";
    [LocalizedSetting]
    public static string RetryEjectText = "Attempting to eject by name.";
    [LocalizedSetting]
    public static string SucceededText = "Operation successful.";
    [LocalizedSetting]
    public static string FailedText = "Operation failed.";
    [LocalizedSetting]
    public static string NoLogicalMediaText = "No logical media was found in on {0}";
    [LocalizedSetting]
    public static string LogicalMediaFoundText = "Logical media found for {0}";
    [LocalizedSetting]
    public static string CantFindPartitionText = "Couldn't find any partitions on {0}";
    [LocalizedSetting]
    public static string MultiplePartitionText = "Multiple partitions found on {0}";
    [LocalizedSetting]
    public static string DeallocateString = "Attempting to deallocate {0}";
    [LocalizedSetting]
    public static string MovingTapeToFreeText = "Moving tape to free media pool.";
    [LocalizedSetting]
    public static string EnableEmptyGuidString = "Can't enable a tape object with no Guid.";
    [LocalizedSetting]
    public static string DisableEmptyGuidString = "Can't disable a tape object with no Guid.";
    [LocalizedSetting]
    public static string CantFindFreeMediaPoolString = "Could not find free media pool.";
    [LocalizedSetting]
    public static string CantMoveToFreeMediaPoolString = "Could not move to media pool {0}. {1}";

    #endregion


    #region Static Initialization

    /// <summary>
    /// Runs once before any Tape member is first used, so StaticSettings sees this type before any
    /// of the text fields above are read for a message.
    /// </summary>
    static Tape()
    {
      StaticSettings.Load(typeof(Tape));
    }

    #endregion

    #region Fields

    private RSMWrapper mySession;
    private Guid guid;
    /// <summary>
    /// Loaded once at construction and never refreshed, so pool, location, name and description
    /// reflect the tape as it was then.
    /// </summary>
    private WelmeVio.RSM.API.PhysicalMediaInfo info;

    #endregion


    #region Construction

    /// <summary>
    /// An empty guid gives a placeholder tape with no RSM lookup and default info. Every guarded
    /// method then returns early with -1 or false.
    /// </summary>
    public Tape(Guid tapeGuid)
      : this(tapeGuid, new RSMWrapper(true))
    {
      if (tapeGuid == Guid.Empty)
      {
        this.guid = new Guid();
        this.info = new WelmeVio.RSM.API.PhysicalMediaInfo();
      }
      else
      {
        this.mySession = new RSMWrapper(true);
        this.guid = tapeGuid;
        this.info = mySession.GetPhysicalMediaInfoByGuid(tapeGuid);
      }
    }

    /// <summary>
    /// Guid.Empty skips the lookup. Any other guid is resolved through GetPhysicalMediaInfoByGuid,
    /// and failures there are not caught here, so they reach the caller.
    /// </summary>
    internal Tape(Guid tapeGuid, RSMWrapper suppliedSession)
    {
      this.mySession = suppliedSession;

      if (tapeGuid == Guid.Empty)
      {
        this.guid = new Guid();
        this.info = new WelmeVio.RSM.API.PhysicalMediaInfo();
      }
      else
      {
        this.guid = tapeGuid;
        this.info = mySession.GetPhysicalMediaInfoByGuid(tapeGuid);
      }
    }

    /// <summary>
    /// Same as Tape(Guid.Empty): a placeholder with no RSM lookup.
    /// </summary>
    public Tape() : this(Guid.Empty)
    {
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

    #endregion

    #region Methods


    /// <summary>
    ///     Gets the name of the media pool which contains this tape.
    /// </summary>
    /// <returns>Returns the media pool's name.</returns>
    /// <remarks>
    ///     Warning: the media pool's name is truncated at 15 characters internally by RSM. See
    ///     http://www.windowsitpro.com/Windows/Article/ArticleID/15933/15933.html.
    /// </remarks>
    public string GetShortMediaPoolName()
    {
      // The pool is the one recorded when this object was built, not necessarily the current one.
      return new MediaPoolNavigator(info.MediaPool).ShortName;
    }

    /// <summary>
    ///     Gets the full media pool name for the tape.
    /// </summary>
    /// <returns>Returns the media pool's full name.</returns>
    public string GetFullMediaPoolName()
    {
      return new MediaPoolNavigator(info.MediaPool).FullName;
    }


    /// <summary>
    ///     Not Implemented
    /// </summary>
    /// <param name="label"></param>
    /// <returns></returns>
    public int Label(string label)
    {
      // Always returns -1; the label argument is not used.
      return -1;
    }


    /// <summary>
    ///     Given the PMID of a physical media (tape), calls the appropriate RSM interop to eject the physical media.
    ///     First attempts to eject by GUID, then by name.
    /// </summary>
    /// <returns></returns>
    public int Eject()
    {
      //check for an empty guid
      if (this.guid == Guid.Empty)
      {
        // A placeholder tape fails fast with -1 and makes no RSM call.
        EventLog.LogError(ErrorLevel.Medium, LogCategory.Category, LogCategory.ErrorCantEjectEmptyGuid, CantEjectEmptyGuidText);
        return -1;
      }

      // The first attempt addresses the tape by guid as a physical media object. Any nonzero code
      // triggers the retry by name.
      int nReturn = this.mySession.EjectTape(guid, NtmsObjectsTypes.NTMS_PHYSICAL_MEDIA);

      if (nReturn != 0)
      {
        LogEvent(EventLevel.Verbose, RetryEjectText);
        // The retry goes by Name, so it depends on the name RSM reported at construction.
        if (this.mySession.EjectTape(this.Name))
        {
          LogEvent(EventLevel.Verbose, SucceededText);
          nReturn = 0;
        }
        else
        {
          LogError(ErrorLevel.Medium, LogCategory.ErrorCantEjectByName, FailedText);
          nReturn = -1;
        }
      }
      else
      {
        LogEvent(EventLevel.Verbose, SucceededText);
      }
      // Returns 0 when either attempt succeeds, otherwise -1. The RSM code from the first attempt
      // is not passed back.
      return nReturn;
    }


    /// <summary>
    ///     Calls to RSM to retrieve the GUID for all logical media associated with the physical tape being referenced.
    /// </summary>
    /// <returns></returns>
    public Guid[] GetLogicalMedia()
    {
      // Collects non-empty logical media guids across all partitions. Returns an empty array,
      // after logging it, when none are found.
      ArrayList guidList = new ArrayList();
      Guid[] guidArray;

      foreach (Guid partitionGuid in GetPartitions())
      {
        guidArray = mySession.GetLogicalByPartition(partitionGuid);
        foreach (Guid testGuid in guidArray)
        {
          // Empty guids from the per-partition lookup are dropped rather than returned.
          if (testGuid != Guid.Empty)
          {
            guidList.Add(testGuid);
          }
        }
      }

      if (guidList.Count == 0)
      {
        LogEvent(EventLevel.Important, string.Format(NoLogicalMediaText, this.Name));
      }
      else
      {
        LogEvent(EventLevel.Information, string.Format(LogicalMediaFoundText, this.Name));
      }

      return (Guid[])guidList.ToArray(typeof(Guid));
    }//end GetLogicalMedia()


    /// <summary>
    ///     Returns the first partition on the physical media.  Usually tapes are standalone with only one partition.
    ///     Error conditions result if zero partitions are found on the physical media or more than one.  Since we never
    ///     use more than one partition for media this should never occur.
    /// </summary>
    /// <remarks>
    ///     Per prior comments, this should be made private.
    /// </remarks>
    /// <returns></returns>
    internal Guid GetPartition()
    {
      Guid[] guidPartitions = mySession.GetGuids(guid, NtmsObjectsTypes.NTMS_PARTITION);

      // Both checks only log. With no partition, Guid.Empty is returned; otherwise the first.
      if (guidPartitions.Length <= 0)
      {
        LogError(ErrorLevel.Medium, LogCategory.ErrorCantFindPartition, string.Format(CantFindPartitionText, this.Name));
      }

      if (guidPartitions.Length > 1)
      {
        LogError(ErrorLevel.Medium, LogCategory.ErrorMultiplePartitions, string.Format(MultiplePartitionText, this.Name));
      }

      return guidPartitions.Length > 0 ? guidPartitions[0] : Guid.Empty;
    }//end GetPartition()


    /// <summary>
    ///     Returns the complete Guid list of Partitions.  Usually tapes are standalone with only one partition.  This
    ///     method makes no checks for zero or more than one partition.  Most tasks on media will need to know how to handle
    ///     this logic.
    /// </summary>
    /// <remarks>
    ///     Per prior comments, this should be made private.
    /// </remarks>
    /// <returns></returns>
    internal Guid[] GetPartitions()
    {
      // Unlike GetPartition, this returns whatever RSM gives, including zero or several guids.
      return mySession.GetGuids(guid, NtmsObjectsTypes.NTMS_PARTITION);
    }//end GetPartitions()


    /// <summary>
    ///     Deallocates a tape and moves it to a parallel free media pool.  If there is not a valid free pool, returns error.
    /// </summary>
    /// <returns></returns>
    public int Free(int waitTime)
    {
      // Returns -1 for a placeholder tape, 0 when the tape is in or moved to a free pool, and 1
      // when no parallel free pool exists.
      if (this.guid == Guid.Empty)
        return -1;

      LogEvent(EventLevel.Information, string.Format(DeallocateString, this.Name));

      // Deallocation runs before the pool check, so it happens even when the tape already sits in
      // a free pool.
      mySession.DeallocateByPMID(this.Guid);

      LogEvent(EventLevel.Information, SucceededText);

      // Uses the pool recorded at construction, not the pool after deallocation.
      MediaPoolNavigator navigator = new MediaPoolNavigator(this.info.MediaPool);

      // check if it is already unallocated
      if (navigator.IsFreePool)
      {
        LogEvent(EventLevel.Information, SucceededText);
        return 0;
      }
      // check to see if there is a free pool at the same level so we don't
      // move to a different library
      if (navigator.NavigateToParallelFree())
      {
        //move tape
        LogEvent(EventLevel.Information, MovingTapeToFreeText);

        mySession.MoveTapeToMediaPool(this.Guid, navigator.CurrentGuid);
        // The fixed 10 s pause comes before the wait, so this blocks at least 10 s plus up to
        // waitTime ms. For example, PrepareTape passes 100000, giving up to about 110 s. The wait
        // result is ignored and 0 is returned either way.
        System.Threading.Thread.Sleep(10000);  // Seem to have some initial timing issues
        WaitForCompletion(waitTime);
        LogEvent(EventLevel.Information, SucceededText);
        return 0;
      }
      LogEvent(EventLevel.Information, CantFindFreeMediaPoolString);
      return 1;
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
      //we can't retension without a good drive info, so create a local session object and get the drive info
      TapeDrive currentDrive = new TapeDrive(info.Location);

      // Needs info.Location to name a drive. Otherwise the TapeDrive constructor throws
      // RSMNoSuchTapeDriveException or rethrows another RSM error, and neither is caught here.
      return currentDrive.Retension();
    }//end Retension()


    /// <summary>
    ///     Enables a tape with RSM.
    /// </summary>
    /// <returns></returns>
    public int Enable()
    {
      //check for an empty guid
      if (this.guid == Guid.Empty)
      {
        // Placeholder tapes log and return -1; otherwise RSM's code is passed through unchanged.
        LogError(ErrorLevel.Medium, LogCategory.GuidEmpty, EnableEmptyGuidString);
        return -1;
      }
      else
      {
        return mySession.EnableTape(this.guid);
      }
    }//end Enable()


    /// <summary>
    ///     Disables a tape with RSM.
    /// </summary>
    /// <returns></returns>
    public int Disable()
    {
      //check for an empty guid
      if (this.guid == Guid.Empty)
      {
        // Placeholder tapes log and return -1; otherwise RSM's code is passed through unchanged.
        LogError(ErrorLevel.Medium, LogCategory.GuidEmpty, DisableEmptyGuidString);
        return -1;
      }
      else
      {
        return mySession.DisableTape(this.guid);
      }
    }//end Disable()



    /// <summary>
    ///     Waits for the tape object to transition from a non-idle OperationalState to an idle OperationState.
    /// </summary>
    /// <returns></returns>
    public bool WaitForCompletion()
    {
      // If there is no location (say if the tape is eject but in a free pool not associated with a library) then we
      // shouldn't wait because the operation isn't guaranteed to take place in a timely manner
      if (guid == Guid.Empty || info.Location == Guid.Empty)
      {
        return false;
      }

      TapeDrive drive;
      try
      {
        // When Location names no drive, the constructor throws RSMNoSuchTapeDriveException and
        // this returns false without waiting.
        drive = new TapeDrive(info.Location);
      }
      catch (RSMNoSuchTapeDriveException)
      {
        return false;
      }

      // Waits on the last request of the whole library housing the drive, not on a request tied to
      // this tape, and with no timeout.
      return mySession.WaitForLastRequestCompletion(drive.LibraryGuid);
    }

    /// <summary>
    ///     Waits for the tape object to transition from a non-idle OperationalState to an idle OperationState.
    /// </summary>
    /// <param name="waitTimeMS">Time (in milliseconds) to wait for completion before a timeout occurs and WaitForCompletion returns false.</param>
    /// <returns></returns>
    public bool WaitForCompletion(int waitTimeMS)
    {
      // If there is no location (say if the tape is eject but in a free pool not associated with a library) then we
      // shouldn't wait because the operation isn't guaranteed to take place in a timely manner
      if (guid == Guid.Empty || info.Location == Guid.Empty)
      {
        return false;
      }

      TapeDrive drive;
      try
      {
        drive = new TapeDrive(info.Location);
      }
      catch (RSMNoSuchTapeDriveException)
      {
        return false;
      }

      // Same as the overload above, but bounded by waitTimeMS milliseconds.
      return mySession.WaitForLastRequestCompletion(waitTimeMS, drive.LibraryGuid);
    }


    #endregion



    #region PMReadTape Specific
    #endregion


    #region Hey I'm Debug

    public override string ToString()
    {
      return "Name: " + this.Name + " Guid: " + this.Guid.ToString() + " Description " + info.SzDescription;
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

  }//end class
}//end namespace
