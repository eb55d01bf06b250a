using System;
using System.Collections;
using System.Collections.Generic;
using WelmeVio.Globalization;
using WelmeVio.Logging;
using WelmeVio.Settings;
using WelmeVio.IO;

namespace MountToolLib.Services
{
    using Providers.Mountable;

    /// <summary>
    /// Mounted volumes intended for client mounting (e.g. a client application mounts the volumeRoot or subpath of the exposedRoot).
    /// </summary>
    [Serializable,ClassSetting(ClassSectionType.TypeAndFields)]
    public class ExposedMountable : SettingsBase
    {
        /// <summary>
        /// clients is the persisted ArrayList of Guid. clientIdList is the working list that Init
        /// rebuilds from it.
        /// </summary>
        [Setting] 
        private IMountable mountable;

        [Setting] 
        private ArrayList clients;

        private List<Guid> clientIdList;

        public IMountable Mountable { get { return mountable; } }

        /// <summary>
        /// Number of clients currently recorded as using this mount.
        /// </summary>
        public int ClientCount { get { return clientIdList.Count; } }

        public ExposedMountable(IMountable mountable, Guid clientId)
        {
            this.mountable = mountable;
            
            this.clients = new ArrayList();
            this.clients.Add(clientId);

            this.Init();
        }

        public ExposedMountable(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info,context)
        {
        }

        public override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            this.Init();
        }

        /// <summary>
        /// Called from the constructor, from deserialization and from CheckClients. The list is
        /// rebuilt only when it is null or its count differs from clients; otherwise it is kept.
        /// </summary>
        private void Init()
        {
            // ensure that the status of the mounted object reflects reality
            this.Mountable.EnsureStatusReflectsReality();

            // if there were no clients that we could retrieve, or the number of clients we retrieved is different
            // from the persisted amount of clients in clientId list then
            // re-establish the client id list, based on what's in the clients object
            if (this.clientIdList == null
                ||
                (this.clients != null
                 &&
                 this.clients.Count != this.clientIdList.Count))
            {
                this.clientIdList = new List<Guid>();

                if (this.clients != null && this.clients.Count > 0)
                {
                    // ToArray(typeof(Guid)) throws InvalidCastException if any element is not a
                    // Guid.
                    List<Guid> tmpList = new List<Guid>((Guid[]) this.clients.ToArray(typeof (Guid)));
                    tmpList.ForEach(delegate(Guid temp) { this.clientIdList.Add(temp); });
                }
            }
        }

        /// <summary>
        /// Drops every recorded client missing from realClients, and an empty list clears all. A
        /// null list throws.
        /// </summary>
        public void CheckClients(List<Guid> realClients)
        {
            Init();
            if (realClients.Count == 0)
            {
                this.clientIdList.Clear();
                this.clients.Clear();
                return;
            }

            // Removals are collected first because changing the list inside foreach throws
            // InvalidOperationException.
            List<Guid> removedClients = new List<Guid>();
            foreach (Guid tempGuid in this.clientIdList)
            {
                if (!realClients.Contains(tempGuid))
                {
                    removedClients.Add(tempGuid);
                }
            }

            removedClients.ForEach(
                delegate(Guid clientToRemove)
                {
                    this.clientIdList.Remove(clientToRemove);
                    this.clients.Remove(clientToRemove);
                });
        }

        /// <summary>
        /// Checks whether this exposed mountable is relevant for the request for exposure in the specified args. If so, ensures the
        /// mountable is exposed if need be and records the intention to use this exposed object.
        /// </summary>
        /// <param name="args">The arguments specifying what mountable was requested to be mounted as well as some relevant information such as the original mount point.</param>
        public void RequestExposeMountable(ExposeMountableEventArgs args)
        {
            // We don't want to do anything if this Mountable is not mounted any more.
            if (!this.Mountable.IsMounted)
            {
                // A mount that is no longer mounted has no users, so the list is dropped.
                clientIdList.Clear();
                clients.Clear();
                return;
            }
            else if (args.Mountable.SourcePath.ToLower() != this.Mountable.SourcePath.ToLower())
            {   // The Mountable being requested to be exposed is not the one we are managing here.
                return;
            }

            // Ensure that the client did not request an internal file system name that we don't agree with.
            if (!string.IsNullOrEmpty(args.Mountable.ExposedPath) && (args.Mountable.ExposedPath.ToLower() != this.mountable.ExposedPath.ToLower()))
            {
                // A client that asked for a different exposed path cannot share this mount; the
                // source path and exposed path comparisons ignore case.
                throw new AlreadyMountedException(this.Mountable);
            }

            // The caller gets the existing mountable, so the same mount is reused. The same id can
            // be added more than once.
            args.Mountable = this.Mountable;

            // Record the intention to use this ExposedMountable where it exists in the exposedMountables list, so we know to only
            // unmount it when all clients are done.
            clientIdList.Add(args.TaskId);
            clients.Add(args.TaskId);
        }

        /// <summary>
        /// Records a client as removing its intention to use this Mountable.
        /// </summary>
        /// <param name="args">The arguments specifying which object a client has released.</param>
        public void RequestUnexposeMountable(UnexposeMountableEventArgs args)
        {            
            // Once the mount is gone, all recorded clients are dropped and the request is left
            // unhandled.
            if (!this.Mountable.IsMounted)
            {
                clientIdList.Clear();
                clients.Clear();
                return;
            }
            // Unknown clients are ignored and IsHandled stays false.
            if (!this.clientIdList.Contains(args.TaskId))
            {
                return;
            }
            else if (args.Mountable.SourcePath.ToLower() != this.mountable.SourcePath.ToLower())
            {   // The Mountable being requested isn't the Mountable being managed here.
                return;
            }

            // Remove the intention to use this Mountable and look for people using different mounts

            clientIdList.Remove(args.TaskId);
            clients.Remove(args.TaskId);
            // List.Remove drops one occurrence, so an id added twice needs two releases.
            args.IsHandled = true;
        }
    }
}
