/*
 * Converts enum values to display text taken from DescriptionAttribute, converts that text back to
 * values, and builds lists of text and value pairs from it.
 */
namespace Utilities
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.ComponentModel;
    using System.Reflection;

    public static class EnumHelper
    {
        /// <summary>
        /// Returns the DescriptionAttribute text of an enum member, or its name when there is none.
        /// A value with no single named member, such as combined flags, has no field and gives its
        /// ToString text.
        /// </summary>
        public static string GetDescription(Enum value)
        {
            // A combined-flags value, for example, stringifies to "A, B", which names no field, so
            // fi is null.
            FieldInfo fi = value.GetType().GetField(value.ToString());
            if (fi == null)
            {
                return value.ToString();
            }

            DescriptionAttribute attribute = fi.GetCustomAttributes(typeof(DescriptionAttribute), false).SingleOrDefault() as DescriptionAttribute;

            if (attribute != null)
            {
                return attribute.Description;
            }
            else
            {
                return value.ToString();
            }
        }

        /// <summary>
        /// Searches Enum.GetValues in its order and compares with string.Equals, which is
        /// case-sensitive and ordinal. It returns the first match, so a duplicated description
        /// always maps to the earlier value, and no match throws.
        /// </summary>
        public static object GetValueByDescription(Type type, string description)
        {
            Array enumValues = Enum.GetValues(type);
            
            foreach (Enum enumValue in enumValues)
            {
                string desc = GetDescription(enumValue);

                if (desc.Equals(description))
                {
                    return enumValue;
                }
            }
            
            throw new Exception(string.Format("Cannot find enum value for {0}", description));
        }

        /// <summary>
        /// Returns one KeyValuePair of description and value for each entry that Enum.GetValues
        /// yields, in that order.
        /// </summary>
        public static IList ToDescriptionList(Type type)
        {
            ArrayList list = new ArrayList();

            Array enumValues = Enum.GetValues(type);

            foreach (Enum enumValue in enumValues)
            {
                list.Add(new KeyValuePair<string, Enum>(GetDescription(enumValue), enumValue));
            }

            return list;
        }
    }
}
