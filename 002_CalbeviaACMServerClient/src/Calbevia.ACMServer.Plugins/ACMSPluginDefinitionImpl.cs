namespace Calbevia.ACMServer.Plugins
{
    ///<summary>
    ///Base implementation of an ACMServer plugin definition.
    ///<para>Plugin developers must inherit this class.</para>
    ///<para>An ACMSPluginDefinitionImpl must be assigned to an external plugin. </para>
    ///<para>This object is returned to the AccessControlManager during the execution of InitializePlugins() </para>
    /// </summary>
    public class ACMSPluginDefinitionImpl : ACMSPluginDefinition
    {
        #region ACMSPluginDefinition overloads
        /// <summary>
        /// Defaults are Guid.Empty and empty strings, so unset members read as empty rather than
        /// null.
        /// </summary>
        private System.Guid m_id = System.Guid.Empty;
        /// <summary>
        /// Sets the plugin definition identifier.
        /// </summary>
        public override System.Guid Id
        {
            get { return m_id; }
            set { m_id = value; }
        }
        private string m_strName = string.Empty;
        /// <summary>
        /// Sets the plugin definition name
        /// </summary>
        public override string Name
        {
            get { return m_strName; }
            set { m_strName = value; }
        }
        private string m_strManufacturer = string.Empty;
        /// <summary>
        /// Sets the plugin definition manufacturer
        /// </summary>
        public override string Manufacturer
        {
            get { return m_strManufacturer; }
            set { m_strManufacturer = value; }
        }
        private string m_strVersion = string.Empty;
        /// <summary>
        /// Sets the plugin definition version
        /// </summary>
        public override string Version
        {
            get { return m_strVersion; }
            set { m_strVersion = value; }
        }
        private System.Collections.Generic.List<ACMSPluginBase> m_lstPlugins = new System.Collections.Generic.List<ACMSPluginBase>();
        /// <summary>
        /// Sets the plugins implemented through the plugin definition
        /// </summary>
        public override System.Collections.Generic.IEnumerable<ACMSPluginBase> Plugins
        {
            get { return m_lstPlugins; }
            // Clears and refills the same list, so the getter always returns one instance. value
            // must not be null: AddRange throws after the list is already cleared. Assigning
            // Plugins its own current value also leaves it empty.
            set
            {
                m_lstPlugins.Clear();
                m_lstPlugins.AddRange(value);
            }
        }
        #endregion // ACMSPluginDefinition overloads
    }
}
