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
    }
}
