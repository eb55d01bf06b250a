/*
 * Tracks which mountables are exposed and by how many clients, keyed by lower-cased source path.
 * The persisted list is the saved form and the dictionary is the working form. Init rebuilds the
 * dictionary from the list after construction or deserialization, and every change to the
 * dictionary ends with SaveSettings copying it back into the list. The first expose of a path
 * mounts it; later expose and unexpose requests go to its record, and a record whose client count
 * reaches zero is removed and unmounted.
 */
using System;
using System.Runtime.Serialization;
using System.Collections;
using System.Collections.Generic;


using WelmeVio.Settings;

namespace MountToolLib.Services
{
    [Serializable]
    [ClassSetting(ClassSectionType.UserSettings)]
    public class MountablesService : SettingsBase
    {
        #region Private Fields
        [Setting]
        private ArrayList exposedMountables;
        /// <summary>
        /// Not marked as a setting, so it is rebuilt rather than restored.
        /// </summary>
        private Dictionary<string, ExposedMountable> exposedMountableDict;
        #endregion
        
        #region Constructors
        public MountablesService()
            : base()
        {
            exposedMountables = new ArrayList();
            Init();
        }

        /// <summary>
        /// Leaves the dictionary unset; OnDeserialization calls Init to build it.
        /// </summary>
        public MountablesService(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        #endregion

        #region OnDeserialization
        public override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            Init();
        }
        #endregion

        #region Private Methods
        private void Init()
        {
            // Rebuilds when the dictionary is missing or its count differs from the list; equal
            // counts keep the existing dictionary.
            if ((exposedMountableDict == null) || ((exposedMountables != null) && (exposedMountables.Count != exposedMountableDict.Count)))
            {
                exposedMountableDict = new Dictionary<string, ExposedMountable>();

                if ((exposedMountables != null) && (exposedMountables.Count > 0))
                {
                    foreach (ExposedMountable em in exposedMountables)
                    {
                        // Keys ignore case, so C:\A.vhd and c:\a.vhd share one entry.
                        exposedMountableDict.Add(em.Mountable.SourcePath.ToLower(), em);
                    }
                }
            }
        }
        #endregion
 
        #region Public Methods
        /// <summary>
        /// Returns true when nothing needed unmounting, and false after removing and unmounting
        /// idle entries and saving.
        /// </summary>
        public bool CheckClients(List<Guid> remainingClients)
        {
            // A service restored with this one may check before this one's OnDeserialization ran.
            Init();
            List<ExposedMountable> results = new List<ExposedMountable>();

            foreach (ExposedMountable em in exposedMountableDict.Values)
            {
                em.CheckClients(remainingClients);

                // Only entries left with no clients that are still mounted are collected.
                if ((em.ClientCount <= 0) && em.Mountable.IsMounted)
                {
                    results.Add(em);
                }
            }

            if (results.Count == 0)
            {
                return true;
            }


            // Entries leave the dictionary before unmounting, so a failed unmount does not keep
            // them tracked.
            results.ForEach(delegate(ExposedMountable exposed)
            {
                exposedMountableDict.Remove(exposed.Mountable.SourcePath.ToLower());
            });

            UnmountList(
                results.ConvertAll<IMountable>(
                    delegate(ExposedMountable exposed) { return exposed.Mountable; }));

            SaveSettings();
            return false;
        }

        public static void UnmountList(List<IMountable> mountablesToUnmount)
        {
            // Each pass unmounts what it can. A mountable waits while another in the list has its
            // source under this one's exposed path: with A exposed at C:\M and B sourced from
            // C:\M\b.vhd, B goes in the first pass and A in the next.
            while (mountablesToUnmount.Count > 0)
            {
                int preCount = mountablesToUnmount.Count;
                Exception xcp = null;


                foreach (IMountable mountableToUnmount in mountablesToUnmount)
                {

                    if (!mountablesToUnmount.Exists(delegate(IMountable mountable)
                    {
                        // Trimming and re-adding one backslash makes C:\M and C:\M\ both test the
                        // prefix C:\M\, while C:\MX does not match.
                        // A mountable exposed at no path (a VHD whose partitions are exposed) holds none.
                        return mountableToUnmount.ExposedPath != null && mountable.SourcePath.StartsWith(mountableToUnmount.ExposedPath.TrimEnd(new char[]{'\\'}) + @"\");
                    }))
                    {
                        try
                        {
                            mountableToUnmount.Unmount();
                        }
                        catch (Exception e)
                        {
                            xcp = e;
                        }
                    }
                }

                // Keeps only those still mounted for the next pass.
                mountablesToUnmount = mountablesToUnmount.FindAll(delegate(IMountable mountable){return mountable.IsMounted;});

                // A pass that unmounts nothing stops the loop and logs the last exception of that
                // pass, or null if none was thrown.
                if (preCount == mountablesToUnmount.Count)
                {
                    WelmeVio.Logging.EventLog.AlternateLog("Service Cleanup", string.Format("Couldn't cleanup unneeded exposed mounts: {0}", xcp));

                    break;
                }
            }
        }

        protected void SaveSettings()
        {
            // A fresh list replaces the old one, so the saved list matches the dictionary at this
            // point.
            exposedMountables = new ArrayList();

            if (exposedMountableDict != null)
            {
                foreach (ExposedMountable em in exposedMountableDict.Values)
                {
                    exposedMountables.Add(em);
                }
            }
        }

        public void ExposeMountable(ExposeMountableEventArgs args)
        {

            if ((args.Mountable == null) || (args.Mountable.SourcePath == null))
            {
                return;
            }
            string key = args.Mountable.SourcePath.ToLower();

            if (!exposedMountableDict.ContainsKey(key))
            {
                // First request for this path: mount it, then record it with the requesting task
                // id.
                args.Mountable.Mount();
                exposedMountableDict.Add(key, new ExposedMountable(args.Mountable, args.TaskId));
            }
            else
            {
                ExposedMountable exposed = exposedMountableDict[key];
 
                // Later requests go to the existing record; if its client count ends at zero, the
                // entry is dropped and the mountable is unmounted.
                exposed.RequestExposeMountable(args);

                if (exposed.ClientCount == 0)
                {
                    exposedMountableDict.Remove(key);
                    args.Mountable.Unmount();
                }
            }                
            SaveSettings();
        }

        public void UnexposeMountable(UnexposeMountableEventArgs args)
        {
            if ((args.Mountable == null) || (args.Mountable.SourcePath == null))
            {
                return;
            }
            string key = args.Mountable.SourcePath.ToLower();

            // An unknown path returns without setting IsHandled.
            if (!exposedMountableDict.ContainsKey(key))
            {
                return;
            }
            ExposedMountable exposed = exposedMountableDict[key];

            exposed.RequestUnexposeMountable(args);

            if (exposed.ClientCount == 0)
            {
                exposedMountableDict.Remove(key);
                args.Mountable.Unmount();
            }

            args.IsHandled = true;
            SaveSettings();
        }
        #endregion
    }
}
