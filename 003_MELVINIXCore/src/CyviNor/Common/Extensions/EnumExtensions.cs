using System;
using System.ComponentModel;
using System.Linq;

namespace CyviNor.Common.Extensions
{
	public static class EnumExtensions
	{
		/// <summary>
		/// Extension method to get the description attribute of an Enum value
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="enumerationValue"></param>
		/// <returns></returns>
		public static string GetDescription<T>(this T enumerationValue)
				where T : struct
		{
			// The struct constraint still admits value types such as int, so the enum requirement
			// can only be checked here at run time.
			Type type = enumerationValue.GetType();
			if (!type.IsEnum)
			{
				System.Exception ex = new System.ArgumentException("enumerationValue must be of Enum type", "enumerationValue");
				throw ex;
			}

			//Tries to find a DescriptionAttribute for a potential friendly name for the enum
			var memberInfo = type.GetMember(enumerationValue.ToString());
			// A value with no named member, such as a flag combination or an undefined number,
			// finds no member here and falls back to ToString.
			if (memberInfo != null && memberInfo.Length > 0)
			{
				// Only the first matching member is read, and inherited attributes are not
				// searched.
				var attributes = memberInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

				if (attributes != null && attributes.Length > 0)
				{
					//Pull out the description value
					return ((DescriptionAttribute)attributes.First()).Description;
				}
			}
			//If we have no description attribute, just return the ToString of the enum
			return enumerationValue.ToString();
		}
	}
}
