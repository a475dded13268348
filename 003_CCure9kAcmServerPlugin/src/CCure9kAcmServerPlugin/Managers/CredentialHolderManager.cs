using Calbevia.ACMServer.Composites;
using Calbevia.ACMServer.Plugins;
using Calbevia.ACMServer.RequestHandler;
using Calbevia.DotNet.Extensions;
using Calbevia.DotNet.Extensions.Collections;
using Calbevia.DotNet.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using VideoOS.CCure9k.Client.Builders;

namespace CCure9kAcmServerPlugin.Managers
{
    /// <summary>
    /// The CredentialHolderManager maintains information about the persons that gain access via the access control systems
    /// </summary>
    public class CredentialHolderManager : ACMSCredentialHolderManager
    {
        private static ILog Logger { get; } = LogManager.GetLogger(typeof(CredentialHolderManager));

        public CredentialHolderManager(AcSystem acmssys)
            : base(acmssys)
        {
        }

        #region Credential Holders

        public override IEnumerable<ACMSCredentialHolder> SearchCredentialHolders(IEnumerable<ACMSProperty> criteria = null, int maxResults = 0)
        {
            Logger.Debug("CredentialHolderManager.SearchCredentialHolders() - criteria: {0}",
                criteria == null ? "null" : string.Join(",", criteria));

            var results = new List<ACMSCredentialHolder>();

            var query = new PersonnelQuery(ACMS_System, Logger);

            List<VideoOS.CCure9k.Client.Model.CCurePersonnel> personnelList;
            CCure9kAcmServerPlugin.Managers.CredentialHolderManager.Logger.Debug("SearchCredentialHolders: query.Reset");
            query.Reset();
            CCure9kAcmServerPlugin.Managers.CredentialHolderManager.Logger.Debug("SearchCredentialHolders: query.Query");
            while ((personnelList = query.Query()) != null)
            {
                foreach (var personnel in personnelList)
                {
                    try
                    {
                        results.Add(personnel.ToAcms());
                    }
                    catch (Exception ex)
                    {
                        CCure9kAcmServerPlugin.Managers.CredentialHolderManager.Logger.Error(ex, "Error adding IACMSCredentialHolder. Attempted to add '{0}'.", ((personnel.Name != null ? personnel.Name : personnel.ObjectID.ToString()) + "\":\"" + personnel.ObjectType));
                    }
                }
            }

            return results;
        }

        public override byte[] GetCredentialHolderImage(string ch) 
        {
            Logger.Debug("CredentialHolderManager.GetCredentialHolderImage() - ch: {0}", ch ?? "null");

            return null;
        }

        #endregion
    }
}
