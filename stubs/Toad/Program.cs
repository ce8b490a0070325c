// A stand-in for the Toad app, which this machine lacks. It does the host's part that the library
// relies on and no more: with --install it writes its own folder as INSTALLDIR (the installer's
// part); otherwise it marks itself starting, holds the singleton services semaphore, hosts the
// external command service until a line is read from its standard input or that input ends, and
// then runs the shutdown callbacks.
using System;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Microsoft.Win32;
using Torritix.Common.Communication;
using Torritix.Common.Enums;
using Torritix.Common.Map;
using Torritix.Toad.Interprocess;

namespace Torritix.Toad.Stub
{
	class Program
	{
		/// <summary>
		/// The app that the example reaches.
		/// </summary>
		static readonly ToadAppId s_toadAppId = new ToadAppId() { App = EnumToadShortAppName.Toad, Identity = 2 };

		#region static int Main(string[] args)

		static int Main(string[] args)
		{
			if (args.Length > 0 && args[0] == "--install")
			{
				string sInstallDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				using (RegistryKey registryKeyLM = Registry.LocalMachine.CreateSubKey(ToadRegistry.RegistryKeyNameApp(s_toadAppId)))
				{
					registryKeyLM.SetValue(ToadRegistry.ValueName_INSTALLDIR, sInstallDir);
				}
				Console.WriteLine("INSTALLDIR = {0}", sInstallDir);
				return 0;
			}

			ToadProcess.SetInterprocessAppStartingState();
			using (Semaphore semaphoreSingletonServices = new Semaphore(initialCount: 1, maximumCount: 1, name: ToadAddresses.TorritixToadSingletonServicesSemaphoreName))
			{
				semaphoreSingletonServices.WaitOne();
				ServiceHost serviceHost = new ServiceHost(typeof(ToadExtCommandService));
				serviceHost.AddServiceEndpoint(typeof(IToadExtCommandContract), new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport), ToadAddresses.ToadExtCommandService);
				serviceHost.Open();
				ToadProcess.ResetInterprocessAppStartingState();
				Console.WriteLine("Toad stand-in: serving {0}", ToadAddresses.ToadExtCommandService);

				Console.In.ReadLine();

				ToadProcess.ShutdownCallback();
				serviceHost.Close();
				semaphoreSingletonServices.Release();
			}
			return 0;
		}
		#endregion
	}

	/// <summary>
	/// The external command service: prints the command and says whether it was carried out.
	/// </summary>
	class ToadExtCommandService : IToadExtCommandContract
	{
		#region public bool ExecuteCommand(string sCommand)

		public bool ExecuteCommand(string sCommand)
		{
			Console.WriteLine("Toad stand-in: command '{0}'", sCommand);
			return !string.IsNullOrEmpty(sCommand);
		}
		#endregion
	}
}
