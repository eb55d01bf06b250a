// Stand-in for ntmsapi.dll and the Removable Storage Manager service behind it: the calls the
// tape library makes, done on the file-backed model of RsmModel.cs. Codes are RSM's: 0 success,
// 6 bad session, 87 wrong struct size, 122 buffer too small, 170 drive busy, 4302 no such pool,
// 4304 media offline, 4309 resource disabled, 4312 no such object (or not of the kind asked for),
// 5023 invalid state.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using WelmeVio.Stubs.Rsm;

namespace WelmeVio.RSM.API
{
  public static class Calls
  {
    private const int InvalidHandle = 6;
    private const int InvalidParameter = 87;
    private const int Session = 1;

    private static readonly Dictionary<NtmsObjectsTypes, string> kinds = new Dictionary<NtmsObjectsTypes, string>
    {
      { NtmsObjectsTypes.NTMS_LIBRARY, "Library" },
      { NtmsObjectsTypes.NTMS_DRIVE_TYPE, "DriveType" },
      { NtmsObjectsTypes.NTMS_DRIVE, "Drive" },
      { NtmsObjectsTypes.NTMS_STORAGESLOT, "Slot" },
      { NtmsObjectsTypes.NTMS_PHYSICAL_MEDIA, "Media" },
      { NtmsObjectsTypes.NTMS_PARTITION, "Partition" },
      { NtmsObjectsTypes.NTMS_LOGICAL_MEDIA, "LogicalMedia" },
      { NtmsObjectsTypes.NTMS_MEDIA_POOL, "Pool" },
      { NtmsObjectsTypes.NTMS_MEDIA_TYPE, "MediaType" },
      { NtmsObjectsTypes.NTMS_LIBREQUEST, "Request" }
    };

    /// <summary>
    /// Ignores server, application and options and always hands back the fixed session 1, which the
    /// other calls here check. The OpenNtmsSession in ntmsapi instead connects to the RSM service
    /// on the named server and can fail.
    /// </summary>
    public static int OpenNtmsSession(string server, string application, int options)
    {
      return Session;
    }

    private static string Kind(NtmsObjectsTypes type)
    {
      string kind;
      return kinds.TryGetValue(type, out kind) ? kind : "";
    }

    private static int Enumerate(List<RsmObject> found, Guid[] list, ref int count)
    {
      int needed = found.Count;
      if (list.Length < needed)
      {
        count = needed;
        return NtmsApiErrors.ERROR_INSUFFICIENT_BUFFER;
      }
      for (int i = 0; i < needed; i++)
        list[i] = found[i].Id;
      count = needed;
      return NtmsApiErrors.NTMS_SUCCESS;
    }

    /// <summary>The objects of the type in the container: a library's drives, slots, requests and media; a pool's pools and media; media's partitions; a partition's logical media.</summary>
    public static int EnumerateNtmsObject(int session, ref Guid container, Guid[] list, ref int count, NtmsObjectsTypes type, int options)
    {
      if (session != Session)
        return InvalidHandle;
      Guid inside = container;
      int code = 0;
      int enumerated = count;
      List<RsmObject> found = RsmModel.Update(delegate(RsmModel model)
      {
        RsmObject holder = model.Find(inside, null);
        if (holder == null)
        {
          code = RsmModel.NotFound;
          return null;
        }
        if (type == NtmsObjectsTypes.NTMS_PHYSICAL_MEDIA && holder.Kind == "Library")
          return model.All("Media").FindAll(delegate(RsmObject m) { return m.Location != Guid.Empty && model.LibraryOf(m.Location) == inside; });
        if (type == NtmsObjectsTypes.NTMS_PHYSICAL_MEDIA && holder.Kind == "Pool")
          return model.All("Media").FindAll(delegate(RsmObject m) { return m.Pool == inside; });
        return model.All(Kind(type)).FindAll(delegate(RsmObject o) { return o.Container == inside; });
      });
      if (code != 0)
        return code;
      code = Enumerate(found, list, ref enumerated);
      count = enumerated;
      return code;
    }

    /// <summary>Every object of the type; for media pools, the top-level ones.</summary>
    public static int EnumerateNtmsObjectNull(int session, IntPtr container, Guid[] list, ref int count, NtmsObjectsTypes type, int options)
    {
      if (session != Session)
        return InvalidHandle;
      List<RsmObject> found = RsmModel.Update(delegate(RsmModel model)
      {
        return model.All(Kind(type)).FindAll(delegate(RsmObject o) { return type != NtmsObjectsTypes.NTMS_MEDIA_POOL || o.Container == Guid.Empty; });
      });
      return Enumerate(found, list, ref count);
    }

