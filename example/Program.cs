using System;
using Torritix.Common.Enums;
using Torritix.Common.Map;
using Torritix.Toad.Communication;
using Torritix.Toad.Interprocess;

namespace Torritix.Toad.Example
{
	/// <summary>
	/// Sends its first argument to the Toad app's external command service, starting the app when
	/// it is not up.
	/// </summary>
	class Program
	{
		#region static int Main(string[] args)

		static int Main(string[] args)
		{
			string sCommand = (args.Length > 0) ? args[0] : "";
			ToadAppId toadAppId = new ToadAppId() { App = EnumToadShortAppName.Toad, Identity = 2 };
			ToadSingletonServicesHelper.AllowedToStartToadProcess = true;
			try
			{
				bool bResult = ToadExtCommandChannelManager.RunOperation(service => service.ExecuteCommand(sCommand), toadAppId);
				Console.WriteLine("ExecuteCommand('{0}') returned {1}", sCommand, bResult);
				return bResult ? 0 : 1;
			}
			catch (Exception exception)
			{
				Console.WriteLine(exception.Message);
				return 2;
			}
		}
		#endregion
	}
}
