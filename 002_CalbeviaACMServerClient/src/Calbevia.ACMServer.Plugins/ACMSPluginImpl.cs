using System;
using System.Collections.Generic;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Base implementation of an ACM plugin.
    /// Contains meta-data about the plugin which cannot be fetched via the Plugin API (see ACMSPlugin).
    /// This object is returned by the ACMSPluginDefinition.Plugins property
    /// </summary>
    public class ACMSPluginImpl : ACMSPlugin
    {
        #region ACMSPlugin overloads
        /// <summary>
        /// Starts as Guid.Empty until set. The plugin's own Id and its parent definition's
        /// PluginDefId are separate values.
        /// </summary>
        private System.Guid m_id = System.Guid.Empty;
        /// <summary>
        /// Sets the unique identifier for the plugin instance
        /// </summary>
        public override System.Guid Id
        {
            get { return m_id; }
            set
            {
                m_id = value;
            }
        }
        private System.Guid m_plugindefId = System.Guid.Empty;
        /// <summary>
        /// Returns the unique identifier of the parent plugin definition
        /// </summary>
        public override System.Guid PluginDefId
        {
            get { return m_plugindefId; }
            set
            {
                m_plugindefId = value;
            }
        }
        /// <summary>
        /// Name and Version default to empty strings, so they read as null only if set to null.
        /// </summary>
        private string m_strName = string.Empty;
        /// <summary>
        /// Sets the name of the plugin
        /// </summary>
        public override string Name
        {
            get { return m_strName; }
            set { m_strName = value; }
        }
        private string m_strVersion = string.Empty;
        /// <summary>
        /// Sets the version of the plugin
        /// </summary>
        public override string Version
        {
            get { return m_strVersion; }
            set { m_strVersion = value; }
        }
        /// <summary>
        /// Not implemented.
        /// </summary>
        public override void Close()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Not implemented.
        /// </summary>
        /// <param name="systemId"></param>
        /// <returns></returns>
        public override Guid CreateSystem(Guid systemId)
        {
            throw new NotImplementedException();
        }
        private List<ACMSCategoryInfo> m_categories = new List<ACMSCategoryInfo>();
        /// <summary>
        /// Sets the categories the plugin will use. The categories are indexed by a string identifier.
        /// Each category has a description which is used to display a category in the UI
        /// </summary>
        public override IEnumerable<ACMSCategoryInfo> Categories
        {
            get { return m_categories; }
            // Clears and refills the backing list, so the getter always returns the same list
            // instance, and earlier readers see the new contents. value must not be null: AddRange
            // throws after the clear, leaving the list empty. Passing the current Categories back
            // in also ends empty.
            set
            {
                m_categories.Clear();
                m_categories.AddRange(value);
            }
        }
        private List<ACMSIcon> m_icons = new List<ACMSIcon>();
        /// <summary>
        /// Sets the icons the plugin will use. The icon key is referenced by any of the elements defined by this plugin
        /// </summary>
        public override IEnumerable<ACMSIcon> Icons
        {
            get { return m_icons; }
            // Same clear-and-refill rule as Categories, including the empty result on null or on
            // its own list.
            set
            {
                m_icons.Clear();
                m_icons.AddRange(value);
            }
        }
        private List<ACMSPropertyDefinition> m_propdefs = new List<ACMSPropertyDefinition>();
        /// <summary>
        /// Sets the property definitions the plugin will use.
        /// Any reference made to a plugin property will be checked against these property definitions.
        /// </summary>
        public override IEnumerable<ACMSPropertyDefinition> PropertyDefinitions
        {
            get { return m_propdefs; }
            // Same clear-and-refill rule as Categories. Any reference to a plugin property is
            // checked against whatever this list holds at that moment.
            set
            {
                m_propdefs.Clear();
                m_propdefs.AddRange(value);
            }
        }

        /// <summary>
        /// Not implemented.
        /// </summary>
        public override void Init()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Not implemented.
        /// </summary>
        /// <param name="properties"></param>
        /// <returns></returns>
        public override ACMSPropertyValidationResult ValidateProperties(IEnumerable<ACMSProperty> properties)
        {
            throw new NotImplementedException();
        }
        #endregion // ACMSPlugin overloads
    }
}
