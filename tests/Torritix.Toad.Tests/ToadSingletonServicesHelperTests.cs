/*
 * Checks that WaitIsInterprocessSingletonServicesPresent reports services only while another
 * holder has the semaphore's single count, and that the probe leaves the count as it found it.
 */
using System.Threading;
using Torritix.Common.Communication;
using Torritix.Toad.Interprocess;
using Xunit;

namespace Torritix.Toad.Tests
{
	[Collection("Toad")]
	public class ToadSingletonServicesHelperTests
	{
		[Fact]
		public void WaitIsInterprocessSingletonServicesPresent_IsTrueWhileTheHostHoldsTheSemaphore()
		{
			// No holder exists yet, so the probe finds the count free.
			Assert.False(ToadSingletonServicesHelper.WaitIsInterprocessSingletonServicesPresent());

			using (Semaphore semaphore = new Semaphore(1, 1, ToadAddresses.TorritixToadSingletonServicesSemaphoreName))
			{
				Assert.True(semaphore.WaitOne(0));
				Assert.True(ToadSingletonServicesHelper.WaitIsInterprocessSingletonServicesPresent());
				// The probe left the host's hold in place.
				Assert.False(semaphore.WaitOne(0));

				semaphore.Release();
				// After the release the count is free again, so the probe reports no host.
				Assert.False(ToadSingletonServicesHelper.WaitIsInterprocessSingletonServicesPresent());
				// The probe gave back the count that it took.
				Assert.True(semaphore.WaitOne(0));
			}
		}
	}
}
