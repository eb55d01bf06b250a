/*
 * Carries the task id and mountable for requests to expose or unexpose a mountable. The unexpose
 * arguments hold a settable handled flag that starts false. The expose arguments let the mountable
 * be replaced and report handled from the mountable's own mounted state.
 */
using System;

namespace MountToolLib
{
    [Serializable]
    public class UnexposeMountableEventArgs : EventArgs
    {
        #region Private Fields
        private Guid taskId;
        private IMountable mountable;
        private bool isHandled;
        #endregion

        #region Public Properties
        public Guid TaskId
        {
            get { return taskId; }
        }
        public IMountable Mountable
        {
            get { return mountable; }
        }

        public bool IsHandled
        {
            get { return isHandled; }
            set { isHandled = value; }
        }
        #endregion

        #region Constructors
        public UnexposeMountableEventArgs(Guid taskId, IMountable mountable)
        {
            this.taskId = taskId;
            this.mountable = mountable;
            isHandled = false;
        }
        #endregion
    }

    [Serializable]
    public class ExposeMountableEventArgs : EventArgs
    {
        #region Private Fields
        private Guid taskId;
        private IMountable mountable;
        #endregion

        #region Public Properties
        public Guid TaskId
        {
            get { return taskId; }
        }
        public IMountable Mountable
        {
            get { return mountable; }
            set { mountable = value; }
        }
        /// <summary>
        /// No field backs this: it is read from the mountable on each access, so it turns true once
        /// that mountable reports itself mounted.
        /// </summary>
        public bool IsHandled
        {
            get { return mountable.IsMounted; }
        }
        #endregion

        #region Constructors
        public ExposeMountableEventArgs(Guid taskId, IMountable mountable)
        {
            this.taskId = taskId;
            this.mountable = mountable;
        }
        #endregion
    }
}
