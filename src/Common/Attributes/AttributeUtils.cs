using System;
using System.ComponentModel;
using System.Reflection;

namespace Torritix.Common.Attributes
{
	public static class AttributeUtils
	{
		#region public static string GetStringEn(Enum enumValue)

		/// <summary>
		/// The English name from the DescriptionAttribute of the enum member; the member's name
		/// when it carries none.
		/// </summary>
		public static string GetStringEn(Enum enumValue)
		{
			string sName = enumValue.ToString();
			FieldInfo fieldInfo = enumValue.GetType().GetField(sName);
			DescriptionAttribute descriptionAttribute = (fieldInfo != null) ? fieldInfo.GetCustomAttribute<DescriptionAttribute>() : null;
			return (descriptionAttribute != null) ? descriptionAttribute.Description : sName;
		}
		#endregion
	}
}
