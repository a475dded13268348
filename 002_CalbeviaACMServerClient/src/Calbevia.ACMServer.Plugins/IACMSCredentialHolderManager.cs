/*
 * Declares credential holder operations: get a holder by id or an image by key, create a holder
 * from a first and last name, and search with a filter.
 */
namespace Calbevia.ACMServer.Plugins
{
    public interface IACMSCredentialHolderManager
    {
        ACMSImage GetCredentialHolderImage(string imageKey);

        void CreateCredentialHolder(string firstName, string lastName);

        ACMSCredentialHolder GetCredentialHolder(string credentialHolderId);

        ACMSCredentialHolderSearchResults SearchCredentialHolders(ACMSSearchCredentialHoldersFilter filter);
    }
}
