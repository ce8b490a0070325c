/*
 * Detects whether the process hosting the singleton services is present by probing a named
 * semaphore, and holds the flag that lets clients launch the app.
 * WaitIsInterprocessSingletonServicesPresent reads a lazy value built by
 * IsInterprocessSingletonServicesPresent. It resets that value after each read, following the same
 * pattern as the waits in ToadProcess.
 */
using System;
using System.Collections.Concurrent;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Torritix.Common.Communication;
using Torritix.Common.Threading;
using Torritix.Common.Map;

namespace Torritix.Toad.Interprocess
{
	public static class ToadSingletonServicesHelper
	{
		/// <summary>
		/// With 0, the loop in IsInterprocessSingletonServicesPresent makes a single open attempt
		/// and, if that fails, pauses once for 300 ms before giving up.
		/// </summary>
		public static readonly int SynchronizeWaitStartupTimeoutMs = 0;
		public static readonly int SynchronizeWaitShutdownTimeoutMs = 5000;

		#region private static Torritix.Common.Threading.LazyReference<bool> s_lzrefSingletonServicesPresent

		static Torritix.Common.Threading.LazyReference<bool> s_lzrefSingletonServicesPresent =
			new Torritix.Common.Threading.LazyReference<bool>(IsInterprocessSingletonServicesPresent, allowFailedToCreate: true);
		#endregion
		#region public static bool WaitIsInterprocessSingletonServicesPresent()

		public static bool WaitIsInterprocessSingletonServicesPresent()
		{
			bool bResult = false;
			try
			{
				bResult = s_lzrefSingletonServicesPresent.Value;
			}
			finally
			{
				if (s_lzrefSingletonServicesPresent.IsValueCreated)
				{
					s_lzrefSingletonServicesPresent.Reset();
				}
			}
			return bResult;
		}
		#endregion

		#region private static bool IsInterprocessSingletonServicesPresent()

		/// <summary>
		/// The services count as present only when the semaphore exists and WaitOne(0) fails at
		/// once, because the holder has already taken its slot. If WaitOne succeeds, the slot was
		/// free: the result is false and the slot is released in finally, so the probe leaves the
		/// count unchanged. The handle is disposed in every case.
		/// </summary>
		static bool IsInterprocessSingletonServicesPresent()
		{
			bool bResult = false;

			Semaphore semaphoreToadSingletonServices = null; // The every Toad session has own SemaphoreName. (for Terminal mode)

			// The TorritixToadSvc.exe process might not be started.
			for (int nMsec = 0; nMsec <= SynchronizeWaitStartupTimeoutMs; nMsec += 300)
			{
				try
				{
					semaphoreToadSingletonServices = Semaphore.OpenExisting(name: Torritix.Common.Communication.ToadAddresses.TorritixToadSingletonServicesSemaphoreName);
					break;
				}
				catch (WaitHandleCannotBeOpenedException)
				{
					// The semaphore does not exist yet.
				}
				
				// Wait Toad external service startup.
				Thread.CurrentThread.Join(300);
			}

			if (semaphoreToadSingletonServices != null)
			{
				try
				{
					bResult = !semaphoreToadSingletonServices.WaitOne(0);
				}
				finally
				{
					using (semaphoreToadSingletonServices)
					{
						if (!bResult)
						{
							try
							{
								semaphoreToadSingletonServices.Release();
							}
							catch (Exception)
							{
							}
						}
					}
				}
			}
			
			return bResult;
		}
		#endregion

		#region public static bool AllowedToStartToadProcess

		static bool s_bAllowedToStartToadProcess = false;
		public static bool AllowedToStartToadProcess
		{
			get { return s_bAllowedToStartToadProcess; }
			set { s_bAllowedToStartToadProcess = value; }
		}
		#endregion
	}
}
