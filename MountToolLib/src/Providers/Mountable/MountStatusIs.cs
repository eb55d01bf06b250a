namespace MountToolLib.Providers.Mountable
{
	/// <summary>What is found at an exposed path, from least to most mounted; above 2 means something is exposed there.</summary>
	public enum MountStatusIs
	{
		NotMounted = 1,
		PathExists = 2,
		PathHasContents = 3,
		Mounted = 4
	}
}
