namespace Torritix.Common.Communication
{
	/// <summary>
	/// The names under which the Toad app and this library meet: the external command service's
	/// pipe address and the start-up semaphores.
	/// </summary>
	public static class ToadAddresses
	{
		public const string ToadExtCommandService = "net.pipe://localhost/Torritix/Toad/ExtCommandService";
		public const string TorritixToadAppStartingSemaphoreName = "Torritix.Toad.AppStarting";
		public const string TorritixToadSingletonServicesSemaphoreName = "Torritix.Toad.SingletonServices";
	}
}
