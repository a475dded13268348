/*
 * Asynchronous contract for a CCure web API covering versions, actions, schemas, reports, type
 * lists and object queries.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VideoOS.CCure9k.Client.Model;

namespace VideoOS.CCure9k.Client
{
    /// <summary>
    /// CCure web client
    /// </summary>
    public interface ICCureWebClient
    {
        Task<Dictionary<string, string>> GetVersionsAsync();
        Task<List<CCureAction>> GetActionsAsync();
        Task ExecuteActionAsync(string actionTypeFullName, CCureActionBody body);
        Task<List<string>> GetSchemaAsync(string objecttype);
        Task<List<string>> GetReportsAsync();
        Task<Dictionary<string, string>> GetObjectTypesAsync();
        Task<Dictionary<string, string>> GetJournalTypesAsync();
        /// <summary>
        /// Returns a list typed to T, which must derive from CCureObject; queryParams carries the
        /// type name, display properties, equals-clauses with their arguments, and paging.
        /// </summary>
        Task<List<T>> QueryObjectsAsync<T>(CCureQueryParams queryParams) where T : CCureObject;
    }
}
