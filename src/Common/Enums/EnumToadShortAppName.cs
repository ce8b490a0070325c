using System.ComponentModel;

namespace Torritix.Common.Enums
{
	/// <summary>
	/// Toad apps; the Description carries the English short name used in registry key names.
	/// </summary>
	public enum EnumToadShortAppName
	{
		[Description("Toad")]
		Toad
	}
}
