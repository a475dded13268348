using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Marks a property whose change needs the system to reconnect.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ACRequiresRestartAttribute : Attribute
    {
    }

    /// <summary>
    /// Builds property definitions for a plugin from attributes on its settings class.
    /// </summary>
    public static class MipAcmExtensions
    {
        /// <summary>
        /// One property definition for each selected property of the instance, in the order of the selectors: its key is the property's name,
        /// its value type the property's type, its default the [DefaultValue] or else the current value; [DisplayName], [Description] (the tool tip),
        /// [Range] (Minimum and Maximum) and [ACRequiresRestart] (RequireReconnect) are taken from the property.
        /// </summary>
        public static List<ACMSPropertyDefinition> GetACPropertyDefinitions<T>(T instance, params Expression<Func<T, object>>[] selectors)
        {
            // This keeps the order of the selectors. With no selectors, the list is empty.
            return selectors.Select(selector => ToPropertyDefinition(instance, SelectedProperty(selector))).ToList();
        }

        private static PropertyInfo SelectedProperty<T>(Expression<Func<T, object>> selector)
        {
            // A value-type property such as x => x.Port arrives wrapped in a boxing Convert, so it
            // is unwrapped before the member is read.
            var body = selector.Body is UnaryExpression convert ? convert.Operand : selector.Body;
            // A selector that reads a field or calls a method throws ArgumentException.
            return (body as MemberExpression)?.Member as PropertyInfo
                   ?? throw new ArgumentException($"'{selector}' does not select a property.", nameof(selector));
        }

        private static ACMSPropertyDefinition ToPropertyDefinition(object instance, PropertyInfo property)
        {
            // [DefaultValue] wins even when its value is null. Null then becomes an empty string
            // once Convert.ToString turns the default into text.
            var defaultValue = property.GetCustomAttribute<DefaultValueAttribute>() is DefaultValueAttribute attribute
                                   ? attribute.Value
                                   : property.GetValue(instance);
            var valueTypeProperties = new List<ACMSProperty>();
            if (property.GetCustomAttribute<RangeAttribute>() is RangeAttribute range)
            {
                // The invariant culture writes a range bound of 0.5 as "0.5", never "0,5",
                // whatever culture the host runs in.
                valueTypeProperties.Add(new ACMSProperty("Minimum", Convert.ToString(range.Minimum, CultureInfo.InvariantCulture)));
                valueTypeProperties.Add(new ACMSProperty("Maximum", Convert.ToString(range.Maximum, CultureInfo.InvariantCulture)));
            }

            // Importance is always Required. The value type is the CLR short name, for example
            // "Int32" for an int, not "int".
            return new ACMSPropertyDefinition(property.Name,
                                              property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? property.Name,
                                              Convert.ToString(defaultValue, CultureInfo.InvariantCulture),
                                              ACMSImportance.Required,
                                              property.GetCustomAttribute<ACRequiresRestartAttribute>() != null,
                                              property.GetCustomAttribute<DescriptionAttribute>()?.Description,
                                              property.PropertyType.Name,
                                              valueTypeProperties);
        }
    }
}
