using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Wraps the hits of one search. PartialResult tells the SLC that more holders could have
    /// matched than were returned.
    /// </summary>
    [DataContract]
    public sealed class ACMSCredentialHolderSearchResults
    {
        /// <summary>
        /// Creates an instance of the <see cref="ACMSCredentialHolderSearchResults"/>.
        /// </summary>
        public ACMSCredentialHolderSearchResults()
            : this(new List<ACMSCredentialHolderSearchResult>(), false)
        {

        }

        /// <summary>
        /// Creates an instance of the <see cref="ACMSCredentialHolderSearchResults"/> with the specified values.
        /// </summary>
        /// <param name="searchResults">An enumeration of credential holders that matches one or more requirements of the search operation.</param>
        /// <param name="partialResult">True if not all credential holders were added to the enumeration.</param>
        public ACMSCredentialHolderSearchResults(IEnumerable<ACMSCredentialHolderSearchResult> searchResults, bool partialResult)
        {
            // The parameterless constructor passes an empty list and false here. A default
            // instance therefore reads as a complete, empty result rather than null.
            SearchResults = searchResults;
            // True means the SearchResults sequence is not the whole answer, even if it is
            // non-empty.
            PartialResult = partialResult;
        }

        /// <summary>
        /// Gets or sets a value that indicates if all available credential holders have been added to the <see cref="SearchResults"/> enumeration.
        /// <remarks>True in case any credential holders that could potentially match the search could not be added to the enumeration.</remarks>
        /// </summary>
        [DataMember]
        public bool PartialResult { get; set; }

        /// <summary>
        /// Gets or sets a enumeration of credential holders that matches one or more requirements of the search operation.
        /// </summary>
        [DataMember]
        public IEnumerable<ACMSCredentialHolderSearchResult> SearchResults { get; set; }
    }
}
