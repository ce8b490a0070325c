using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Torritix.Common.Enums;
using Torritix.Common.Map;
using Xunit;

namespace Torritix.Toad.Tests
{
	/// <summary>
	/// The tests share Mono's registry, named semaphores and static state, so they run one at a
	/// time.
	/// </summary>
	[CollectionDefinition("Toad", DisableParallelization = true)]
	public class ToadCollection : ICollectionFixture<ToadFixture>
	{
	}

	/// <summary>
	/// Points Mono's registry at a temporary folder before the first registry use.
	/// </summary>
	public class ToadFixture : IDisposable
	{
		public readonly string RegistryDir = Path.Combine(Path.GetTempPath(), "torritix-toad-tests-" + Guid.NewGuid().ToString("N"));

		/// <summary>
		/// The folder of the tests, where the stand-in Toad.exe is copied.
		/// </summary>
		public readonly string TestsDir = Path.GetDirectoryName(new Uri(typeof(ToadFixture).Assembly.CodeBase).LocalPath);

		public ToadFixture()
		{
			Directory.CreateDirectory(RegistryDir);
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryDir);
		}

		public ToadAppId Install(int nIdentity, string sInstallDir)
		{
			ToadAppId toadAppId = new ToadAppId() { App = EnumToadShortAppName.Toad, Identity = nIdentity, Version = new Version(9, 1) };
			using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(ToadRegistry.RegistryKeyNameApp(toadAppId)))
			{
				registryKey.SetValue(ToadRegistry.ValueName_INSTALLDIR, sInstallDir);
			}
			return toadAppId;
		}

		/// <summary>
		/// Looks for up to nSearchMs for the stand-ins started from the tests' folder, waits for
		/// them to end (they end when their input does) and kills any that still wait for a line;
		/// returns how many it found.
		/// </summary>
		public int EndStandIns(int nSearchMs)
		{
			string sStandInSpec = Path.Combine(TestsDir, Torritix.Common.CommonConstants.AppFileNameWExtention);
			List<Process> listStandIns = new List<Process>();
			for (int nMsec = 0; listStandIns.Count == 0 && nMsec <= nSearchMs; nMsec += 10)
			{
				foreach (string sProcDir in Directory.GetDirectories("/proc"))
				{
					int nPid;
					try
					{
						if (int.TryParse(Path.GetFileName(sProcDir), out nPid) && File.ReadAllText(Path.Combine(sProcDir, "cmdline")).Contains(sStandInSpec))
						{
							listStandIns.Add(Process.GetProcessById(nPid));
						}
					}
					catch (Exception)
					{
						// The process ended meanwhile.
					}
				}
				Thread.Sleep(10);
			}
			foreach (Process process in listStandIns)
			{
				if (!process.WaitForExit(10000))
				{
					process.Kill();
				}
			}
			return listStandIns.Count;
		}

		public void Dispose()
		{
			Directory.Delete(RegistryDir, true);
		}
	}
}
