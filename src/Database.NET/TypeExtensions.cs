/*
 * Reports whether a variable of the given type can hold null: any reference type, or a value type
 * wrapped in Nullable<T> such as int?.
 */
using System;

namespace Database.NET
{
    internal static class TypeExtensions
    {
        public static bool IsNullable(this Type type)
        {
            if (!type.IsValueType)
            {
                return true; // ref-type
            }

            if (Nullable.GetUnderlyingType(type) != null)
            {
                return true; // value-type
            }

            return false;    // value-type
        }
    }
}
