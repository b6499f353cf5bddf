using System;
using System.ComponentModel;
using System.Reflection;

namespace AlbeRo.Viper.Data.Helpers
{
    /// <summary>
    /// Enum helpers.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// The text of the member's <see cref="DescriptionAttribute"/>, or an empty string.
        /// </summary>
        /// <param name="value">The enum value.</param>
        public static string GetDescription(this Enum value)
        {
            // A null Enum reference gives an empty string.
            if (value == null)
            {
                return string.Empty;
            }

            // A flags combination ("A, B") or an undefined value (its number) has no field of that
            // name, so it gives an empty string.
            FieldInfo field = value.GetType().GetField(value.ToString());
            if (field == null)
            {
                return string.Empty;
            }

            var attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute == null ? string.Empty : attribute.Description;
        }
    }
}
