namespace MountToolLib
{
    /// <summary>
    /// Lazy holder of the single UI service. The private constructor prevents instances.
    /// </summary>
    public class MountToolUIService
    {
        private static IMountToolUIService instance;

        public static IMountToolUIService Instance
        {
            get
            {
                // Created on first access through MountToolConfiguration.
                if (instance == null)
                {
                    instance = MountToolConfiguration.CreateMountToolUIService();
                }
                return instance;
            }
        }

        private MountToolUIService()
        {
        }

        /// <summary>
        /// Makes the first service built the shared one before it finishes, so what it does while
        /// being built reaches it rather than building another.
        /// </summary>
        internal static void Building(IMountToolUIService service)
        {
            if (instance == null)
            {
                instance = service;
            }
        }
    }
}
