namespace Torritix.Common
{
	public static class CommonConstants
	{
		/// <summary>
		/// The Toad app's executable file name, started from its INSTALLDIR.
		/// </summary>
		public const string AppFileNameWExtention = "Toad.exe";
	}
}
