/*
 * Coordinates app startup across processes through one named semaphore and launches the
 * application executable from its registered install directory. SetInterprocessAppStartingState
 * creates or opens the starting semaphore and keeps the handle in a static field;
 * ResetInterprocessAppStartingState disposes it. While any process holds such a handle,
 * OpenExisting in other processes finds the semaphore and they wait. The two public Wait methods
 * read lazy references and reset them after each read once a value exists, so a later call
 * computes a fresh result. StartToadProcess reads INSTALLDIR from the registry and starts the
 * executable found there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Torritix.Common.Map;

namespace Torritix.Toad.Interprocess
{
	public class ToadProcess : IDisposable
	{
		Process _process;
		string _sInstallDirSpec;

		/// <summary>
		/// Upper bound, in milliseconds, on how long
		/// WaitInterprocessWhileToadAppBeginAndEndStartingImpl polls for the starting semaphore to
		/// appear.
		/// </summary>
		public static readonly int SynchronizeWaitToadAppEntryPointReachedTimeoutMs = 3000;
		public static event Action OnShutdownCallback;

		/// <summary>
		/// This process's handle to the named starting semaphore; it is null whenever this process
		/// has not marked itself as starting.
		/// </summary>
		static Semaphore s_semaphoreToadStarting = null;

		static bool s_bIsInterprocessInsideToadProcess = false;
		/// <summary>
		/// Controls synchronization attempt in the Toad only.
		/// </summary>
		public static bool IsInterprocessInsideToadProcess
		{
			get { return s_bIsInterprocessInsideToadProcess; }
			set { s_bIsInterprocessInsideToadProcess = value; }
		}

		static bool s_bIsInterprocessSingletonServices = false;
		public static bool IsInterprocessSingletonServices
		{
			get { return s_bIsInterprocessSingletonServices; }
			set { s_bIsInterprocessSingletonServices = value; }
		}

		#region private static Torritix.Common.Threading.LazyReference<bool> s_lzrefWaitInterprocessWhileAllToadAppsStarted

		static Torritix.Common.Threading.LazyReference<bool> s_lzrefWaitInterprocessWhileAllToadAppsStarted =
			new Torritix.Common.Threading.LazyReference<bool>(WaitInterprocessWhileAllToadAppsStartedImpl, allowFailedToCreate: true);
		#endregion
		#region public static bool WaitInterprocessWhileAllToadAppsStarted()

		/// <summary>
		/// The reset is checked in finally, so it runs whether or not the read threw, and the next
		/// call waits again instead of reusing a stored result.
		/// </summary>
		public static bool WaitInterprocessWhileAllToadAppsStarted()
		{
			bool bResult = false;
			try
			{
				bResult = s_lzrefWaitInterprocessWhileAllToadAppsStarted.Value;
			}
			finally
			{
				if (s_lzrefWaitInterprocessWhileAllToadAppsStarted.IsValueCreated)
				{
					s_lzrefWaitInterprocessWhileAllToadAppsStarted.Reset();
				}
			}
			return bResult;
		}
		#endregion

		#region private static Torritix.Common.Threading.LazyReference<bool> s_lzrefWaitInterprocessWhileToadAppBeginAndEndStarting

		static Torritix.Common.Threading.LazyReference<bool> s_lzrefWaitInterprocessWhileToadAppBeginAndEndStarting =
			new Torritix.Common.Threading.LazyReference<bool>(WaitInterprocessWhileToadAppBeginAndEndStartingImpl, allowFailedToCreate: true);
		#endregion
		#region public static bool WaitInterprocessWhileToadAppBeginAndEndStarting()

		/// <summary>
		/// Same read-then-reset pattern as WaitInterprocessWhileAllToadAppsStarted.
		/// </summary>
		public static bool WaitInterprocessWhileToadAppBeginAndEndStarting()
		{
			bool bResult = false;
			try
			{
				bResult = s_lzrefWaitInterprocessWhileToadAppBeginAndEndStarting.Value;
			}
			finally
			{
				if (s_lzrefWaitInterprocessWhileToadAppBeginAndEndStarting.IsValueCreated)
				{
					s_lzrefWaitInterprocessWhileToadAppBeginAndEndStarting.Reset();
				}
			}

			return bResult;
		}
		#endregion

		#region public string InstallDirSpec

		public string InstallDirSpec
		{
			get { return _sInstallDirSpec; }
			set { _sInstallDirSpec = value; }
		}

		#endregion

		#region private Process Process

		/// <summary>
		/// Created on first use and kept until Dispose sets it back to null.
		/// </summary>
		private Process Process
		{
			get
			{
				if (_process == null)
				{
					_process = new Process();
				}

				return _process;
			}
		}
		#endregion

		#region public bool Start()

		/// <summary>
		/// Starts the executable named by CommonConstants.AppFileNameWExtention inside
		/// InstallDirSpec. Path.Combine throws on a null directory, which is why StartToadProcess
		/// checks it first. Process.Start returns false when no new process resource was started.
		/// </summary>
		public bool Start()
		{
			Process process = Process;
			process.StartInfo = new ProcessStartInfo(Path.Combine(InstallDirSpec, Torritix.Common.CommonConstants.AppFileNameWExtention));
			bool bStarted = process.Start();
			return bStarted;
		}
		#endregion

		#region public static bool StartToadProcess(ToadAppId toadAppId)

		public static bool StartToadProcess(ToadAppId toadAppId)
		{
			bool bStarted = false;

			// The wrapper is disposed right after launching. Disposing the Process object only
			// releases this side's handle and does not stop the started app.
			using (ToadProcess toadProcess = new ToadProcess())
			{
				toadProcess.InstallDirSpec = ToadRegistry.StringValue(ToadRegistry.ValueName_INSTALLDIR, toadAppId);

				if (toadProcess.InstallDirSpec != null)
				{
					bStarted = toadProcess.Start();
				}
			}

			return bStarted;
		}
		#endregion


		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		private void Dispose(bool disposing)
		{
			if (disposing && (_process != null))
			{
				_process.Dispose();
				_process = null;
			}
		}


		#region public static bool SetInterprocessAppStartingState()

		/// <summary>
		/// Marks this process as starting by creating the named one-slot semaphore, or opening it
		/// if another process already created it. Interlocked.CompareExchange stores the handle
		/// only while the field is still null, so repeated or concurrent calls keep exactly one
		/// handle. A losing call disposes its own copy and returns false.
		/// </summary>
		public static bool SetInterprocessAppStartingState()
		{
			Semaphore semaphoreNew = new Semaphore(initialCount: 1, maximumCount: 1, name: Torritix.Common.Communication.ToadAddresses.TorritixToadAppStartingSemaphoreName);
			Semaphore semaphore = Interlocked.CompareExchange(ref s_semaphoreToadStarting, semaphoreNew, null);
			bool bResult = (semaphore == null);
			if (!bResult)
			{
				semaphoreNew.Dispose();
			}
			return bResult;
		}

		#endregion

		#region public static bool ResetInterprocessAppStartingState()

		/// <summary>
		/// Atomically takes the handle out of the field and disposes it. Returns true only if there
		/// was a handle to release. Once the last handle in any process closes, the named semaphore
		/// disappears and waiters elsewhere stop finding it.
		/// </summary>
		public static bool ResetInterprocessAppStartingState()
		{
			Semaphore semaphore = null;

			using (semaphore = Interlocked.Exchange(ref s_semaphoreToadStarting, null))
			{
			}

			return (semaphore != null);
		}
		#endregion

		#region private static bool WaitInterprocessWhileAllToadAppsStartedImpl()

		/// <summary>
		/// Polls every 300 ms while the starting semaphore can be opened. Each opened handle is
		/// closed at once, so the poll itself does not keep the semaphore alive. The loop ends only
		/// when OpenExisting throws WaitHandleCannotBeOpenedException, after which the method
		/// returns true. With no timeout, it waits as long as some process holds the semaphore.
		/// </summary>
		static bool WaitInterprocessWhileAllToadAppsStartedImpl()
		{
			try
			{
				Semaphore semaphoreToadApps = null;

				while ((semaphoreToadApps = Semaphore.OpenExisting(Torritix.Common.Communication.ToadAddresses.TorritixToadAppStartingSemaphoreName)) != null)
				{
					if (semaphoreToadApps != null)
					{
						using (semaphoreToadApps)
						{
							semaphoreToadApps = null;
						}
					}

					Thread.CurrentThread.Join(300);
				}
			}
			catch (WaitHandleCannotBeOpenedException)
			{
				// Semaphore REALLY is null.
				// OK.
			}

			return true;
		}
		#endregion

		#region private static bool WaitInterprocessWhileToadAppBeginAndEndStartingImpl()

		/// <summary>
		/// First polls every 50 ms for the launched app to create the starting semaphore. With a
		/// 3000 ms limit, nSum takes the values 0, 50, … 3000, giving up to 61 attempts. Whether or
		/// not the semaphore appeared, the probe handle is closed. The method then waits until no
		/// app holds the semaphore and returns that wait's result.
		/// </summary>
		static bool WaitInterprocessWhileToadAppBeginAndEndStartingImpl()
		{
			Semaphore semaphoreToadApps = null;

			int nSum = 0;
			int nDelta = 50;
			while (nSum<=SynchronizeWaitToadAppEntryPointReachedTimeoutMs)
			{
				try
				{
					semaphoreToadApps = Semaphore.OpenExisting(Torritix.Common.Communication.ToadAddresses.TorritixToadAppStartingSemaphoreName);
				}

				catch (WaitHandleCannotBeOpenedException)
				{
					// Semaphore REALLY is null.
					// OK.
				}

				if (semaphoreToadApps != null)
				{
					break;
				}
				else
				{
					Thread.CurrentThread.Join(nDelta);
					nSum += nDelta;
				}
			}

			if (semaphoreToadApps != null)
			{
				using (semaphoreToadApps)
				{
					semaphoreToadApps = null;
				}
			}

			// Wait while all ToadApps end starting.
			bool bResult = WaitInterprocessWhileAllToadAppsStarted();
			return bResult;
		}
		#endregion

		#region public static void ShutdownCallback()

		/// <summary>
		/// Invokes each subscriber of OnShutdownCallback separately and swallows its exceptions, so
		/// one failing handler does not stop the rest. With no subscribers the event is null, and
		/// the outer catch absorbs the resulting exception.
		/// </summary>
		public static void ShutdownCallback()
		{
			try
			{
				foreach (Delegate callback in OnShutdownCallback.GetInvocationList())
				{
					try
					{
						((Action)callback)();
					}
					catch (System.Exception)
					{
					}
				}
			}
			catch (System.Exception)
			{
				// Ignore
			}
		}

        #endregion
    }
}
