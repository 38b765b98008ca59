using System;
using System.Globalization;
using System.Reflection;

namespace Devart.Data.Synchronization
{
    /// <summary>
    /// Fills the {Name} placeholders of an SQL template.
    /// </summary>
    public static class TemplateExtensions
    {
        /// <summary>
        /// Replaces every {name} by the value's text; null gives an empty text.
        /// </summary>
        public static string InjectSingleValue(this string template, string name, object value)
        {
            return template.Replace("{" + name + "}", Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Replaces the placeholder of each public property of values by that property's value.
        /// </summary>
        public static string Inject(this string template, object values)
        {
            foreach (PropertyInfo property in values.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (property.GetIndexParameters().Length == 0)
                    template = template.InjectSingleValue(property.Name, property.GetValue(values, null));
            return template;
        }
    }
}
