using System;
using Torritix.Common.Enums;

namespace Torritix.Common.Map
{
	/// <summary>
	/// Names one Toad app: its short name, identity (edition) and optional short version. Equal
	/// when all three are equal, so it serves as a cache key.
	/// </summary>
	public class ToadAppId
	{
		public EnumToadShortAppName App { get; set; }
		public int Identity { get; set; }
		public Version Version { get; set; }

		#region public override bool Equals(object obj)

		public override bool Equals(object obj)
		{
			ToadAppId toadAppId = obj as ToadAppId;
			return toadAppId != null && App == toadAppId.App && Identity == toadAppId.Identity && Equals(Version, toadAppId.Version);
		}
		#endregion

		#region public override int GetHashCode()

		public override int GetHashCode()
		{
			int nHash = ((int)App * 397) ^ Identity;
			return (nHash * 397) ^ ((Version != null) ? Version.GetHashCode() : 0);
		}
		#endregion
	}
}