    /// <summary>Reads one object of the kind into the struct, which must have its size set.</summary>
    private static int Information<T>(int session, Guid id, ref T info, int size, NtmsObjectsTypes type, Func<RsmModel, RsmObject, T> fill)
    {
      if (session != Session)
        return InvalidHandle;
      if (size != Marshal.SizeOf(typeof(T)))
        return InvalidParameter;
      T result = info;
      bool found = RsmModel.Update(delegate(RsmModel model)
      {
        RsmObject o = model.Find(id, Kind(type));
        if (o != null)
          result = fill(model, o);
        return o != null;
      });
      info = result;
      return found ? NtmsApiErrors.NTMS_SUCCESS : RsmModel.NotFound;
    }

    public static int GetNtmsObjectInformation(int session, ref Guid id, ref MediaPoolInfo info)
    {
      int size = info.dwSize;
      return Information(session, id, ref info, size, NtmsObjectsTypes.NTMS_MEDIA_POOL, delegate(RsmModel model, RsmObject o)
      {
        MediaPoolInfo pool = new MediaPoolInfo();
        pool.dwSize = size;
        pool.ParentGUID = o.Container;
        pool.SzName = o.Name;
        pool.PoolType = (PoolTypeEnum)o.PoolType;
        return pool;
      });
    }

    public static int GetNtmsObjectInformation(int session, ref Guid id, ref LibraryInfo info)
    {
      int size = info.dwSize;
      return Information(session, id, ref info, size, NtmsObjectsTypes.NTMS_LIBRARY, delegate(RsmModel model, RsmObject o)
      {
        LibraryInfo library = new LibraryInfo();
        library.dwSize = size;
        library.SzName = o.Name;
        return library;
      });
    }

    public static int GetNtmsObjectInformation(int session, ref Guid id, ref DriveInfo info)
    {
      int size = info.dwSize;
      return Information(session, id, ref info, size, NtmsObjectsTypes.NTMS_DRIVE, delegate(RsmModel model, RsmObject o)
      {
        DriveInfo drive = new DriveInfo();
        drive.dwSize = size;
        drive.SzName = o.Name;
        drive.State = (NtmsDriveState)o.State;
        drive.DriveType = o.DriveType;
        drive.Library = o.Container;
        drive.SzDeviceName = o.DeviceName;
        drive.Enabled = o.Enabled;
        drive.dwOperationalState = (OperationalState)o.OperationalState;
        return drive;
      });
    }

    public static int GetNtmsObjectInformation(int session, ref Guid id, ref DriveTypeInfo info)
    {
      int size = info.dwSize;
      return Information(session, id, ref info, size, NtmsObjectsTypes.NTMS_DRIVE_TYPE, delegate(RsmModel model, RsmObject o)
      {
        DriveTypeInfo driveType = new DriveTypeInfo();
        driveType.dwSize = size;
        driveType.DeviceType = (WelmeVio.RSM.DeviceType)o.DeviceType;
        return driveType;
      });
    }

    public static int GetNtmsObjectInformation(int session, ref Guid id, ref PhysicalMediaInfo info)
    {
      int size = info.dwSize;
      return Information(session, id, ref info, size, NtmsObjectsTypes.NTMS_PHYSICAL_MEDIA, delegate(RsmModel model, RsmObject o)
      {
        PhysicalMediaInfo media = new PhysicalMediaInfo();
        media.dwSize = size;
        media.Location = o.Location;
        media.LocationType = model.Find(o.Location, "Drive") != null ? LocationTypes.NTMS_LOCATION_DRIVE : LocationTypes.NTMS_LOCATION_STORAGESLOT;
        media.SzName = o.Name;
        media.SzDescription = o.Description;
        media.MountedPartition = o.MountedPartition;
        media.MediaPool = o.Pool;
        return media;
      });
    }

    public static int GetNtmsObjectInformation(int session, ref Guid id, ref PartitionInfo info)
    {
      int size = info.dwSize;
      return Information(session, id, ref info, size, NtmsObjectsTypes.NTMS_PARTITION, delegate(RsmModel model, RsmObject o)
      {
        // Only dwSize is set and the other fields keep their defaults, whereas ntmsapi fills in
        // the partition's details.
        PartitionInfo partition = new PartitionInfo();
        partition.dwSize = size;
        return partition;
      });
    }

    public static int GetNtmsObjectInformation(int session, ref Guid id, ref MediaTypeInfo info)
    {
      int size = info.dwSize;
      return Information(session, id, ref info, size, NtmsObjectsTypes.NTMS_MEDIA_TYPE, delegate(RsmModel model, RsmObject o)
      {
        // Only dwSize is set and the other fields keep their defaults, whereas ntmsapi fills in
        // the media type's details.
        MediaTypeInfo mediaType = new MediaTypeInfo();
        mediaType.dwSize = size;
        return mediaType;
      });
    }

