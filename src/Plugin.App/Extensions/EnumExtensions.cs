/*
 * Reads the EnumMember attribute text of an enum value by reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Plugin.App.Extensions
{
    public static class EnumExtensions
    {
        public static string GetValue<T>(this T value) where T : Enum
        {
            // Matches on the value's name. An undefined value such as 5 (name "5") or a combined
            // flags name finds no member and returns null, as does a member without an EnumMember
            // attribute.
            MemberInfo info = typeof(T).GetTypeInfo().DeclaredMembers.SingleOrDefault(x => x.Name == value.ToString());

            if (info == null)
                return null;

            EnumMemberAttribute customAttribute = info.GetCustomAttribute<EnumMemberAttribute>(false);
            return customAttribute?.Value;
        }
    }
}
