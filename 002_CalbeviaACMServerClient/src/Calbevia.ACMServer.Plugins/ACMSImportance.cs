namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Holds constants that indicates the level of importance for a specific property.
    /// </summary>
    public sealed class ACMSImportance
    {
        /// <summary>
        /// Specifies that the application needs the property to work, a property with this level of importance cannot be empty.
        /// </summary>
        public const int Required = 0;

        /// <summary>
        /// Specifies that the application does not require the property to work properly.
        /// </summary>
        public const int Optional = 1;
    }
}