    public static int GetNtmsObjectInformation(int session, ref Guid id, ref LibRequestInfo info)
    {
      int size = info.dwSize;
      return Information(session, id, ref info, size, NtmsObjectsTypes.NTMS_LIBREQUEST, delegate(RsmModel model, RsmObject o)
      {
        LibRequestInfo request = new LibRequestInfo();
        request.dwSize = size;
        request.created = new SYSTEMTIME(o.Created);
        request.State = (LibRequestState)o.State;
        return request;
      });
    }

    public static int GetNtmsObjectInformation(int session, ref Guid id, ref SlotInfo info)
    {
      int size = info.dwSize;
      return Information(session, id, ref info, size, NtmsObjectsTypes.NTMS_STORAGESLOT, delegate(RsmModel model, RsmObject o)
      {
        // Only dwSize is set and the other fields keep their defaults, whereas ntmsapi fills in
        // the slot's details.
        SlotInfo slot = new SlotInfo();
        slot.dwSize = size;
        return slot;
      });
    }

    /// <summary>Runs an operation on the model; an unknown session is refused.</summary>
    private static int Operation(int session, Func<RsmModel, int> operation)
    {
      if (session != Session)
        return InvalidHandle;
      return RsmModel.Update(operation);
    }

    /// <summary>Loads the media that holds the logical media into the drive.</summary>
    public static int MountNtmsMedia(int session, ref Guid logicalMedia, ref Guid drive, int count, NtmsMountOptions options, NtmsMountPriority priority, int timeout, IntPtr mountInformation)
    {
      // Only this one logical media and drive are handled, and count, options, priority, timeout
      // and mountInformation are ignored. The MountNtmsMedia in ntmsapi takes arrays of count ids
      // and waits up to the timeout for the mount.
      Guid logicalId = logicalMedia, driveId = drive;
      return Operation(session, delegate(RsmModel model)
      {
        RsmObject logical = model.Find(logicalId, "LogicalMedia");
        RsmObject target = model.Find(driveId, "Drive");
        RsmObject partition = logical == null ? null : model.Find(logical.Container, "Partition");
        RsmObject media = partition == null ? null : model.Find(partition.Container, "Media");
        if (target == null || media == null)
          return RsmModel.NotFound;
        if (media.Location == Guid.Empty)
          return RsmModel.MediaOffline;
        if (!target.Enabled || !media.Enabled || !model.Find(target.Container, "Library").Enabled)
          return RsmModel.ResourceDisabled;
        if (target.State == 1 && media.Location != driveId)
          return RsmModel.Busy;
        RsmObject oldDrive = model.Find(media.Location, "Drive");
        if (oldDrive != null && oldDrive != target)
          oldDrive.State = 0;
        media.Location = driveId;
        media.MountedPartition = partition.Id;
        target.State = 1;
        model.Request(target.Container);
        return RsmModel.Success;
      });
    }

    /// <summary>Takes a mounted partition's media out of its drive: at once (2) back to its slot, or deferred (1).</summary>
    public static int DismountNtmsMedia(int session, ref Guid partition, int count, int options)
    {
      // Only the one partition is dismounted and count is ignored, unlike ntmsapi, where count
      // gives the length of an array of ids.
      Guid partitionId = partition;
      return Operation(session, delegate(RsmModel model)
      {
        RsmObject media = model.All("Media").Find(delegate(RsmObject m) { return m.MountedPartition == partitionId; });
        if (media == null)
          return RsmModel.NotFound;
        RsmObject drive = model.Find(media.Location, "Drive");
        model.Request(drive.Container);
        if (options == (int)NtmsDismountOptions.NTMS_DISMOUNT_DEFERRED)
        {
          drive.State = 7;
          return RsmModel.Success;
        }
        drive.State = 0;
        media.Location = media.HomeSlot;
        media.MountedPartition = Guid.Empty;
        return RsmModel.Success;
      });
    }

    /// <summary>Returns the drive's media to its slot.</summary>
    public static int DismountNtmsDrive(int session, ref Guid drive)
    {
      // The media goes back to its slot at once in the model, whereas the DismountNtmsDrive in
      // ntmsapi queues the move.
      Guid driveId = drive;
      return Operation(session, delegate(RsmModel model)
      {
        RsmObject target = model.Find(driveId, "Drive");
        if (target == null)
          return RsmModel.NotFound;
        RsmObject media = model.All("Media").Find(delegate(RsmObject m) { return m.Location == driveId; });
        if (media == null)
          return RsmModel.InvalidState;
        target.State = 0;
        media.Location = media.HomeSlot;
        media.MountedPartition = Guid.Empty;
        model.Request(target.Container);
        return RsmModel.Success;
      });
    }

