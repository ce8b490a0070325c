/*
 * Checks how LazyReference handles a factory that throws, with and without allowFailedToCreate,
 * and that Reset hands a created value to onReset exactly once.
 */
using System;
using System.Collections.Generic;
using Torritix.Common.Threading;
using Xunit;

namespace Torritix.Toad.Tests
{
	public class LazyReferenceTests
	{
		[Theory]
		[InlineData(true, 2)]
		[InlineData(false, 1)]
		public void Value_RetriesAFailedCreateOnlyWhenAllowed(bool bAllowFailedToCreate, int nExpectedCreates)
		{
			int nCreates = 0;
			LazyReference<string> lazyReference = new LazyReference<string>(() => { nCreates++; throw new InvalidOperationException(); }, bAllowFailedToCreate);

			Assert.Throws<InvalidOperationException>(() => lazyReference.Value);
			Assert.Throws<InvalidOperationException>(() => lazyReference.Value);
			// When retries are allowed, each read runs the factory again, so there are 2 creates.
			// When they are not, the second read rethrows the kept failure without running the
			// factory, so there is 1.
			Assert.Equal(nExpectedCreates, nCreates);
			Assert.False(lazyReference.IsValueCreated);

			lazyReference.Reset();
			Assert.Throws<InvalidOperationException>(() => lazyReference.Value);
			// Reset drops any kept failure, so in both cases the factory runs once more.
			Assert.Equal(nExpectedCreates + 1, nCreates);
		}

		[Fact]
		public void Reset_HandsTheCreatedValueToOnResetOnce()
		{
			int nCreates = 0;
			List<int> listReset = new List<int>();
			LazyReference<int> lazyReference = null;
			// onReset calls Reset again. Reset empties the reference before it calls onReset, so
			// that nested Reset finds nothing created and listReset ends with a single entry.
			lazyReference = new LazyReference<int>(() => ++nCreates, onReset: nValue => { listReset.Add(nValue); lazyReference.Reset(); });

			lazyReference.Reset();
			Assert.Equal(1, lazyReference.Value);
			Assert.Equal(1, lazyReference.Value);
			lazyReference.Reset();
			Assert.False(lazyReference.IsValueCreated);
			Assert.Equal(2, lazyReference.Value);
			Assert.Equal(new[] { 1 }, listReset);
		}
	}
}
