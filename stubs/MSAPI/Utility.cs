// Stand-in for the Hyper-V WMI imaging service (root\virtualization, Msvm_ImageManagementService).
// Where WMI answers (Windows with Hyper-V) these are the plain WMI calls; Mono's WMI throws
// NotImplementedException, so here GetServiceObject reports the service unavailable (null) and the
// mountables take the VHD driver path instead.
using System;
using System.Management;
using System.Threading;

namespace MountToolLib.Providers.Mountable.VHDMountable.MSAPI
{
	public enum ReturnCode : uint
	{
		Completed = 0,
		Started = 4096,
		Failed = 32768,
		AccessDenied = 32769,
		NotSupported = 32770
	}

	public static class Utility
	{
		/// <summary>The first instance of the class in the scope, or null when there is none or WMI does not answer.</summary>
		public static ManagementObject GetServiceObject(ManagementScope scope, string serviceClass)
		{
			try
			{
				using (ManagementClass management = new ManagementClass(scope, new ManagementPath(serviceClass), null))
				{
					foreach (ManagementObject service in management.GetInstances())
						return service;
				}
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>The method's return value; for a started job, waits for it and gives its result.</summary>
		public static uint GetInvokeResult(ManagementBaseObject outParams, ManagementScope scope, out ManagementObject job, out string jobStatus)
		{
			uint returnCode = (uint)outParams["ReturnValue"];
			job = null;
			jobStatus = "";
			if (returnCode == (uint)ReturnCode.Started)
			{
				job = new ManagementObject(scope, new ManagementPath((string)outParams["Job"]), null);
				job.Get();
				// Job states 3 (starting) and 4 (running) go on; 7 is completed.
				while ((ushort)job["JobState"] == 3 || (ushort)job["JobState"] == 4)
				{
					Thread.Sleep(500);
					job.Get();
				}
				jobStatus = (string)job["JobStatus"];
				returnCode = (ushort)job["JobState"] == 7 ? (uint)ReturnCode.Completed : (uint)ReturnCode.Failed;
			}
			return returnCode;
		}

		/// <summary>The device id of the disk drive that the job produced.</summary>
		public static string GetRelatedDriveDeviceIDForJob(ManagementScope scope, ManagementObject job)
		{
			foreach (ManagementObject drive in job.GetRelated("Msvm_DiskDrive"))
				return (string)drive["DeviceID"];
			return null;
		}
	}
}