    public static int EjectNtmsMedia(int session, ref Guid media, ref Guid ejectOperation, int action)
    {
      // The action is not passed on, so every eject goes to the model's Eject alike. The
      // EjectNtmsMedia in ntmsapi uses the action to start, stop or queue the eject.
      Guid mediaId = media;
      Guid request = Guid.Empty;
      int code = Operation(session, delegate(RsmModel model)
      {
        RsmObject target = model.Find(mediaId, "Media");
        return target == null ? RsmModel.NotFound : model.Eject(target, out request);
      });
      ejectOperation = request;
      return code;
    }

    public static int DeallocateNtmsMedia(int session, ref Guid logicalMedia, int options)
    {
      Guid logicalId = logicalMedia;
      return Operation(session, delegate(RsmModel model)
      {
        RsmObject logical = model.Find(logicalId, "LogicalMedia");
        if (logical == null)
          return RsmModel.NotFound;
        model.Objects.Remove(logical);
        return RsmModel.Success;
      });
    }

    public static int AccessNtmsLibraryDoor(int session, ref Guid library, NtmsInventoryMethod action)
    {
      Guid libraryId = library;
      return Operation(session, delegate(RsmModel model)
      {
        RsmObject target = model.Find(libraryId, "Library");
        if (target == null)
          return RsmModel.NotFound;
        if (!target.Enabled)
          return RsmModel.ResourceDisabled;
        target.DoorAccesses++;
        model.Request(libraryId);
        return RsmModel.Success;
      });
    }

    /// <summary>The pool's path "Parent\Child" as ANSI with its NUL, into a buffer of <c>size</c> bytes.</summary>
    public static int GetNtmsMediaPoolName(int session, ref Guid pool, IntPtr buffer, ref int size)
    {
      Guid poolId = pool;
      string path = null;
      int code = Operation(session, delegate(RsmModel model)
      {
        for (RsmObject at = model.Find(poolId, "Pool"); at != null; at = model.Find(at.Container, "Pool"))
          path = path == null ? at.Name : at.Name + "\\" + path;
        return path == null ? RsmModel.NotFound : RsmModel.Success;
      });
      if (code != RsmModel.Success)
        return code;
      byte[] name = Encoding.Default.GetBytes(path + "\0");
      if (size < name.Length)
      {
        size = name.Length;
        return NtmsApiErrors.ERROR_INSUFFICIENT_BUFFER;
      }
      Marshal.Copy(name, 0, buffer, name.Length);
      size = name.Length;
      return NtmsApiErrors.NTMS_SUCCESS;
    }

    public static int InventoryNtmsLibrary(int session, ref Guid library, NtmsInventoryMethod method)
    {
      // The method is ignored and no slot is scanned; only a request is recorded. The
      // InventoryNtmsLibrary in ntmsapi inventories the library by the method given.
      Guid libraryId = library;
      return Operation(session, delegate(RsmModel model)
      {
        if (model.Find(libraryId, "Library") == null)
          return RsmModel.NotFound;
        model.Request(libraryId);
        return RsmModel.Success;
      });
    }

    public static int MoveToNtmsMediaPool(int session, ref Guid media, ref Guid pool)
    {
      Guid mediaId = media, poolId = pool;
      return Operation(session, delegate(RsmModel model)
      {
        RsmObject target = model.Find(mediaId, "Media");
        if (target == null)
          return RsmModel.NotFound;
        if (model.Find(poolId, "Pool") == null)
          return RsmModel.InvalidMediaPool;
        target.Pool = poolId;
        model.Request(target.Location == Guid.Empty ? Guid.Empty : model.LibraryOf(target.Location));
        return RsmModel.Success;
      });
    }

    private static int SetEnabled(int session, NtmsObjectsTypes type, Guid id, bool enabled)
    {
      return Operation(session, delegate(RsmModel model)
      {
        RsmObject target = model.Find(id, Kind(type));
        if (target == null)
          return RsmModel.NotFound;
        target.Enabled = enabled;
        return RsmModel.Success;
      });
    }

    public static int EnableNtmsObject(int session, NtmsObjectsTypes type, ref Guid id)
    {
      return SetEnabled(session, type, id, true);
    }

    public static int DisableNtmsObject(int session, NtmsObjectsTypes type, ref Guid id)
    {
      return SetEnabled(session, type, id, false);
    }
  }
}
