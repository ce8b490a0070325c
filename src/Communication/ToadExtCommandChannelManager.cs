/*
 * Hands out one cached WCF proxy to the external command service over a named pipe. When this
 * process is allowed to, it first starts the app if the singleton services are missing.
 * GetToadExtCommandService runs the startup handshake from ToadProcess and
 * ToadSingletonServicesHelper, then reads ToadExtCommandService. That property takes the proxy
 * from the shared lazy reference and rebuilds it when its state is Faulted, Closing or Closed. The
 * channel's Faulted, Closing and Closed events all call Reset, so a broken proxy is dropped as
 * soon as it fails. RunOperation wraps a caller's call and, on a CommunicationException, resets
 * the proxy and retries the call once on a fresh one.
 */
using System;
using System.ServiceModel;
using Torritix.Common.Communication;
using Torritix.Common;
using Torritix.Common.Map;
using Torritix.Common.Threading;
using Torritix.Toad.Interprocess;

namespace Torritix.Toad.Communication
{
	public static class ToadExtCommandChannelManager
	{
		/// <summary>
		/// Proxy holder shared by the whole process. CreateAndOpenChannel is its factory, and the
		/// one-argument StopAndClearChannel, which disposes the proxy it is given, is passed as its
		/// third argument. The code treats Reset on this holder as discarding the cached proxy, so
		/// the next Value builds a new one.
		/// </summary>
		private static Torritix.Common.Threading.LazyReference<Torritix.Common.Communication.IToadExtCommandContract> s_lzIToadExtCommandContract =
			new Torritix.Common.Threading.LazyReference<Torritix.Common.Communication.IToadExtCommandContract>(CreateAndOpenChannel, true, StopAndClearChannel);

		#region public static Torritix.Common.Communication.IToadExtCommandContract GetToadExtCommandService(Torritix.Common.Map.ToadAppId toadAppId)

		/// <summary>
		/// The startup path runs only when AllowedToStartToadProcess is set and this process does
		/// not host the singleton services itself. If waiting for starting apps succeeds and no
		/// singleton services are found, it launches the app for toadAppId. A failed launch throws
		/// InvalidOperationException, and services still absent after the app's own start phase
		/// throw CommunicationException. If either wait returns false, that check is skipped and
		/// the proxy is fetched anyway.
		/// </summary>
		public static Torritix.Common.Communication.IToadExtCommandContract GetToadExtCommandService(Torritix.Common.Map.ToadAppId toadAppId)
		{
            // "Not even running" path.
			if (ToadSingletonServicesHelper.AllowedToStartToadProcess && !ToadProcess.IsInterprocessSingletonServices)
			{
				#region
				// Wait while all ToadApps starting.
				bool bWaited = ToadProcess.WaitInterprocessWhileAllToadAppsStarted();

				// Check the singleton services. Probably they started w\o starting entry point.
				if (bWaited && !ToadSingletonServicesHelper.WaitIsInterprocessSingletonServicesPresent())
				{
					// Start the ToadApp
					bool bStarted = ToadProcess.StartToadProcess(toadAppId);

					if (bStarted)
					{
						// Wait the app starts program, the Toad (the Toad app resets starting state flag and a program is ready to use backpipe).
						bool bWaitedStarting = ToadProcess.WaitInterprocessWhileToadAppBeginAndEndStarting();

						// Check the singleton services as a result of starting entry point: Main()
						if (bWaitedStarting && !ToadSingletonServicesHelper.WaitIsInterprocessSingletonServicesPresent())
						{
							// Singleton services still weren't started. Something wrong.
							throw new CommunicationException(string.Format("Could not found Toad external command service. Try to start '{0}' manually", CommonConstants.AppFileNameWExtention));
						}
					}
					else
					{
						// StartToadProcess returns false when no INSTALLDIR value is registered
						// for toadAppId, or when Process.Start reports that no new process was
						// started.
						throw new System.InvalidOperationException(string.Format("Could not found Toad. Try to start '{0}' manually", CommonConstants.AppFileNameWExtention));
					}
				}
				#endregion
			}

            // Reading the property can still throw if the pipe endpoint cannot be opened; the
            // cached proxy is reset before that exception reaches the caller.
            Torritix.Common.Communication.IToadExtCommandContract toadExtCommandContract = ToadExtCommandService;
			return toadExtCommandContract;
		}

		#endregion

		#region private static Torritix.Common.Communication.IToadExtCommandContract ToadExtCommandService

		/// <summary>
		/// Returns the cached proxy, replacing it once if it is already Faulted, Closing or Closed.
		/// Any exception from creating or checking it triggers a Reset, so the next read starts
		/// from scratch. If that Reset also fails, both exceptions are thrown together in an
		/// AggregateException; otherwise the original exception is rethrown.
		/// </summary>
		private static Torritix.Common.Communication.IToadExtCommandContract ToadExtCommandService
		{
			get
			{
				Torritix.Common.Communication.IToadExtCommandContract contract = null;
				Exception exceptionOriginal = null;

				try
				{
					contract = s_lzIToadExtCommandContract.Value;

					// The cast holds because the proxy comes from ChannelFactory and therefore
					// also implements ICommunicationObject. The states Created and Opened pass
					// straight through.
					CommunicationState communicationState = ((ICommunicationObject)contract).State;
					if (communicationState == CommunicationState.Faulted || communicationState == CommunicationState.Closed || communicationState == CommunicationState.Closing)
					{
						Reset();
						contract = s_lzIToadExtCommandContract.Value;
					}
				}
				catch (Exception exception)
				{
					exceptionOriginal = exception;
				}

				if (exceptionOriginal != null)
				{
					// make sure that the proxy is closed/aborted
					Exception exceptionReset = null;

					try
					{
						Reset();
					}
					catch (Exception exception)
					{
						exceptionReset = exception;
					}

					if (exceptionReset != null)
					{
						exceptionOriginal = new AggregateException(new Exception[] { exceptionOriginal, exceptionReset });
					}

					throw exceptionOriginal;
				}

				return contract;
			}
		}

