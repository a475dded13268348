/*
 * Holds the connection and polling settings for one system. Attributes on each setting give its
 * display name, description, allowed range, default value and restart marker. PropertyDefinitions
 * builds the definition list once from a default instance, using expression selectors, and caches
 * it in a static field shared by all callers. SetProperties fills an instance from key/value
 * strings by matching each key to a property name through reflection and converting the value with
 * the property type's TypeConverter. A failure on one key is logged, that key is skipped, and the
 * remaining keys are still applied.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Logging;

namespace CCure9kAcmServerPlugin
{
    /// <summary>
    /// This class contains all the properties that can be configured in the ACS config client,
    /// and setters and getters for them. This is used to configure and access the plug-in wide
    /// settings.
    /// </summary>
    public class SystemProperties
    {
        #region public fields used for JSON/config

        /// <summary>
        /// Defaults to an empty string, the same as Username, Password and ConnectionProfileName.
        /// </summary>
        [DisplayName("Victor Web Service – Host")]
        [Description("Name of the computer hosting the CCure Victor web service.")]
        [ACRequiresRestart]
        public string Address { get; set; } = String.Empty;

        /// <summary>
        /// Valid ports are 1 through 65535, and both the DefaultValue attribute and the initializer
        /// give 443.
        /// </summary>
        [DisplayName("Victor Web Service – Port")]
        [Description("The port number used to connect to the CCure Victor web service.")]
        [ACRequiresRestart]
        [Range(1, 65535)]
        [DefaultValue(443)]
        public int Port { get; set; } = 443;

        /// <summary>
        /// DefaultValue only describes the default and does not assign it, which is why the
        /// initializer also sets true.
        /// </summary>
        [DisplayName("Victor Web Service – Use HTTPS")]
        [Description("Whether to use Https or not to connect to the CCure Victor web service.")]
        [ACRequiresRestart]
        [DefaultValue(true)]
        public bool UseHttps { get; set; } = true;

        [DisplayName("Victor Web Service – User")]
        [Description("User name to login to the CCure Victor web service.")]
        [ACRequiresRestart]
        public string Username { get; set; } = String.Empty;

        [DisplayName("Victor Web Service – Password")]
        [Description("Password to login to the CCure Victor web service.")]
        [ACRequiresRestart]
        public string Password { get; set; } = String.Empty;


        /// <summary>
        /// Allowed values run from 10 seconds to 86400 seconds (24 hours). The default of 900
        /// seconds is 15 minutes.
        /// </summary>
        [Range(10, 86400)]
        [DisplayName("Options – States polling interval (seconds)")]
        [Description("Interval for state polling (in seconds).")]
        public uint StatePollingIntervalSeconds { get; set; } = 900;

        [DisplayName("Connection Profile")]
        [Description("Name of the connection profile. This is typically the fully-qualified domain name of the ACM Server machine.")]
        [ACRequiresRestart]
        public string ConnectionProfileName { get; set; } = String.Empty;

        /// <summary>
        /// This setting carries no restart marker, unlike the connection settings above.
        /// </summary>
        [DisplayName("Options - Enable performance metrics (diagnostics)")]
        [Description("Enable performance metrics to be added to event metadata")]
        public bool DiagnosticsPerformanceMetricsEnabled { get; set; } = false;

        #endregion // public fields used for JSON/config
        #region private and static data

        private static ILog Logger { get; } =
            LogManager.GetLogger(typeof(SystemProperties));

        /// <summary>
        /// The list is built on first access and shared by all instances, because it is static.
        /// </summary>
        private static List<ACMSPropertyDefinition> m_PropDefs = null;

        #endregion // private and static data

        #region public methods
        public static List<ACMSPropertyDefinition> PropertyDefinitions
        {
            get
            {
                if (m_PropDefs == null)
                {
                    // Only the properties selected here become definitions. They are passed in
                    // this order, with ConnectionProfileName first even though it is declared
                    // later in the class.
                    m_PropDefs = MipAcmExtensions.GetACPropertyDefinitions(
                        new SystemProperties(),
                        c => c.ConnectionProfileName,
                        c => c.Address,
                        c => c.Port,
                        c => c.UseHttps,
                        c => c.Username,
                        c => c.Password,
                        c => c.StatePollingIntervalSeconds,
                        c => c.DiagnosticsPerformanceMetricsEnabled
                        );
                }

                return m_PropDefs;
            }
        }

        /// <summary>
        /// Populates this object using the properties passed in.
        /// </summary>
        /// <param name="properties"></param>
        public void SetProperties(IEnumerable<ACMSProperty> properties)
        {
            Logger.Trace("SystemProperties.SetProperties()");
            var type = typeof(SystemProperties);

            // The properties argument must not be null, because enumerating it happens outside the
            // try block.
            foreach (var prop in properties)
            {
                try
                {
                    // Keys must exactly match a public property name, since the default lookup is
                    // case-sensitive. Unknown keys are logged at Info level and skipped.
                    var propertyInfo = type.GetProperty(prop.Key);
                    if (propertyInfo == null)
                    {
                        Logger.Info("SystemProperties.SetProperties() - No property in SystemProperties with name \"{0}\".", prop.Key);
                        continue;
                    }
                    if (propertyInfo.CanWrite)
                    {
                        // The converter is chosen by property type. For example, "443" becomes int
                        // 443 for Port, and "true" becomes bool true for UseHttps. An unparsable
                        // value throws, and the catch below logs it while the property keeps its
                        // previous value. Range attributes are not evaluated by this method.
                        var typeConverter = TypeDescriptor.GetConverter(propertyInfo.PropertyType);
                        if (typeConverter.CanConvertFrom(typeof(string)))
                        {
                            propertyInfo.SetValue(this, typeConverter.ConvertFromString(prop.Value));
                        }
                        else
                        {
                            Logger.Error("SystemProperties.SetProperties() - Cannot convert property {0} from string", propertyInfo.Name);
                        }
                    }
                    else
                    {
                        Logger.Error("SystemProperties.SetProperties() - Property {0} is read-only", propertyInfo.Name);
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and the loop moves on to the next key, so one bad
                    // value does not stop the rest from being applied.
                    Logger.Error(ex.ToString(), $"{nameof(AcSystem)}.{nameof(SetProperties)}()");
                }
            }
        }
        #endregion //public methods
    } // class SystemProperties
}
