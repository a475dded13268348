namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Defines a system and its capabilities
    /// </summary>
    public class ACMSSystemImpl : ACMSSystem
    {
        #region ACMSSystem overloads
        /// <summary>
        /// Sets the unique identifier of the system
        /// </summary>
        public override System.Guid Id
        { get; set; }
        /// <summary>
        /// Sets the external commands defined by this system
        /// </summary>
        public override System.Collections.Generic.IEnumerable<ACMSExternalCommand> ExternalCommands
        { get; set; }
        /// <summary>
        /// Can be set to true to enable image overriding
        /// </summary>
        public override bool CredentialHolderImageOverrideEnabled
        { get; set; }
        /// <summary>
        /// Indicates whether the system supports the SearchCredentialHolder operation
        /// </summary>
        public override bool CredentialHolderSearchSupported
        { get; set; }
        #endregion // ACMSSystem overloads
    }
}