		#endregion

		#region private static void Reset()

		/// <summary>
		/// Drops the cached proxy. A CommunicationObjectFaultedException raised while disposing a
		/// faulted channel is swallowed; other exceptions propagate to the callers, which collect
		/// them.
		/// </summary>
		private static void Reset()
		{
			try
			{
				s_lzIToadExtCommandContract.Reset();
			}
			catch (CommunicationObjectFaultedException)
			{
				// ignore exception
			}
		}

		#endregion

		#region private static Torritix.Common.Communication.IToadExtCommandContract CreateAndOpenChannel()

		/// <summary>
		/// Creates a proxy over a named pipe with transport security to
		/// ToadAddresses.ToadExtCommandService and opens it synchronously, so a missing service
		/// fails here rather than on the first call. The handlers are attached before Open, so a
		/// fault during opening also triggers Reset.
		/// </summary>
		private static Torritix.Common.Communication.IToadExtCommandContract CreateAndOpenChannel()
		{
			EndpointAddress endPointAddress = new EndpointAddress(new Uri(ToadAddresses.ToadExtCommandService));
			Torritix.Common.Communication.IToadExtCommandChannel toadExtCommandChannel = ChannelFactory<IToadExtCommandChannel>.CreateChannel(new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport), endPointAddress);
			// A proxy that faults or closes is dropped at once.
			toadExtCommandChannel.Faulted += OnChannelFaulted;
			toadExtCommandChannel.Closing += OnChannelClosing;
			toadExtCommandChannel.Closed += OnChannelClosed;

			toadExtCommandChannel.Open();

			return toadExtCommandChannel;
		}

		#endregion

		#region private static void OnChannelFaulted(object sender, EventArgs eventArgs) 

		private static void OnChannelFaulted(object sender, EventArgs eventArgs)
		{
			Reset();
		}

		#endregion

        #region private static void OnChannelClosing(object sender, EventArgs eventArgs)

        private static void OnChannelClosing(object sender, EventArgs eventArgs)
        {
            Reset();
        }

        #endregion

        #region private static void OnChannelClosed(object sender, EventArgs eventArgs)

        private static void OnChannelClosed(object sender, EventArgs eventArgs)
        {
            Reset();
        }

        #endregion

        #region public static void StopAndClearChannel()

        /// <summary>
        /// Public way to discard the shared proxy; unlike Reset, it lets every exception propagate.
        /// </summary>
        public static void StopAndClearChannel()
		{
			s_lzIToadExtCommandContract.Reset();
		}
		/// <summary>
		/// The empty using block disposes the given proxy. Disposing a faulted WCF channel throws
		/// CommunicationObjectFaultedException, which is ignored here.
		/// </summary>
		private static void StopAndClearChannel(Torritix.Common.Communication.IToadExtCommandContract itoadExtCommandContract)
		{
			try
			{
				Torritix.Common.Communication.IToadExtCommandChannel itoadExtCommandChannel = (Torritix.Common.Communication.IToadExtCommandChannel)itoadExtCommandContract;
				using (itoadExtCommandChannel)
				{
				}
			}
			catch (CommunicationObjectFaultedException)
			{
				// ignore exception
			}
		}
		#endregion

		#region public static bool RunOperation(Func<IToadExtCommandContract, bool> funcChannelOperation, ToadAppId toadAppId)

		/// <summary>
		/// Runs funcChannelOperation on the proxy and returns its result. Only a
		/// CommunicationException triggers the retry: the proxy is reset, fetched again through
		/// GetToadExtCommandService, and the operation runs a second time. Any exception from that
		/// second attempt goes straight to the caller. Other exceptions from the first attempt
		/// propagate untouched. The operation must tolerate running twice, since a command may be
		/// sent again.
		/// </summary>
		public static bool RunOperation(Func<IToadExtCommandContract, bool> funcChannelOperation, ToadAppId toadAppId)
		{
			bool bResult = false;

			IToadExtCommandContract channelService = GetToadExtCommandService(toadAppId);

			Exception exceptionOriginal = null;
			try
			{
                bResult = funcChannelOperation(channelService);
			}
			catch (CommunicationException exception)
			{
				exceptionOriginal = exception;
			}

			// There can be a situation, when the service becomes unavailable to complete the command. We restart communication and send the command again.
			if (exceptionOriginal != null)
			{
				// make sure that the proxy is closed/aborted
				Exception exceptionReset = null;

				try
				{
					Reset();
				}
				catch (Exception exception)
				{
					exceptionReset = exception;
				}

				// If the reset itself fails, both errors are thrown together and no retry happens.
				if (exceptionReset != null)
				{
					exceptionOriginal = new AggregateException(new Exception[] { exceptionOriginal, exceptionReset });
					throw exceptionOriginal;
				}

				channelService = GetToadExtCommandService(toadAppId);
				bResult =funcChannelOperation(channelService);
			}

			return bResult;
		}
		#endregion
	}
}
