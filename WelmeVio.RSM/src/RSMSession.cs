/*
 * Gives the process one lazily opened RSM session and builds tape-library and media-pool views on
 * RSMWrapper queries. RSMSession opens its handle on the first read, under a lock. Library and
 * MediaPoolNavigator each hold their own RSMWrapper and query it on every call instead of caching
 * results. A library's tape drives are the drives that appear both among its own drives and among
 * all tape drives, and GetTapeLibraries keeps only libraries with at least one such drive. RSMLC
 * supplies the log category and its fixed error codes.
 */
using System;
using System.Collections;

using WelmeVio.Logging;
using WelmeVio.RSM.API;

namespace WelmeVio.RSM
{
  /// <summary>The process's one RSM session, opened when first needed.</summary>
  public static class RSMSession
  {
    public const string APPLICATION_NAME = "WelmeVio.RSM";

    private static readonly object sessionLock = new object();
    /// <summary>
    /// -1 marks that no session is open. It is both the starting value and the value the open call
    /// returns on failure, so any read after a failed open tries to open again.
    /// </summary>
    private static int sessionHandle = -1;

    public static string ApplicationName
    {
      get { return APPLICATION_NAME; }
    }

    public static int SessionHandle
    {
      get
      {
        // The lock makes the check and the open a single step, so two threads reading at the same
        // moment open only one session.
        lock (sessionLock)
        {
          if (sessionHandle == -1)
          {
            sessionHandle = Calls.OpenNtmsSession(null, ApplicationName, 0);
            if (sessionHandle == -1)
              NTMSErrorHandler.ResultHandler((int)APIErrors.INVALID_HANDLE_VALUE, CFunction.OpenSession);
          }
          return sessionHandle;
        }
      }
    }
  }

  /// <summary>A tape library, and the tape drives in it.</summary>
  public class Library
  {
    private Guid guid;
    private RSMWrapper session = new RSMWrapper(true);

    public Library(Guid libraryGuid)
    {
      // The lookup runs before the guid is stored, so if it throws, construction fails and no
      // Library is made.
      session.GetLibraryInfoByGuid(libraryGuid);
      this.guid = libraryGuid;
    }

    public Guid Guid
    {
      get { return guid; }
    }

    /// <summary>The libraries that hold at least one tape drive.</summary>
    public static Library[] GetTapeLibraries()
    {
      ArrayList libraries = new ArrayList();
      // Each candidate Library is built and then asked for its drives, so every library costs its
      // own info lookup and two drive queries.
      foreach (Guid libraryGuid in new RSMWrapper(true).GetLibraryGuids())
      {
        Library library = new Library(libraryGuid);
        if (library.GetTapeDrives().Length > 0)
          libraries.Add(library);
      }
      return (Library[])libraries.ToArray(typeof(Library));
    }

    public TapeDrive[] GetTapeDrives()
    {
      ArrayList drives = new ArrayList();
      // Copying into an ArrayList gives Contains, which compares the boxed Guids by value. The
      // result keeps the order of the library's drives.
      ArrayList tapeDrives = new ArrayList(session.GetAllTapeDrives());
      foreach (Guid driveGuid in session.GetDriveGuids(guid))
      {
        if (tapeDrives.Contains(driveGuid))
          drives.Add(new TapeDrive(driveGuid));
      }
      return (TapeDrive[])drives.ToArray(typeof(TapeDrive));
    }
  }

  /// <summary>Finds its way among media pools, starting at one.</summary>
  public class MediaPoolNavigator
  {
    private RSMWrapper session = new RSMWrapper(true);
    private Guid current;

    public MediaPoolNavigator(Guid pool)
    {
      this.current = pool;
    }

    public Guid CurrentGuid
    {
      get { return current; }
    }

    public string ShortName
    {
      get { return session.GetMediaPoolInfoByGuid(current).SzName; }
    }

    /// <summary>The pool's path, "Parent\Child".</summary>
    public string FullName
    {
      get { return session.getMediaPoolPath(current); }
    }

    /// <summary>Whether the pool holds free (scratch) media.</summary>
    public bool IsFreePool
    {
      get { return session.GetMediaPoolInfoByGuid(current).PoolType == PoolTypeEnum.pteScratch; }
    }

    /// <summary>Moves to the free pool at the same level as this one; false when there is none.</summary>
    public bool NavigateToParallelFree()
    {
      // Takes the first sibling, other than the current pool, whose type is scratch. If this
      // returns false, current is left as it was.
      foreach (Guid pool in session.GetMediaPoolSiblings(current))
      {
        if (pool != current && session.GetMediaPoolInfoByGuid(pool).PoolType == PoolTypeEnum.pteScratch)
        {
          current = pool;
          return true;
        }
      }
      return false;
    }
  }

  /// <summary>The RSM log category and its error codes.</summary>
  public class RSMLC : ILogCategory
  {
    public string Category { get { return "RSM"; } }
    public string GuidEmpty { get { return "RSM001"; } }
    public string NoMountedPartitionFound { get { return "RSM002"; } }
    public string WarningNoTapeFoundInDriveToEject { get { return "RSM003"; } }
    public string ErrorMediaPoolPath { get { return "RSM004"; } }
    public string ErrorInventoryLibraryGuidEmpty { get { return "RSM005"; } }
    public string ErrorInventoryLibraryGuid { get { return "RSM006"; } }
    public string ErrorLibraryWaitTimedOut { get { return "RSM007"; } }
    public string ErrorCantEjectEmptyGuid { get { return "RSM008"; } }
    public string ErrorCantEjectByName { get { return "RSM009"; } }
    public string ErrorCantFindPartition { get { return "RSM010"; } }
    public string ErrorMultiplePartitions { get { return "RSM011"; } }
    public string ErrorRetensionFailed { get { return "RSM012"; } }
    public string ErrorGetUsageFailed { get { return "RSM013"; } }
  }
}
