/*
 * Serves ACM's credential holder requests from CCure Personnel records through AcSystem's shared
 * web client. A lookup queries Personnel by ObjectID and then adds credentials, personnel type and
 * operator from separate queries. A search pages through all personnel and filters them in memory
 * against the search string. Calls block on the async client; without a connected client, lookups
 * give null or empty results instead of reaching CCure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CCure9kAcmServerPlugin.Identifiers;
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Extensions;
using Calbevia.DotNet.Logging;
using VideoOS.CCure9k.Client;
using VideoOS.CCure9k.Client.Model;

namespace CCure9kAcmServerPlugin.Managers
{
    public class CredentialHolderManager :
        IACMSCredentialHolderManager
    {
        private static ILog Logger { get; } =
            LogManager.GetLogger(typeof(CredentialHolderManager));

        private AcSystem _system;

        public CredentialHolderManager(AcSystem system)
        {
            _system = system;
        }

        /// <summary>
        /// The image key is the unit identifier of a Personnel object. Returns null if the key does
        /// not parse, no client is connected or no person matches. Otherwise the image wraps the
        /// person's full portrait bytes, read now.
        /// </summary>
        public ACMSImage GetCredentialHolderImage(string imageKey)
        {
            ACMSImage image = null;
            UnitIdentifier unitIdentifier = UnitIdentifier.FromACMSId(imageKey);
            if (unitIdentifier != null)
            {
                var queryParams = new CCureQueryParams
                {
                    TypeFullName = "SoftwareHouse.NextGen.Common.SecurityObjects.Personnel"
                };
                queryParams.AddEqualsClause("ObjectID", unitIdentifier.CCureObjectID.ToString());
                var results = _system.CCureWebClient?.QueryObjectsAsync<CCurePersonnel>(queryParams).GetAwaiter().GetResult();
                var match = results?.Count > 0 ? results[0] : null;
                if (match != null)
                {
                    var imageBytes = match.PrimaryPortraitFullImage;
                    // The stream factory creates a new MemoryStream over the same bytes on every
                    // call, and returns null when the person has no portrait.
                    image = new ACMSImage(
                        _system.Id,
                        imageKey,
                        "image/jpg",
                        () => imageBytes == null ? null : new MemoryStream(imageBytes)
                    );
                }
            }
            return image;
        }

        /// <summary>
        /// Creates a Personnel object in CCure with only first and last name set. Without a
        /// connected client nothing is sent and no error is raised.
        /// </summary>
        public void CreateCredentialHolder(string firstName, string lastName)
        {
            var bodyParams = new CCureActionBody();
            bodyParams.SourceName = CCureWebClient.ClientName;
            bodyParams.Type = "SoftwareHouse.NextGen.Common.SecurityObjects.Personnel";
            bodyParams.PropertyNames = new List<string> { "FirstName", "LastName" };
            bodyParams.PropertyValues = new List<string> { firstName, lastName };
            _system.CCureWebClient?.PersistObjectAsync(bodyParams).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Resolves an ACM credential holder ID to the first matching Personnel, converts it, then
        /// blocks while the details are added. Returns null when the ID does not parse, no client
        /// is connected or nothing matches. EventManager calls this for each created or changed
        /// Personnel object.
        /// </summary>
        public ACMSCredentialHolder GetCredentialHolder(string credHolderACMSIdStr)
        {
            Logger.Trace("AcSystem.GetCredentialHolder()");
            // parse UnitIdentifier from cchId
            UnitIdentifier cchId = UnitIdentifier.FromACMSId(credHolderACMSIdStr);
            if (cchId == null)
            {
                Logger.Warn($"GetCredentialHolder() - Failed to extract sub-system ID from credential holder id = \"{credHolderACMSIdStr}\".");
                return null;
            }

            // find the personnel associated with cchId
            var queryParams = new CCureQueryParams
            {
                TypeFullName = "SoftwareHouse.NextGen.Common.SecurityObjects.Personnel"
            };
            queryParams.AddEqualsClause("ObjectID", cchId.CCureObjectID.ToString());
            var results = _system.CCureWebClient?.QueryObjectsAsync<CCurePersonnel>(queryParams).GetAwaiter().GetResult();
            if (results == null || results.Count == 0)
            {
                Logger.Warn($"CCureAccess.QueryCredentialHolder() - Failed to find personnel from credential holder id = \"{credHolderACMSIdStr}\".");
                return null;
            }
            CCurePersonnel match = results.First();

            // create the credential holder and fill in the primary properties
            ACMSCredentialHolder credentialHolder = match.ToACMSCredentialHolder();

            // retrieves the credentials, roles, and operator
            FetchCredentialHolderDetails(credentialHolder, match).GetAwaiter().GetResult();

            return credentialHolder;
        }

        /// <summary>
        /// Each of the three lookups has its own try block, so a failure in one still lets the
        /// others add their part; failures are only logged as warnings. Without a connected client
        /// the awaited expression is null, and awaiting it throws, which the same catch handles.
        /// </summary>
        private async Task FetchCredentialHolderDetails(
            ACMSCredentialHolder credentialHolder,
            CCurePersonnel person)
        {
            if (credentialHolder != null && person != null)
            {
                try
                {
                    // find the credential associated with the personnel
                    var queryParams = new CCureQueryParams
                    {
                        TypeFullName = "SoftwareHouse.NextGen.Common.SecurityObjects.Credential"
                    };
                    // Credentials are linked by PersonnelID, which is the person's ObjectID.
                    queryParams.AddEqualsClause("PersonnelID", person.ObjectID.ToString());
                    var credentials = await _system.CCureWebClient?.QueryObjectsAsync<CCureCredential>(queryParams);
                    credentialHolder.AppendProperties(credentials);
                }
                catch (Exception e)
                {
                    Logger?.Warn(e, "CCureAccess.QueryCredentialHolderDetails() - An error occured while retrieving CCure Credentials associated with credential holder id = \"{0}\".", credentialHolder.Id);
                }

                try
                {
                    // find the personnel type associated with the personnel
                    var queryParams = new CCureQueryParams
                    {
                        TypeFullName = "SoftwareHouse.NextGen.Common.SecurityObjects.PersonnelType"
                    };
                    // The personnel type is looked up by the ID stored on the person, and the
                    // results are appended as roles.
                    queryParams.AddEqualsClause("ObjectID", person.PersonnelTypeID.ToString());
                    var personnelTypes = await _system.CCureWebClient?.QueryObjectsAsync<CCurePersonnelType>(queryParams);
                    credentialHolder.AppendRoles(personnelTypes);
                }
                catch (Exception e)
                {
                    Logger?.Warn(e, "CCureAccess.QueryCredentialHolderDetails() - An error occured while retrieving CCure PersonnelType associated with credential holder id = \"{0}\".", credentialHolder.Id);
                }

                try
                {
                    // The operator query runs only for a non-zero OperatorID.
                    if (person?.OperatorID != 0)
                    {
                        // find the operator associated with the personnel
                        var queryParams = new CCureQueryParams
                        {
                            TypeFullName = "SoftwareHouse.CrossFire.Common.Objects.Operator"
                        };
                        queryParams.AddEqualsClause("ObjectID", person.OperatorID.ToString());
                        var operators = await _system.CCureWebClient?.QueryObjectsAsync<CCureOperator>(queryParams);
                        // FirstOrDefault gives null when no operator matches, and that null is
                        // passed on to AppendProperties.
                        CCureOperator ccureOperator = operators.FirstOrDefault();
                        credentialHolder.AppendProperties(ccureOperator);
                    }
                }
                catch (Exception e)
                {
                    Logger?.Warn(e, "CCureAccess.QueryCredentialHolderDetails() - An error occured while retrieving CCure Operator associated with credential holder id = \"{0}\".", credentialHolder.Id);
                }
            }
        }

        /// <summary>
        /// Finds credential holders whose personnel type name, card number, name, description or
        /// ObjectID contains the search string. A null filter becomes an empty search limited to
        /// 50. Failed credential and personnel type lookups are only logged, so the search
        /// continues with less data; a failure while paging personnel is rethrown.
        /// </summary>
        public ACMSCredentialHolderSearchResults SearchCredentialHolders(
            ACMSSearchCredentialHoldersFilter filter)
        {
            Logger.Trace("AcSystem.SearchCredentialHolders()");
            if (filter == null)
            {
                filter = new ACMSSearchCredentialHoldersFilter
                {
                    SearchString = "",
                    SearchLimit = 50
                };
            }
            Logger.Trace("AcSystem.SearchCredentialHolders(): finding up to {0} results containing \"{1}\"", filter.SearchLimit, filter.SearchString);
            var results = new List<ACMSCredentialHolderSearchResult>();

            List<CCureCredential> matchCredentials = null;
            // Only a numeric search string is tried as a card number, e.g. "00123" parses to 123
            // and the query matches CardNumber 123. For other strings matchCredentials stays null
            // and the card test below is skipped.
            if (!string.IsNullOrEmpty(filter.SearchString) && long.TryParse(filter.SearchString, out long cardNumber))
            {
                try
                {
                    var queryParams = new CCureQueryParams
                    {
                        TypeFullName = "SoftwareHouse.NextGen.Common.SecurityObjects.Credential"
                    };
                    queryParams.AddEqualsClause("CardNumber", cardNumber.ToString());
                    string[] displayProperties = new string[] {
                        "CardNumber","PersonnelID","ObjectID","ClassType","GUID","ParentObjectID","ParentClassType","Name","Description"
                    };
                    // Limits the properties returned for each credential to this list.
                    queryParams.AddDisplayProperties(displayProperties);
                    matchCredentials = _system.CCureWebClient?.QueryObjectsAsync<CCureCredential>(queryParams).GetAwaiter().GetResult() ?? new List<CCureCredential>();
                }
                catch (Exception e)
                {
                    e.LogUnexpectedException(Logger, "SearchCredentialHolders - Credential");
                    // continue with just what we have...
                }
            }

            List<CCurePersonnelType> matchPersonnelTypes = new List<CCurePersonnelType>();
            try
            {
                // All personnel types are loaded once and matched to each person in memory by
                // PersonnelTypeID.
                matchPersonnelTypes = _system.CCureWebClient?.QueryObjectsByTypeAsync<CCurePersonnelType>("SoftwareHouse.NextGen.Common.SecurityObjects.PersonnelType").GetAwaiter().GetResult() ?? new List<CCurePersonnelType>();
            }
            catch (Exception e)
            {
                e.LogUnexpectedException(Logger, "SearchCredentialHolders - PersonnelType");
                // continue with just what we have...
            }

            try
            {
                // Starts a fresh pager. Each Query call returns the next page, or null once the
                // pages run out, which ends the loop.
                var personnelQuery = new PersonnelQuery(_system, Logger);
                List<CCurePersonnel> personnelPage = personnelQuery.Query();
                bool limitReached = false;
                while (personnelPage != null)
                {
                    foreach (CCurePersonnel person in personnelPage)
                    {
                        // get any personnel types for this person
                        IEnumerable<CCurePersonnelType> personnelTypes = matchPersonnelTypes
                            .Where(pt => pt.ObjectID == person.PersonnelTypeID);

                        // With an empty search string every person is kept. Otherwise the nested
                        // checks drop a person only when every test fails, all case-insensitive:
                        // no personnel type name contains the string, no matching card belongs to
                        // them, and neither Name, Description nor the ObjectID text contains it.
                        // Example: search "12" keeps a person with ObjectID 5123 even if nothing
                        // else matches.
                        if (!string.IsNullOrEmpty(filter.SearchString))
                        {
                            // if current person does not have any personnel roles, and the personnelType name does not contain
                            // the search string, then filter out...
                            if (!personnelTypes
                                    .Where(pt => pt.Name.IndexOf(filter.SearchString, StringComparison.InvariantCultureIgnoreCase) >= 0)
                                    .Any())
                            {
                                // if current person does not have any matching credentials, then filter out...
                                if (matchCredentials == null || !matchCredentials
                                        .Where(cred => cred.PersonnelID == person.ObjectID)
                                        .Any())
                                {
                                    // if current person Name and Description does not match search string, then filter out...
                                    if (string.IsNullOrEmpty(person.Name) || person.Name.IndexOf(filter.SearchString, StringComparison.InvariantCultureIgnoreCase) < 0)
                                    {
                                        if (string.IsNullOrEmpty(person.Description) || person.Description.IndexOf(filter.SearchString, StringComparison.InvariantCultureIgnoreCase) < 0)
                                        {
                                            if (person.ObjectID.ToString().IndexOf(filter.SearchString, StringComparison.InvariantCultureIgnoreCase) < 0)
                                                continue;
                                        }
                                    }
                                }
                            }
                        }

                        ACMSCredentialHolderSearchResult searchResult = person.ToACMSCredentialHolderSearchResult();
                        results.Add(searchResult);

                        // convert the personnelTypes into strings...
                        if (personnelTypes.Any())
                        {
                            // Roles are the distinct personnel type names in alphabetical order.
                            searchResult.CredentialHolderRoles = personnelTypes
                                .Select(pt => pt.Name)
                                .Distinct()
                                .OrderBy(n => n)
                                .ToArray();
                        }

                        // A limit of zero or less means no limit. Otherwise the inner break and
                        // limitReached stop both loops as soon as the limit is hit, without
                        // fetching further pages.
                        if (filter.SearchLimit > 0 && results.Count >= filter.SearchLimit)
                        {
                            limitReached = true;
                            break;
                        }
                    }
                    if (limitReached)
                    {
                        break;
                    }
                    Logger.Trace("AcSystem.SearchCredentialHolders(): completed page, {0} credential holders found matching criteria", results.Count);
                    // retrieve next page...
                    personnelPage = personnelQuery.Query();
                }
            }
            catch (Exception e)
            {
                e.LogUnexpectedException(Logger, "SearchCredentialHolders - Personnel");
                throw;
            }

            // hasMore is true when the result count equals the limit, e.g. 50 of 50, whether or
            // not more people would have matched.
            bool hasMore = results.Count == filter.SearchLimit;
            return new ACMSCredentialHolderSearchResults(results, hasMore);
        }
    }
}
