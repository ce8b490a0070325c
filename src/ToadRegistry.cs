/*
 * Builds registry key paths for the installed application variants and reads string values from
 * them under HKEY_LOCAL_MACHINE. A ToadAppId becomes the path SOFTWARE, then Key_Quest_Software,
 * then the short name plus identity folder, then major.minor. Composed paths are cached per
 * ToadAppId in a concurrent dictionary. Helpers also add or strip the Dev prefix and list identity
 * codes and obsolete key names.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Torritix.Common;
using Torritix.Common.Attributes;
using Torritix.Common.Enums;
using Torritix.Common.Map;

namespace Torritix.Toad
{
	public static class ToadRegistry
	{
		public const string ValueName_INSTALLDIR = "INSTALLDIR";
        public const string Key_SOFTWARE = "SOFTWARE";
        public const string Key_Quest_Software = "Quest Software";
		public const string Key_AnalystAppName1 = "Toad for Data Analysis";
		public const string Key_AnalystAppNameTrial1 = "Toad for Data Analysis Trial";
		public const string Key_AnalystAppName2 = "Toad for Data Analysts";
		public const string Key_AnalystAppNameTrial2 = "Toad for Data Analysts Trial";
		public const string KeyPrefix_Dev = "Dev - ";
		/// <summary>
		/// Cache of composed key names keyed by ToadAppId; lookups depend on ToadAppId's equality
		/// and hash code.
		/// </summary>
		private static readonly ConcurrentDictionary<ToadAppId, string> s_condicAppKeys;

		#region static ToadRegistry()

		static ToadRegistry()
		{
			s_condicAppKeys = new ConcurrentDictionary<ToadAppId, string>();
		}
		#endregion

		#region static public string AppKeyName(int identity, string applicationShortName)

		/// <summary>
		/// Appends an identity folder to the short name, separated by a space. Identities 0, 3 and
		/// 4 give Freeware, -3 gives Beta, and 1 and 7 give Trial. Any other value, such as 2,
		/// returns the short name unchanged. For example, short name X with identity 7 becomes "X
		/// Trial".
		/// </summary>
		static public string AppKeyName(int identity, string applicationShortName)
		{
			string sIdentityFolder = null;
			switch (identity)
			{
				case 0:
				case 3:
				case 4:
					sIdentityFolder = "Freeware";
					break;
				case -3:
					sIdentityFolder = "Beta";
					break;
				case 1:
				case 7:
					sIdentityFolder = "Trial";
					break;
			}

			if (sIdentityFolder != null)
			{
				return string.Join(" ", applicationShortName, sIdentityFolder);
			}
			else
			{
				return applicationShortName;
			}
		}

		#endregion

		#region static public string RegistrySubKeyNameDev(string sApplicationShortName)

		static public string RegistrySubKeyNameDev(string sApplicationShortName)
		{
			return KeyPrefix_Dev + sApplicationShortName;
		}
		#endregion

		#region static public string ExtractApplicationShortNameFromDevIfNeed(string sRegistrySubKeyNameDev)

		/// <summary>
		/// Removes the Dev prefix only when present, compared case-insensitively under the current
		/// culture. So "dev - X" gives "X", and a name without the prefix is returned as is. A null
		/// argument throws.
		/// </summary>
		static public string ExtractApplicationShortNameFromDevIfNeed(string sRegistrySubKeyNameDev)
		{
			string sApplicationShortName = sRegistrySubKeyNameDev.StartsWith(KeyPrefix_Dev, StringComparison.CurrentCultureIgnoreCase) ? sRegistrySubKeyNameDev.Remove(0, KeyPrefix_Dev.Length) : sRegistrySubKeyNameDev;
			return sApplicationShortName;
		}
		#endregion

		#region public static IEnumerable<int> AppIndentities

		/// <summary>
		/// Lazily yields four identity codes in the fixed order 0, 2, 1, -3; of these, 2 maps to no
		/// identity folder in AppKeyName.
		/// </summary>
		public static IEnumerable<int> AppIndentities
		{
			get
			{
				yield return 0;
				yield return 2;
				yield return 1;
				yield return -3;
			}
		}
		#endregion

		#region public static IEnumerable<string> ObsoleteAppKeyNames

		public static IEnumerable<string> ObsoleteAppKeyNames
		{
			get
			{
				yield return Key_AnalystAppName1;
				yield return Key_AnalystAppNameTrial1;
				yield return Key_AnalystAppName2;
				yield return Key_AnalystAppNameTrial2;
			}
		}
		#endregion

		#region public static string RegistryKeyNameApp(EnumToadShortAppName enumToadShortAppName, int nAppIdentitity, Version versionAppShort = null)

		/// <summary>
		/// Wraps the parts in a ToadAppId, so this overload also goes through the key cache.
		/// </summary>
		public static string RegistryKeyNameApp(EnumToadShortAppName enumToadShortAppName, int nAppIdentitity, Version versionAppShort = null)
		{
			ToadAppId toadAppId = new ToadAppId()
			{
				App = enumToadShortAppName,
				Identity = nAppIdentitity,
				Version = versionAppShort
			};
			return RegistryKeyNameApp(toadAppId);
		}

		#endregion

		#region public static string RegistryKeyNameApp(ToadAppId toadAppId)

		/// <summary>
		/// Checks the cache first. On a miss, it takes the English display string of toadAppId.App
		/// and composes the path. If two threads miss at once, both compose the same string and
		/// TryAdd keeps the first, so the result is identical either way.
		/// </summary>
		public static string RegistryKeyNameApp(ToadAppId toadAppId)
		{
			string sKeyName = null;
			if (!s_condicAppKeys.TryGetValue(toadAppId, out sKeyName))
			{
				string sAppShortName = AttributeUtils.GetStringEn(toadAppId.App);

				sKeyName = RegistryKeyNameApp(sAppSubKeyName:null, nnAppIndentity:toadAppId.Identity, sAppShortName:sAppShortName, sAppShortVersion:null, versionAppShort: toadAppId.Version);
				s_condicAppKeys.TryAdd(toadAppId, sKeyName);
			}
			return sKeyName;
		}


		#endregion

		#region static public string RegistryKeyNameApp(string sAppSubKeyName = null, int? nnAppIndentity = null, string sAppShortName = null, string sAppShortVersion = null, Version versionAppShort = null)

		/// <summary>
		/// Composes a subkeyname using one of the following combinations:
		///  - sAppSubKeyName
		///  - nnAppIndentity and sAppShortName
		/// </summary>
		static public string RegistryKeyNameApp(string sAppSubKeyName = null, int? nnAppIndentity = null, string sAppShortName = null, string sAppShortVersion = null, Version versionAppShort = null)
		{
			// When sAppSubKeyName is null, nnAppIndentity must have a value, or .Value throws
			// InvalidOperationException.
			if (sAppSubKeyName == null)
			{
				sAppSubKeyName = AppKeyName(nnAppIndentity.Value, sAppShortName);
			}

			if (sAppShortVersion == null && versionAppShort != null)
			{
				sAppShortVersion = versionAppShort.ToString(2);
			}

			// For sub key "X Trial" and version "5.2", the path ends in X Trial followed by 5.2,
			// joined with backslashes. Without a version, that last segment is omitted.
			string sRegistryKeyName = string.Join(@"\", Key_SOFTWARE, Key_Quest_Software, sAppSubKeyName);
			if (sAppShortVersion != null)
			{
				sRegistryKeyName = string.Join(@"\", sRegistryKeyName, sAppShortVersion);
			}

			return sRegistryKeyName;
		}

		#endregion

		#region public static string StringValue(string sRegistryValueName, EnumToadShortAppName enumToadShortAppName, int nAppIdentitity, Version versionAppShort = null)

		public static string StringValue(string sRegistryValueName, EnumToadShortAppName enumToadShortAppName, int nAppIdentitity, Version versionAppShort = null)
		{
			string sRegistryKeyName = RegistryKeyNameApp(enumToadShortAppName, nAppIdentitity, versionAppShort);

			string sRegistryValue = null;
			// OpenSubKey opens the key read-only and returns null when the key is missing.
			// GetValue returns null for an absent value, and the cast throws InvalidCastException
			// if the stored value is not a string.
			using (RegistryKey registryKeyLM = Registry.LocalMachine.OpenSubKey(sRegistryKeyName))
			{
				// We can be null under VS2010 designer.
				if (registryKeyLM != null)
				{
					sRegistryValue = (string)registryKeyLM.GetValue(sRegistryValueName, null);
				}
			}
			return sRegistryValue;
		}

		#endregion

		#region public static string StringValue(string sRegistryValueName, ToadAppId toadAppId)

		/// <summary>
		/// Same lookup as the overload above, but the path comes from the cached
		/// RegistryKeyNameApp(ToadAppId); StartToadProcess uses this overload to read INSTALLDIR.
		/// </summary>
		public static string StringValue(string sRegistryValueName, ToadAppId toadAppId)
		{
			string sRegistryKeyName = RegistryKeyNameApp(toadAppId);

			string sRegistryValue = null;
			using (RegistryKey registryKeyLM = Registry.LocalMachine.OpenSubKey(sRegistryKeyName))
			{
				// We can be null under VS2010 designer.
				if (registryKeyLM != null)
				{
					sRegistryValue = (string)registryKeyLM.GetValue(sRegistryValueName, null);
				}
			}
			return sRegistryValue;
		}

		#endregion

	}
}
