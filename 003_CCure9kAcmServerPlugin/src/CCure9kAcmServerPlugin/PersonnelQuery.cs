/*
 * Pages through all CCure Personnel objects for the credential holder search. The first Query call
 * counts them to fix the page count. Each call then returns the next page of up to 256, until the
 * pages run out, a page comes back empty or the client is gone; it then returns null.
 */
using Calbevia.DotNet.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using VideoOS.CCure9k.Client.Model;
using VideoOS.CCure9k.Client;
using VideoOS.ACMServer.Plugin.Configuration;
using CCure9kAcmServerPlugin;
using CCure9kAcmServerPlugin.Identifiers;

namespace CCure9kAcmServerPlugin
{
    class PersonnelQuery
    {
        private AcSystem _system { get; set; } = null;
        private ILog Logger { get; set; } = null;

        int Page { get; set; } = 1;
        /// <summary>
        /// The page count is derived from this size: 600 personnel give (600 + 255) / 256 = 3
        /// pages.
        /// </summary>
        private int PageSize { get; set; } = 256;
        private int NumPages { get; set; } = 0;

        public PersonnelQuery(AcSystem system, ILog logger)
        {
            this._system = system;
            this.Logger = logger;
        }

        /// <summary>
        /// Makes the next Query recount and start again at page 1.
        /// </summary>
        public void Reset()
        {
            this.Page = 1;
            this.NumPages = 0;
        }

        public List<CCurePersonnel> Query()
        {
            // A count of 0, including when no client is connected, leaves NumPages at 0. The count
            // is then retried on every call, and each call returns null.
            if(NumPages == 0)
            {
                var numQueryAllPersonnel = QueryAllPersonnel_Count();
                NumPages = (numQueryAllPersonnel + PageSize - 1) / PageSize;

                Logger?.Trace("PersonnelQuery: starting {0} pages at {1} per page", NumPages, PageSize);
            }

            if (NumPages == 0)
                return null;

            if (Page > NumPages)
                return null;

            Logger?.Trace("PersonnelQuery: page {0} of {1}", Page, NumPages);
            var ccurePersonnelList = QueryAllPersonnel_Page(Page, PageSize);
            // Advanced even when the page fetch returned null or empty, so the pager does not
            // repeat a page until Reset.
            ++Page;

            if (ccurePersonnelList != null &&
                    ccurePersonnelList.Count <= 0)
            {
                return null;
            }

            return ccurePersonnelList;
        }

        private int QueryAllPersonnel_Count()
        {
            return QueryAllObjects_Count("SoftwareHouse.NextGen.Common.SecurityObjects.Personnel");
        }

        private List<CCurePersonnel> QueryAllPersonnel_Page(int page, int pageSize)
        {
            CCureQueryParams queryParams = new CCureQueryParams();
            queryParams.TypeFullName = PersonnelIdentifier.OBJECT_TYPE_NAME;
            queryParams.PageNumber = page;
            queryParams.PageSize = pageSize;
            // Only these properties are requested for each person.
            queryParams.AddDisplayProperties(new[] { "ObjectID", "ClassType", "Name", "Description", "PersonnelTypeID" });
            var webClient = _system.CCureWebClient;
            if (webClient != null)
            {
                var result = webClient
                    .QueryObjectsAsync<CCurePersonnel>(queryParams)
                    .GetAwaiter()
                    .GetResult();

                return result;
            }
            else
            {
                return null;
            }
        }


        private int QueryAllObjects_Count(string objectType)
        {
            CCureQueryParams queryParams = new CCureQueryParams();
            queryParams.TypeFullName = objectType;

            var webClient = _system.CCureWebClient;
            if (webClient != null)
            {
                return webClient
                    .QueryObjectCountAsync(queryParams)
                    .GetAwaiter()
                    .GetResult();
            }
            else
            {
                return 0;
            }

        }
    }
}
