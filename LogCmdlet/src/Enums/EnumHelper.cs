/*
 * Extension that returns the DescriptionAttribute text of an enum value, falling back to the
 * value's name when it has no such attribute. A non-enum struct argument throws ArgumentException.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace LogCmdlet.Enums
{
    internal static class EnumHelper
    {
        internal static string GetDescription<T>(this T enumerationValue)
            where T : struct
        {
            Type type = enumerationValue.GetType();
            if (!type.IsEnum)
            {
                throw new ArgumentException("EnumerationValue must be of Enum type", nameof(enumerationValue));
            }

            // A value with no named member, such as (LogLevels)7, yields an empty array and so
            // falls back to ToString, giving "7".
            MemberInfo[] memberInfo = type.GetMember(enumerationValue.ToString());
            if (memberInfo != null && memberInfo.Length > 0)
            {
                object[] attributes = memberInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

                if (attributes != null && attributes.Length > 0)
                {
                    return ((DescriptionAttribute)attributes[0]).Description;
                }
            }

            return enumerationValue.ToString();
        }
    };
}
