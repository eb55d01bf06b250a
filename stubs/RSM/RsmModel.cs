// The model behind the Removable Storage Manager stand-in (Calls, and the RSM tool): libraries,
// drive types, drives, slots, media with their partitions and logical media, media pools and
// library requests, kept as XML in $WELMEVIO_STUBS/rsm.xml and changed under a lock file, one call
// at a time. A test or a user writes the file; each object is an <RsmObject> with its Kind and the
// fields that kind uses (see the field comments). Every operation records a library request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

namespace WelmeVio.Stubs.Rsm
{
	public class RsmObject
	{
		public Guid Id;
		/// <summary>Library, DriveType, Drive, Slot, Media, Partition, LogicalMedia, Pool, MediaType or Request.</summary>
		public string Kind;
		public string Name = "";
		public string Description = "";
		/// <summary>Drive: the tape device's name.</summary>
		public string DeviceName = "";
		/// <summary>Drive, Slot, Request: its library. Pool: its parent pool. Partition: its media. LogicalMedia: its partition.</summary>
		public Guid Container;
		/// <summary>Drive: its DriveType.</summary>
		public Guid DriveType;
		/// <summary>DriveType: the device type (31 tape, 51 DVD).</summary>
		public int DeviceType;
		/// <summary>Media: the slot or drive it is in; empty when it is offline (ejected).</summary>
		public Guid Location;
		/// <summary>Media: the slot it goes back to.</summary>
		public Guid HomeSlot;
		/// <summary>Media: its pool.</summary>
		public Guid Pool;
		/// <summary>Media: the partition mounted in a drive.</summary>
		public Guid MountedPartition;
		/// <summary>Pool: 1 free (scratch), 2 foreign, 3 import, 1000 application.</summary>
		public int PoolType;
		/// <summary>Drive: 0 dismounted, 1 mounted, 7 dismountable. Request: 1 in process, 2 passed.</summary>
		public int State;
		/// <summary>Drive: its operational state (0 ready).</summary>
		public int OperationalState;
		/// <summary>Library, Drive, Media: a disabled one refuses mounts (and a library its door).</summary>
		public bool Enabled = true;
		/// <summary>Request: when it was made (UTC).</summary>
		public DateTime Created;
		/// <summary>Library: how often its door was opened.</summary>
		public int DoorAccesses;
	}

	public class RsmModel
	{
		public const int Success = 0;
		public const int NotFound = 4312;
		public const int MediaOffline = 4304;
		public const int ResourceDisabled = 4309;
		public const int Busy = 170;
		public const int InvalidState = 5023;
		public const int InvalidMediaPool = 4302;

		public List<RsmObject> Objects = new List<RsmObject>();

		public static string FilePath
		{
			get { return Path.Combine(StandInState.Folder, "rsm.xml"); }
		}

		private static readonly object inProcess = new object();

		/// <summary>Loads the model, applies the change, and saves it, holding the lock throughout.</summary>
		public static T Update<T>(Func<RsmModel, T> change)
		{
			Directory.CreateDirectory(StandInState.Folder);
			lock (inProcess)
			using (FileStream lockFile = Lock())
			{
				XmlSerializer serializer = new XmlSerializer(typeof(RsmModel));
				RsmModel model;
				if (File.Exists(FilePath))
				{
					using (FileStream stream = File.OpenRead(FilePath))
						model = (RsmModel)serializer.Deserialize(stream);
				}
				else
					model = new RsmModel();
				T result = change(model);
				using (FileStream stream = File.Create(FilePath + ".new"))
					serializer.Serialize(stream, model);
				File.Copy(FilePath + ".new", FilePath, true);
				File.Delete(FilePath + ".new");
				return result;
			}
		}

		/// <summary>The lock file, locked against other processes (a record lock).</summary>
		private static FileStream Lock()
		{
			FileStream lockFile = new FileStream(FilePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
			for (int attempt = 0; ; attempt++)
			{
				try
				{
					lockFile.Lock(0, 1);
					return lockFile;
				}
				catch (IOException)
				{
					if (attempt > 400)
					{
						lockFile.Dispose();
						throw;
					}
					Thread.Sleep(50);
				}
			}
		}

		public RsmObject Find(Guid id, string kind)
		{
			return Objects.Find(delegate(RsmObject o) { return o.Id == id && (kind == null || o.Kind == kind); });
		}

		public List<RsmObject> All(string kind)
		{
			return Objects.FindAll(delegate(RsmObject o) { return o.Kind == kind; });
		}

		/// <summary>The library that a slot or drive belongs to.</summary>
		public Guid LibraryOf(Guid location)
		{
			RsmObject place = Find(location, null);
			return place == null ? Guid.Empty : place.Container;
		}

		/// <summary>Records a finished request of the library; returns its id.</summary>
		public Guid Request(Guid library)
		{
			RsmObject request = new RsmObject();
			request.Id = Guid.NewGuid();
			request.Kind = "Request";
			request.Container = library;
			request.Created = DateTime.UtcNow;
			request.State = 2;
			Objects.Add(request);
			return request.Id;
		}

		/// <summary>Takes the media out of the library: it goes offline, out of any drive.</summary>
		public int Eject(RsmObject media, out Guid request)
		{
			request = Guid.Empty;
			if (media.Location == Guid.Empty)
				return MediaOffline;
			Guid library = LibraryOf(media.Location);
			RsmObject drive = Find(media.Location, "Drive");
			if (drive != null)
				drive.State = 0;
			media.Location = Guid.Empty;
			media.MountedPartition = Guid.Empty;
			request = Request(library);
			return Success;
		}
	}
}
