/*
 * Tests what ToadExtCommandChannelManager does around building a proxy. The cases are an app that
 * cannot be started, a started app whose services never appear, and a failed proxy that is not
 * kept, so that each call fails afresh. AllowedToStartToadProcess is static and shared across
 * tests, so every test that turns it on turns it off again in finally.
 */
using System;
using System.ServiceModel;
using Torritix.Common.Enums;
using Torritix.Common.Map;
using Torritix.Toad.Communication;
using Torritix.Toad.Interprocess;
using Xunit;

namespace Torritix.Toad.Tests
{
	/// <summary>
	/// Mono cannot build the net.pipe proxy, so these cover what runs around CreateAndOpenChannel.
	/// </summary>
	[Collection("Toad")]
	public class ToadExtCommandChannelManagerTests
	{
		readonly ToadFixture _toadFixture;

		public ToadExtCommandChannelManagerTests(ToadFixture toadFixture)
		{
			_toadFixture = toadFixture;
		}

		[Fact]
		public void GetToadExtCommandService_ThrowsWhenToadCannotBeStarted()
		{
			// With starting allowed, the manager tries to launch the app for identity 0. No test
			// installs that identity, so the expected InvalidOperationException names Toad.exe.
			ToadSingletonServicesHelper.AllowedToStartToadProcess = true;
			try
			{
				InvalidOperationException exception = Assert.Throws<InvalidOperationException>(() => ToadExtCommandChannelManager.GetToadExtCommandService(new ToadAppId() { App = EnumToadShortAppName.Toad, Identity = 0 }));
				Assert.Contains("Toad.exe", exception.Message);
			}
			finally
			{
				ToadSingletonServicesHelper.AllowedToStartToadProcess = false;
			}
		}

		[Fact]
		public void GetToadExtCommandService_ThrowsWhenTheStartedAppsServicesNeverAppear()
		{
			// Under Mono the stand-in's semaphore cannot be seen from this process.
			ToadAppId toadAppId = _toadFixture.Install(-3, _toadFixture.TestsDir);
			ToadSingletonServicesHelper.AllowedToStartToadProcess = true;
			try
			{
				CommunicationException exception = Assert.Throws<CommunicationException>(() => ToadExtCommandChannelManager.GetToadExtCommandService(toadAppId));
				Assert.Contains("Toad.exe", exception.Message);
			}
			finally
			{
				ToadSingletonServicesHelper.AllowedToStartToadProcess = false;
				_toadFixture.EndStandIns(0);
			}
		}

		[Fact]
		public void RunOperation_KeepsNoFailedProxyAndNeverCallsTheOperation()
		{
			int nCalls = 0;
			Func<Torritix.Common.Communication.IToadExtCommandContract, bool> funcOperation = service => { nCalls++; return true; };
			ToadAppId toadAppId = new ToadAppId() { App = EnumToadShortAppName.Toad, Identity = 2 };

			// Starting is left off here, so both calls are expected to fail with
			// InvalidOperationException.
			Exception exception1 = Assert.Throws<InvalidOperationException>(() => ToadExtCommandChannelManager.RunOperation(funcOperation, toadAppId));
			Exception exception2 = Assert.Throws<InvalidOperationException>(() => ToadExtCommandChannelManager.RunOperation(funcOperation, toadAppId));
			// A kept failure would be thrown again as the same exception.
			Assert.NotSame(exception1, exception2);
			// The operation is never run, because no proxy was ever obtained.
			Assert.Equal(0, nCalls);
		}

		[Fact]
		public void StopAndClearChannel_LeavesTheNextCallToBuildAProxyAfresh()
		{
			ToadAppId toadAppId = new ToadAppId() { App = EnumToadShortAppName.Toad, Identity = 2 };
			Exception exception1 = Assert.Throws<InvalidOperationException>(() => ToadExtCommandChannelManager.GetToadExtCommandService(toadAppId));

			// Each call fails while building a fresh proxy, so it throws a new exception object
			// rather than rethrowing a cached one. NotSame checks that this still holds after the
			// clear.
			ToadExtCommandChannelManager.StopAndClearChannel();
			Exception exception2 = Assert.Throws<InvalidOperationException>(() => ToadExtCommandChannelManager.GetToadExtCommandService(toadAppId));
			Assert.NotSame(exception1, exception2);
		}
	}
}
