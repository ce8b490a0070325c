/*
 * Exercises ToadProcess against the fixture's registry. It covers launching Toad.exe from
 * INSTALLDIR, the interprocess starting state that blocks both wait methods until it is reset, and
 * shutdown callbacks that all run even when one handler throws.
 */
using System;
using System.Threading.Tasks;
using Torritix.Common.Enums;
using Torritix.Common.Map;
using Torritix.Toad.Interprocess;
using Xunit;

namespace Torritix.Toad.Tests
{
	[Collection("Toad")]
	public class ToadProcessTests
	{
		readonly ToadFixture _toadFixture;

		public ToadProcessTests(ToadFixture toadFixture)
		{
			_toadFixture = toadFixture;
		}

		[Fact]
		public void StartToadProcess_StartsToadExeFromInstallDir()
		{
			ToadAppId toadAppId = _toadFixture.Install(3, _toadFixture.TestsDir);

			Assert.True(ToadProcess.StartToadProcess(toadAppId));
			Assert.Equal(1, _toadFixture.EndStandIns(10000));
		}

		[Fact]
		public void StartToadProcess_IsFalseWhenInstallDirIsMissing()
		{
			// No test installs identity 7, so INSTALLDIR cannot be found and the start reports
			// false.
			Assert.False(ToadProcess.StartToadProcess(new ToadAppId() { App = EnumToadShortAppName.Toad, Identity = 7 }));
		}

		[Fact]
		public async Task StartingState_OthersWaitUntilItIsReset()
		{
			Assert.True(ToadProcess.SetInterprocessAppStartingState());
			// The state is already set, so a second Set returns false.
			Assert.False(ToadProcess.SetInterprocessAppStartingState());

			Task<bool> taskAllStarted = Task.Run(() => ToadProcess.WaitInterprocessWhileAllToadAppsStarted());
			Task<bool> taskBeginAndEnd = Task.Run(() => ToadProcess.WaitInterprocessWhileToadAppBeginAndEndStarting());
			Task taskBoth = Task.WhenAll(taskAllStarted, taskBeginAndEnd);
			// If the first task to finish is the 1 s delay, neither wait ended while the state
			// stayed set.
			Assert.NotSame(taskBoth, await Task.WhenAny(taskBoth, Task.Delay(1000)));

			Assert.True(ToadProcess.ResetInterprocessAppStartingState());
			// After the reset, both waits must end within 5 s and return true. A second reset then
			// returns false, because nothing is set.
			Assert.Same(taskBoth, await Task.WhenAny(taskBoth, Task.Delay(5000)));
			Assert.True(await taskAllStarted && await taskBeginAndEnd);
			Assert.False(ToadProcess.ResetInterprocessAppStartingState());
			// With no app starting, the wait ends at once.
			Assert.True(ToadProcess.WaitInterprocessWhileAllToadAppsStarted());
		}

		[Fact]
		public void ShutdownCallback_RunsEveryHandlerDespiteOneThatThrows()
		{
			ToadProcess.ShutdownCallback();

			int nCalls = 0;
			Action actionThrows = () => { nCalls++; throw new InvalidOperationException(); };
			Action actionCounts = () => nCalls++;
			ToadProcess.OnShutdownCallback += actionThrows;
			ToadProcess.OnShutdownCallback += actionCounts;
			try
			{
				ToadProcess.ShutdownCallback();
			}
			finally
			{
				ToadProcess.OnShutdownCallback -= actionThrows;
				ToadProcess.OnShutdownCallback -= actionCounts;
			}
			// Both handlers were called, since the exception from actionThrows did not stop
			// actionCounts, which gives 2.
			Assert.Equal(2, nCalls);
		}
	}
}
