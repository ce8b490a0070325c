/*
 * Checks how ToadRegistry builds app key names from short name, identity and version, and caches
 * them per ToadAppId. It also covers adding and stripping the dev prefix, and reading values from
 * the fixture's temporary registry.
 */
using System;
using System.Linq;
using Torritix.Common.Enums;
using Torritix.Common.Map;
using Xunit;

namespace Torritix.Toad.Tests
{
	[Collection("Toad")]
	public class ToadRegistryTests
	{
		readonly ToadFixture _toadFixture;

		public ToadRegistryTests(ToadFixture toadFixture)
		{
			_toadFixture = toadFixture;
		}

		[Fact]
		public void RegistryKeyNameApp_ComposesTheKeyNameAndCachesItPerToadAppId()
		{
			// Version 14.2.5 is cut to the short version 14.2 in the key, and identity 1 adds the
			// Trial edition.
			Assert.Equal(@"SOFTWARE\Quest Software\Toad Trial\14.2", ToadRegistry.RegistryKeyNameApp(EnumToadShortAppName.Toad, 1, new Version(14, 2, 5)));
			// Another Version is another cache entry.
			Assert.Equal(@"SOFTWARE\Quest Software\Toad Trial\15.0", ToadRegistry.RegistryKeyNameApp(new ToadAppId() { App = EnumToadShortAppName.Toad, Identity = 1, Version = new Version(15, 0) }));
			// Identity 2 has no edition suffix and no Version, so the key ends at the app name.
			Assert.Equal(@"SOFTWARE\Quest Software\Toad", ToadRegistry.RegistryKeyNameApp(EnumToadShortAppName.Toad, 2));
			Assert.Equal(@"SOFTWARE\Quest Software\Dev - Toad\1.2", ToadRegistry.RegistryKeyNameApp(sAppSubKeyName: "Dev - Toad", sAppShortVersion: "1.2"));
			// The expected identities, in order, are 0, 2, 1 and -3. The theory below maps 0 to
			// Freeware, -3 to Beta, 2 to no suffix and 7 to Trial.
			Assert.Equal(new[] { 0, 2, 1, -3 }, ToadRegistry.AppIndentities.ToArray());
			Assert.Contains(ToadRegistry.Key_AnalystAppNameTrial2, ToadRegistry.ObsoleteAppKeyNames);
		}

		[Theory]
		[InlineData(0, "X Freeware")]
		[InlineData(-3, "X Beta")]
		[InlineData(7, "X Trial")]
		[InlineData(2, "X")]
		public void AppKeyName_AddsTheEditionOfTheIdentity(int nIdentity, string sExpected)
		{
			// The edition is appended after a space to the given name.
			Assert.Equal(sExpected, ToadRegistry.AppKeyName(nIdentity, "X"));
		}

		[Fact]
		public void DevKeys_AddThePrefixAndStripItInAnyCase()
		{
			Assert.Equal("Dev - Toad", ToadRegistry.RegistrySubKeyNameDev("Toad"));
			// The prefix is matched in any case, so "DEV - " is stripped too. A name that lacks it
			// comes back unchanged.
			Assert.Equal("Toad", ToadRegistry.ExtractApplicationShortNameFromDevIfNeed("DEV - Toad"));
			Assert.Equal("Toad", ToadRegistry.ExtractApplicationShortNameFromDevIfNeed("Toad"));
		}

		[Fact]
		public void StringValue_ReadsTheAppsValueAndIsNullWhenTheKeyIsMissing()
		{
			ToadAppId toadAppId = _toadFixture.Install(4, "/opt/toad");

			// The ToadAppId overload and the overload that takes the parts separately read the
			// same key.
			Assert.Equal("/opt/toad", ToadRegistry.StringValue(ToadRegistry.ValueName_INSTALLDIR, toadAppId));
			Assert.Equal("/opt/toad", ToadRegistry.StringValue(ToadRegistry.ValueName_INSTALLDIR, EnumToadShortAppName.Toad, 4, new Version(9, 1)));
			Assert.Null(ToadRegistry.StringValue(ToadRegistry.ValueName_INSTALLDIR, EnumToadShortAppName.Toad, -3, new Version(9, 1)));
		}
	}
}
