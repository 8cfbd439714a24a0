// Stand-in for the asset bundle helper: the name of the platform it runs on.
namespace AssetBundles
{
	public static class Utility
	{
		public static string GetPlatformName()
		{
			return System.OperatingSystem.IsWindows() ? "Windows" : System.OperatingSystem.IsMacOS() ? "OSX" : "Linux";
		}
	}
}
