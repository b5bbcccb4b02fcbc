/*
 * Reads a SharePoint content database, opened from a connection string, and turns its site
 * collections, webs, lists and list items into contract objects. It also builds origin-parent
 * records that tell whether each object's former parent still exists. Every entry point runs its
 * work with elevated rights, with access-denied redirects suppressed and the
 * CatchAccessDeniedException flag switched off and then restored. List items are read in pages:
 * the caller's ListItemQueryState carries the page size and the last site collection, web, list
 * and paging position, and the three QueryListItems levels plus GetStartWebSiteIndex resume from
 * it and set Result to MoreData, Completed or Canceled. Paged operations register their
 * CorrelatedId in a shared set guarded by one lock, and QueryCancelOperation cancels them by
 * removing that id.
 */
namespace ObteZo.SharePoint.Service
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Contract.Data;
    using Contract.Extensions;
    using Enums;
    using Framework;
    using Helpers;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;

    /// <summary>
    /// Class that serves content databases.
    /// </summary>
    internal static class DatabaseContentBrowser
    {
        /// <summary>
        /// Query to cancel the pending operation.
        /// </summary>
        /// <param name="xiOperationId">Operation Id.</param>
        internal static void QueryCancelOperation(Guid xiOperationId)
        {
            // Cancellation works by taking the operation id out of the pending set. Every paging
            // loop checks that set under this lock and stops with TaskResult.Canceled once the id is
            // gone. An id that is not pending is ignored. A cancel that arrives before the
            // operation registers its id is lost, because the operation adds the id when it
            // starts.
            lock(s_CancellationSyncRoot)
            {
                s_PendedOperations.Remove(xiOperationId);
            }
        }

        /// <summary>
        /// Gets the collection of site collections from content database.
        /// </summary>
        /// <param name="xiConnectionString">Content database connection string.</param>
        /// <returns>Site collection array.</returns>
        internal static SiteCollection[] GetSiteCollectionsFromContentDatabase(string xiConnectionString)
        {
            // Filled inside the elevated delegate and read after it; RunWithElevatedPrivileges
            // runs the delegate synchronously, so the list is complete by the time ToArray is
            // reached.
            List<SiteCollection> siteCollections = new List<SiteCollection>();

            // The current flag value is saved so the finally block can put it back; the public
            // readers here follow this order of save, clear, run elevated, restore, and the
            // restore runs even when the delegate throws.
            bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;

            // With the flag off, an access-denied error is not handled by SharePoint itself and
            // reaches the caller of this method as an exception.
            SPSecurity.CatchAccessDeniedException = false;

            // Keeps SharePoint from answering an access-denied error with a redirect to its
            // access-denied page while this scope is open; the scope ends only after the finally
            // block has restored the flag.
            using(new SPSecurity.SuppressAccessDeniedRedirectInScope())
            {
                try
                {
                    // The delegate runs under the application pool identity, so the database's
                    // sites are read regardless of the calling user's own rights.
                    SPSecurity.RunWithElevatedPrivileges(delegate
                    {
                        // DomainHelper builds the content database object from the connection
                        // string, and GetWebApplicationUrl gives the prefix on which the URLs
                        // returned by this reader are built.
                        SPContentDatabase contentDatabase = DomainHelper.CreateContentDatabase(xiConnectionString);

                        string webAppUrl = DomainHelper.GetWebApplicationUrl(contentDatabase);

                        SPSiteCollection siteCollectionCollection = contentDatabase.Sites;

                        // Each SPSite produced by the enumeration is a new object holding
                        // unmanaged resources, so it is disposed in the finally block even when
                        // reading a property throws; such a throw still ends the whole call,
                        // because there is no catch here.
                        foreach(SPSite siteCollection in siteCollectionCollection)
                        {
                            try
                            {
                                SiteCollection siteCol = new SiteCollection
                                {
                                    Id = siteCollection.ID,
                                    RootObjectId = siteCollection.RootWeb.ID,
                                    WebApplicationName = webAppUrl,
                                    Title = !string.IsNullOrEmpty(siteCollection.RootWeb.Title) ? siteCollection.RootWeb.Title : siteCollection.ServerRelativeUrl,
                                    RelativeUrl = siteCollection.ServerRelativeUrl,
                                    Url = webAppUrl + siteCollection.ServerRelativeUrl.TrimStart('/'),
                                    Created = siteCollection.LastContentModifiedDate,
                                    CreatedBy = siteCollection.Owner.Name,
                                    HasChildren = siteCollection.AllWebs.Count > 0
                                };
                                siteCollections.Add(siteCol);
                            }
                            finally
                            {
                                siteCollection.Dispose();
                            }
                        }
                    });
                }
                finally
                {
                    SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
                }
            }

            return siteCollections.ToArray();
        }

        /// <summary>
        /// Gets the parent and web applicaion absolute URL for site collections.
        /// </summary>
        /// <param name="xiConnectionString">Content database connection string.</param>
        /// <param name="xiSiteCollectionIds">Ids of the site collections that needs to have Origin parent.</param>
        /// <returns>Origin parent info array.</returns>
        internal static OriginParentInfo[] GetSiteCollectionOriginParentInfo(string xiConnectionString, Guid[] xiSiteCollectionIds)
        {
            bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;

            OriginParentInfo[] siteCollectionOriginParentInfo = null;

            SPSecurity.CatchAccessDeniedException = false;

            using(new SPSecurity.SuppressAccessDeniedRedirectInScope())
            {
                try
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate
                    {
                        SPContentDatabase contentDatabase = DomainHelper.CreateContentDatabase(xiConnectionString);

                        string webAppUrl = DomainHelper.GetWebApplicationUrl(contentDatabase);

                        // No site collection is opened here. Each requested id, whether or not it
                        // exists in the database, gets the web application URL as its origin
                        // parent, in input order and with duplicates kept. A null id array makes
                        // Select throw inside the delegate, and that exception leaves this method
                        // after the flag is restored.
                        siteCollectionOriginParentInfo = xiSiteCollectionIds.Select(i => new OriginParentInfo
                        {
                            ObjectId = i,
                            OriginParentUrl = webAppUrl
                        }).ToArray();
                    });
                }
                finally
                {
                    SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
                }
            }

            return siteCollectionOriginParentInfo;
        }

        /// <summary>
        /// Gets the collection of web sites from content database.
        /// </summary>
        /// <param name="xiConnectionString">Content database connection string.</param>
        /// <param name="xiParentSiteCollectionId">The parent site collection id of the web sites. Send Guid.Empty to get all web sites.</param>
        /// <returns>Web sites array.</returns>
        internal static WebSite[] GetWebSitesFromContentDatabase(string xiConnectionString, Guid xiParentSiteCollectionId)
        {
            bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;

            // Assigned inside the delegate; a throw there skips the return below, so a value that
            // is returned has always been assigned.
            WebSite[] webSites = null;

            SPSecurity.CatchAccessDeniedException = false;

            using(new SPSecurity.SuppressAccessDeniedRedirectInScope())
            {
                try
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate
                    {
                        SPContentDatabase contentDatabase = DomainHelper.CreateContentDatabase(xiConnectionString);

                        string webAppUrl = DomainHelper.GetWebApplicationUrl(contentDatabase);

                        IList<WebSite> webSiteCollection = new List<WebSite>();

                        foreach(SPSite siteCollection in contentDatabase.Sites)
                        {
                            try
                            {
                                // Guid.Empty turns the filter off; otherwise every other site
                                // collection is skipped, and the continue still passes through the
                                // finally block, so each skipped SPSite is disposed too.
                                if(xiParentSiteCollectionId != Guid.Empty && xiParentSiteCollectionId != siteCollection.ID)
                                {
                                    continue;
                                }

                                // AllWebs enumerates every web in the site collection, the root
                                // web and nested subwebs alike, so the result is a flat list and
                                // only the Parent set below records the tree.
                                foreach(SPWeb webSite in siteCollection.AllWebs)
                                {
                                    try
                                    {
                                        // Both URIs are built with the Append extension on the web
                                        // application URL: one from this web's server-relative
                                        // path, the other from its site collection's path.
                                        Uri newUri = new Uri(webAppUrl).Append(webSite.ServerRelativeUrl);
                                        Uri siteCollectionUri = new Uri(webAppUrl).Append(webSite.Site.ServerRelativeUrl);

                                        string strCreatedBy = string.Empty;

                                        // Resolving the author can fail, which the log message
                                        // reports as an unknown user; the failure is logged with
                                        // the web's title and URL and CreatedBy stays empty, so
                                        // the whole listing is not aborted.
                                        try
                                        {
                                            strCreatedBy = !string.IsNullOrEmpty(webSite.Author.Name) ? webSite.Author.Name : string.Empty;
                                        }
                                        catch(Exception e)
                                        {
                                            Singleton<Logger>.Instance.LogException(e, string.Format("The following web site [{0}:{1}] has unknown user.", webSite.Title, webSite.Url));
                                        }

                                        // HasChildren means the web holds at least one list, the
                                        // level that GetListsFromContentDatabase returns for a
                                        // parent web id. IsRestorable is false only for a root
                                        // web.
                                        WebSite site = new WebSite
                                        {
                                            Id = webSite.ID,
                                            Title = webSite.Title,
                                            Description = webSite.Description,
                                            Url = newUri.AbsoluteUri,
                                            SiteCollectionUrl = siteCollectionUri.AbsoluteUri,
                                            SiteCollectionId = webSite.Site.ID,
                                            CreatedBy = strCreatedBy,
                                            Created = webSite.Created,
                                            Webtemplate = webSite.WebTemplate,
                                            WebtemplateId = webSite.WebTemplateId,
                                            Configuration = webSite.Configuration,
                                            LanguageId = webSite.Language,
                                            WebApplicationName = webAppUrl,
                                            IsRootWebSite = webSite.IsRootWeb,
                                            HasChildren = webSite.Lists.Count > 0,
                                            IsRestorable = !webSite.IsRootWeb
                                        };

                                        // A root web's parent is its site collection. Its own path
                                        // equals the site collection path, so the two URIs match
                                        // and MakeRelativeUri gives an empty RelativeUrl.
                                        if(webSite.IsRootWeb)
                                        {
                                            Uri parentUri = new Uri(webAppUrl).Append(webSite.Site.ServerRelativeUrl);
                                            Uri relativeUri = parentUri.MakeRelativeUri(newUri);

                                            site.Parent = new SiteCollection { Id = webSite.Site.ID, Url = siteCollectionUri.AbsoluteUri };
                                            site.RelativeUrl = relativeUri.ToString();
                                        }
                                        else
                                        {
                                            // Any other web points at its parent web through
                                            // ParentWebId and the parent's URL; RelativeUrl is
                                            // this web's URI made relative to the parent's URI, so
                                            // its exact form follows from how Append shapes the
                                            // two URIs.
                                            Uri parentUri = new Uri(webAppUrl).Append(webSite.ParentWeb.ServerRelativeUrl);
                                            Uri relativeUri = parentUri.MakeRelativeUri(newUri);

                                            site.Parent = new WebSite { Id = webSite.ParentWebId, Url = parentUri.AbsoluteUri };
                                            site.RelativeUrl = relativeUri.ToString();
                                        }

                                        webSiteCollection.Add(site);
                                    }
                                    finally
                                    {
                                        webSite.Dispose();
                                    }
                                }
                            }
                            finally
                            {
                                siteCollection.Dispose();
                            }
                        }

                        webSites = webSiteCollection.ToArray();
                    });
                }
                finally
                {
                    SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
                }
            }

            return webSites;
        }

        /// <summary>
        /// Gets the parent and web applicaion absolute URL for web sites.
        /// </summary>
        /// <param name="xiConnectionString">Content database connection string.</param>
        /// <param name="xiWebSiteIds">Ids of the web sites that needs to have Origin parent.</param>
        /// <returns>Origin parent info array.</returns>
        internal static OriginParentInfo[] GetWebSiteOriginParentInfo(string xiConnectionString, Guid[] xiWebSiteIds)
        {
            bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;

            OriginParentInfo[] webSiteOriginParentInfo = null;

            SPSecurity.CatchAccessDeniedException = false;

            using(new SPSecurity.SuppressAccessDeniedRedirectInScope())
            {
                try
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate
                    {
                        SPContentDatabase contentDatabase = DomainHelper.CreateContentDatabase(xiConnectionString);

                        string webAppUrl = DomainHelper.GetWebApplicationUrl(contentDatabase);

                        IList<OriginParentInfo> originParentInfo = new List<OriginParentInfo>();

                        foreach(SPSite siteCollection in contentDatabase.Sites)
                        {
                            try
                            {
                                foreach(SPWeb webSite in siteCollection.AllWebs)
                                {
                                    try
                                    {
                                        // Every web in the database is opened and tested against
                                        // the id array with a linear Contains, so the cost grows
                                        // with the number of webs times the number of ids. Ids
                                        // that match no web produce no entry, so the result can be
                                        // shorter than the input, and it follows database order
                                        // rather than input order.
                                        if(!xiWebSiteIds.Contains(webSite.ID))
                                        {
                                            continue;
                                        }

                                        // This is the URL of the web's site collection, not of the
                                        // web itself; a root web tests it directly, and any other
                                        // web opens its site collection through it.
                                        Uri websiteUri = new Uri(webAppUrl).Append(webSite.Site.ServerRelativeUrl);
                                        string parentUrl;

                                        // For a subweb, the parent counts as present only if a
                                        // fresh SPSite at the site collection URL can open the
                                        // parent web's server-relative path and that web reports
                                        // Exists. Any exception on that path yields an empty
                                        // parent URL instead of failing the call.
                                        if(!webSite.IsRootWeb)
                                        {
                                            try
                                            {
                                                // A fresh SPSite is opened instead of reusing the
                                                // enumerated one, so the check goes through the URL
                                                // again; the site and the parent web are both
                                                // disposed by their using blocks.
                                                using(SPSite parentSiteCollection = new SPSite(websiteUri.AbsoluteUri))
                                                {
                                                    string parentServerRelativeUrl = webSite.ParentWeb.ServerRelativeUrl;
                                                    using(SPWeb parentWeb = parentSiteCollection.OpenWeb(parentServerRelativeUrl))
                                                    {
                                                        bool exists = parentWeb.Exists;
                                                        parentUrl = exists ? new Uri(webAppUrl).Append(parentServerRelativeUrl).AbsoluteUri : string.Empty;
                                                    }
                                                }
                                            }
                                            catch
                                            {
                                                parentUrl = string.Empty;
                                            }
                                        }
                                        else
                                        {
                                            // The cached lookup entry for this URL is dropped
                                            // first so that SPSite.Exists reflects the current
                                            // state rather than a cached answer. A root web's
                                            // parent URL is its site collection URL when that site
                                            // exists, and empty otherwise.
                                            SPSite.InvalidateCacheEntry(websiteUri, Guid.Empty);
                                            bool isRootWebSiteExist = SPSite.Exists(websiteUri);

                                            parentUrl = isRootWebSiteExist ? websiteUri.ToString() : string.Empty;
                                        }

                                        OriginParentInfo info = new OriginParentInfo { ObjectId = webSite.ID, OriginParentUrl = parentUrl };

                                        originParentInfo.Add(info);
                                    }
                                    finally
                                    {
                                        webSite.Dispose();
                                    }
                                }
                            }
                            finally
                            {
                                siteCollection.Dispose();
                            }
                        }

                        webSiteOriginParentInfo = originParentInfo.ToArray();
                    });
                }
                finally
                {
                    SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
                }
            }

            return webSiteOriginParentInfo;
        }

        /// <summary>
        /// Gets the collection of lists from content database.
        /// </summary>
        /// <param name="xiConnectionString">Content database connection string.</param>
        /// <param name="xiParentWebId">The parent web id of the lists. Send Guid.Empty to get all lists.</param>
        /// <param name="xiLibraryOnly">True to only get the document library; otherwise, false.</param>
        /// <returns>List array.</returns>
        internal static ObteZo.SharePoint.Contract.Data.List[] GetListsFromContentDatabase(string xiConnectionString, Guid xiParentWebId, bool? xiLibraryOnly)
        {
            bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
            IList<ObteZo.SharePoint.Contract.Data.List> lists = new List<ObteZo.SharePoint.Contract.Data.List>();

            SPSecurity.CatchAccessDeniedException = false;

            using(new SPSecurity.SuppressAccessDeniedRedirectInScope())
            {
                try
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate
                    {
                        SPContentDatabase contentDatabase = DomainHelper.CreateContentDatabase(xiConnectionString);

                        string webAppUrl = DomainHelper.GetWebApplicationUrl(contentDatabase);

                        foreach(SPSite siteCollection in contentDatabase.Sites)
                        {
                            try
                            {
                                foreach(SPWeb webSite in siteCollection.AllWebs)
                                {
                                    try
                                    {
                                        // Guid.Empty returns the lists of every web. A specific id
                                        // still walks every web of every site collection and skips
                                        // the others, because no lookup by id is made.
                                        if(xiParentWebId != Guid.Empty && xiParentWebId != webSite.ID)
                                        {
                                            continue;
                                        }

                                        foreach(SPList list in webSite.Lists)
                                        {
                                            // These two tests filter on the nullable flag. With
                                            // null, neither continue is reached and every list is
                                            // kept. With true, the first test passes, the second
                                            // passes only for a non-library, and HasValue makes it
                                            // continue, so only document libraries remain. With
                                            // false, the first test passes only for a library, the
                                            // second always passes, and the continue drops it, so
                                            // only non-library lists remain.
                                            if(!(!xiLibraryOnly.GetValueOrDefault() && xiLibraryOnly.HasValue) || DomainHelper.IsDocumentType(list.GetType()))
                                            {
                                                if(!(xiLibraryOnly.GetValueOrDefault() && xiLibraryOnly.HasValue) || !DomainHelper.IsDocumentType(list.GetType()))
                                                {
                                                    if(xiLibraryOnly.HasValue)
                                                    {
                                                        continue;
                                                    }
                                                }
                                            }

                                            string strCreatedBy = string.Empty;

                                            // A failed author lookup is logged with the list title
                                            // and root folder URL and leaves CreatedBy empty, so
                                            // one unresolvable author does not stop the listing.
                                            try
                                            {
                                                strCreatedBy = !string.IsNullOrEmpty(list.Author.Name) ? list.Author.Name : string.Empty;
                                            }
                                            catch(Exception e)
                                            {
                                                Singleton<Logger>.Instance.LogException(e, string.Format("The following list [{0}:{1}] has unknown user.", list.Title, list.RootFolder.Url));
                                            }

                                            // Id and ListId both hold the list id. Url appends the
                                            // web path and the root folder URL to the web
                                            // application URL, while ParentWebUrl replaces the
                                            // path of the web application URL with the list's
                                            // ParentWebUrl through UriBuilder. HasChildren needs
                                            // at least one item in a list that is not hidden.
                                            ObteZo.SharePoint.Contract.Data.List list2 = new ObteZo.SharePoint.Contract.Data.List
                                            {
                                                Id = list.ID,
                                                ListId = list.ID,
                                                Title = list.Title,
                                                Description = list.Description,
                                                CreatedBy = strCreatedBy,
                                                Created = list.Created,
                                                RelativeUrl = list.RootFolder.Url,
                                                Url = new Uri(webAppUrl).Append(webSite.ServerRelativeUrl, list.RootFolder.Url).AbsoluteUri,
                                                ParentWebUrl = new UriBuilder(webAppUrl) { Path = list.ParentWebUrl }.ToString(),
                                                ParentWebId = webSite.ID,
                                                RootFolderId = list.RootFolder.UniqueId,
                                                WebApplicationName = webAppUrl,
                                                IsRestorable = DomainHelper.ValidateListRestore(list),
                                                HasChildren = list.ItemCount > 0 && !list.Hidden,
                                                IsLibrary = DomainHelper.IsDocumentType(list.GetType())
                                            };

                                            lists.Add(list2);
                                        }
                                    }
                                    finally
                                    {
                                        webSite.Dispose();
                                    }
                                }
                            }
                            finally
                            {
                                siteCollection.Dispose();
                            }
                        }
                    });
                }
                finally
                {
                    SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
                }
            }

            return lists.ToArray();
        }

        /// <summary>
        /// Gets the parent and web applicaion absolute URL for list.
        /// </summary>
        /// <param name="xiConnectionString">Content database connection string.</param>
        /// <param name="xiListIds">Ids of the list that needs to have Origin parent.</param>
        /// <returns>Origin parent info array.</returns>
        internal static OriginParentInfo[] GetListOriginParentInfo(string xiConnectionString, Guid[] xiListIds)
        {
            bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
            IList<OriginParentInfo> parentInfos = new List<OriginParentInfo>();

            SPSecurity.CatchAccessDeniedException = false;

            using(new SPSecurity.SuppressAccessDeniedRedirectInScope())
            {
                try
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate
                    {
                        SPContentDatabase contentDatabase = DomainHelper.CreateContentDatabase(xiConnectionString);

                        string webAppUrl = DomainHelper.GetWebApplicationUrl(contentDatabase);

                        foreach(SPSite siteCollection in contentDatabase.Sites)
                        {
                            try
                            {
                                foreach(SPWeb webSite in siteCollection.AllWebs)
                                {
                                    try
                                    {
                                        foreach(SPList list in webSite.Lists)
                                        {
                                            // Only lists named in the id array get an entry. As in
                                            // the web variant, every list of every web is walked
                                            // and results follow database order; a list id
                                            // repeated in the input still yields one entry.
                                            if(!xiListIds.Contains(list.ID))
                                            {
                                                continue;
                                            }

                                            // A list's origin parent is its web, and it is
                                            // reported only if that web can be opened again
                                            // through a fresh SPSite on its site collection URL
                                            // and reports Exists.
                                            string parentServerRelativeUrl = webSite.ServerRelativeUrl;
                                            bool exists;

                                            try
                                            {
                                                // An empty web application URL skips the check and
                                                // counts the parent as missing; any exception while
                                                // opening the site or the web has the same effect.
                                                if(!string.IsNullOrEmpty(webAppUrl))
                                                {
                                                    // The site collection URL is the web application URL
                                                    // plus the site path with its leading '/' trimmed,
                                                    // the same joining used by the site collection
                                                    // reader.
                                                    using(SPSite parentSiteCollection = new SPSite(webAppUrl + webSite.Site.ServerRelativeUrl.TrimStart('/')))
                                                    {
                                                        using(SPWeb parentWeb = parentSiteCollection.OpenWeb(parentServerRelativeUrl))
                                                        {
                                                            exists = parentWeb.Exists;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    exists = false;
                                                }
                                            }
                                            catch
                                            {
                                                exists = false;
                                            }

                                            ObteZo.SharePoint.Contract.Data.OriginParentInfo info = new ObteZo.SharePoint.Contract.Data.OriginParentInfo { ObjectId = list.ID, OriginParentUrl = exists ? webAppUrl + webSite.ServerRelativeUrl.TrimStart('/') : string.Empty };

                                            parentInfos.Add(info);
                                        }
                                    }
                                    finally
                                    {
                                        webSite.Dispose();
                                    }
                                }
                            }
                            finally
                            {
                                siteCollection.Dispose();
                            }
                        }
                    });
                }
                finally
                {
                    SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
                }
            }

            return parentInfos.ToArray();
        }

        /// <summary>
        /// Gets all list items from content database.
        /// </summary>
        /// <param name="xioListItemQueryState">List item query state.</param>
        /// <param name="xiConnectionString">Content database connection string.</param>
        /// <param name="xiIsDocumentOrListItemOnly">True to get only docment or list item types; null to get all; otherwise, false.</param>
        /// <returns>The list item collections.</returns>
        internal static ListItem[] GetAllListItemsFromContentDatabase(ListItemQueryState xioListItemQueryState, string xiConnectionString, bool? xiIsDocumentOrListItemOnly)
        {
            // Only an explicit true narrows the query to DocumentAndListItem; both null and false
            // request All. The state object is shared with the caller, which reads Result and the
            // stored position afterwards to ask for the next page.
            return QueryListItems(xioListItemQueryState, xiConnectionString, xiIsDocumentOrListItemOnly.GetValueOrDefault() && xiIsDocumentOrListItemOnly.HasValue ? ListItemQueryType.DocumentAndListItem : ListItemQueryType.All);
        }

        /// <summary>
        /// Gets the parent and web applicaion absolute URL for list items.
        /// </summary>
        /// <param name="xiConnectionString">Content database connection string.</param>
        /// <param name="xiTaskRequests">List item needing origial parent info.</param>
        /// <returns>Origin parent info array.</returns>
        internal static OriginParentInfo[] GetListItemOriginParentInfo(string xiConnectionString, TaskRequest[] xiTaskRequests)
        {
            bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
            OriginParentInfo[] parentInfos = null;

            SPSecurity.CatchAccessDeniedException = false;

            using(new SPSecurity.SuppressAccessDeniedRedirectInScope())
            {
                try
                {
                    // One content database object and one web application URL serve all requests
                    // inside this single elevated delegate.
                    SPSecurity.RunWithElevatedPrivileges(delegate
                    {
                        List<OriginParentInfo> infos = new List<OriginParentInfo>();

                        SPContentDatabase contentDatabase = DomainHelper.CreateContentDatabase(xiConnectionString);

                        string webAppUrl = DomainHelper.GetWebApplicationUrl(contentDatabase);

                        // Each request gets exactly one entry, in input order, even when its web
                        // is never found; in that case OriginParentUrl keeps whatever the
                        // initializer left in it.
                        foreach(TaskRequest taskRequest in xiTaskRequests)
                        {
                            OriginParentInfo info = new OriginParentInfo { ObjectId = taskRequest.ObjectId };

                            // For each request the site collections and their webs are walked from
                            // the start until the web with ParentWebSiteId turns up, so the work
                            // grows with the number of requests times the number of webs.
                            foreach(SPSite siteCollection in contentDatabase.Sites)
                            {
                                bool found = false;

                                try
                                {
                                    foreach(SPWeb webSite in siteCollection.AllWebs)
                                    {
                                        try
                                        {
                                            // Non-matching webs are skipped, and the continue
                                            // still runs the finally block, which disposes the
                                            // web.
                                            if(webSite.ID != taskRequest.ParentWebSiteId)
                                            {
                                                continue;
                                            }

                                            found = true;

                                            // A fresh SPSite is opened at the web's own URL, and
                                            // OpenWeb without arguments returns the web at that
                                            // URL; ParentUrl is then resolved inside that web with
                                            // GetObject.
                                            var fileUri = new Uri(webAppUrl).Append(webSite.ServerRelativeUrl);

                                            try
                                            {
                                                using(SPSite siteCollection2 = new SPSite(fileUri.AbsoluteUri))
                                                {
                                                    using(SPWeb website = siteCollection2.OpenWeb())
                                                    {
                                                        string url = taskRequest.ParentUrl;
                                                        object oObject = website.GetObject(url);

                                                        // A found object counts as the origin parent unless
                                                        // it is a folder that reports it does not exist; a
                                                        // null object leaves the URL unset. Any exception in
                                                        // this block sets the URL to empty.
                                                        if(oObject != null)
                                                        {
                                                            if(!(oObject is SPFolder) || (oObject as SPFolder).Exists)
                                                            {
                                                                info.OriginParentUrl = url;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            catch
                                            {
                                                info.OriginParentUrl = string.Empty;
                                            }

                                            // Only one web can carry the id, so the search ends
                                            // here; found then stops the site-collection loop as
                                            // well, after this site collection is disposed in its
                                            // finally block.
                                            break;
                                        }
                                        finally
                                        {
                                            webSite.Dispose();
                                        }
                                    }
                                }
                                finally
                                {
                                    siteCollection.Dispose();
                                }

                                if(found)
                                {
                                    break;
                                }
                            }

                            infos.Add(info);
                        }

                        parentInfos = infos.ToArray();
                    });
                }
                finally
                {
                    SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
                }
            }

            return parentInfos;
        }

        /// <summary>
        /// Gets all the folders from content database.
        /// </summary>
        /// <param name="xioListItemQueryState">List item query state.</param>
        /// <param name="xiConnectionString">Content database connection string.</param>
        /// <returns>The list item collections.</returns>
        internal static ListItem[] GetAllFolders(ListItemQueryState xioListItemQueryState, string xiConnectionString)
        {
            // Folders are read with the same paged machinery as other list items. Only the query
            // type differs; DomainHelper uses it to validate each list and build the query, and
            // the item filter uses it to keep folders only.
            return QueryListItems(xioListItemQueryState, xiConnectionString, ListItemQueryType.Folder);
        }

        /// <summary>
        /// Gets subfolders and items from content database.
        /// </summary>
        /// <param name="xioListItemQueryState">List item query state.</param>
        /// <param name="xiConnectionString">Content database connection string.</param>
        /// <param name="xiParentFolderId">Parent folder id.</param>
        /// <returns>The list item collections.</returns>
        internal static ListItem[] GetSubfoldersAndItemsFromContentDatabase(ListItemQueryState xioListItemQueryState, string xiConnectionString, Guid xiParentFolderId)
        {
            bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
            ListItem[] folders = null;

            SPSecurity.CatchAccessDeniedException = false;

            using(new SPSecurity.SuppressAccessDeniedRedirectInScope())
            {
                // Save the list item query state, for cancel
                lock(s_CancellationSyncRoot)
                {
                    // The id is registered before any work starts, so QueryCancelOperation can
                    // cancel from this point on, and the finally block removes it again.
                    // HashSet.Add ignores an id that is already present, so two running operations
                    // with the same CorrelatedId share one entry and the first to finish removes
                    // it for both.
                    s_PendedOperations.Add(xioListItemQueryState.CorrelatedId);
                }

                try
                {
                    // Runs with elevated rights like the other readers; the lambda returns nothing
                    // and hands its result out through folders.
                    SPSecurity.RunWithElevatedPrivileges(() =>
                    {
                        // Get content database info.
                        var contentDatabase = DomainHelper.CreateContentDatabase(xiConnectionString);
                        string webAppUrl = DomainHelper.GetWebApplicationUrl(contentDatabase);
                        SPSiteCollection siteCollections = contentDatabase.Sites;
                        // When the state names a site collection, earlier ones are skipped; once
                        // it is reached, searchSiteId is set to the sentinel so every later site
                        // collection is searched too. With no site collection named, the sentinel
                        // is used from the start and nothing is skipped.
                        var searchSiteId = xioListItemQueryState.SiteCollectionId != Guid.Empty
                                               ? xioListItemQueryState.SiteCollectionId
                                               : s_SiteCollectionSentinelId;
                        foreach(SPSite siteCollection in siteCollections)
                        {
                            // This cancellation check sits outside the try below, so a break here
                            // would skip that finally block; the SPSite is therefore disposed
                            // before breaking.
                            lock(s_CancellationSyncRoot)
                            {
                                if(!s_PendedOperations.Contains(xioListItemQueryState.CorrelatedId))
                                {
                                    xioListItemQueryState.Result = TaskResult.Canceled;
                                    siteCollection.Dispose();
                                    break;
                                }
                            }

                            bool found = false;

                            try
                            {
                                if(searchSiteId != s_SiteCollectionSentinelId)
                                {
                                    if(siteCollection.ID != searchSiteId)
                                    {
                                        continue;
                                    }

                                    searchSiteId = s_SiteCollectionSentinelId;
                                }

                                SPWebCollection webs = siteCollection.AllWebs;
                                // GetStartWebSiteIndex resumes at the web recorded in the state,
                                // or at index 0 when no web is recorded or the recorded web is not
                                // in this collection.
                                int start = GetStartWebSiteIndex(webs, xioListItemQueryState);
                                int end = webs.Count;

                                for(int i = start; i < end; i++)
                                {
                                    // A cancel here leaves only the web loop; found stays false,
                                    // and the check at the top of the next site collection then
                                    // breaks the outer loop as well.
                                    lock(s_CancellationSyncRoot)
                                    {
                                        if(!s_PendedOperations.Contains(xioListItemQueryState.CorrelatedId))
                                        {
                                            xioListItemQueryState.Result = TaskResult.Canceled;
                                            break;
                                        }
                                    }

                                    SPWeb webSite = null;

                                    try
                                    {
                                        // Indexing AllWebs opens a new SPWeb, which the finally
                                        // block disposes. GetFolder looks the folder up by its
                                        // unique id within this web, and only an existing folder
                                        // ends the search.
                                        webSite = webs[i];
                                        var folder = webSite.GetFolder(xiParentFolderId);

                                        if(folder != null && folder.Exists)
                                        {
                                            // The folder's list is fetched by its id, and its
                                            // items are read with query type All, scoped to this
                                            // folder with the recursive flag off. Page size and
                                            // paging position come from the same state, so a
                                            // caller can ask again for the next page.
                                            var list = webSite.Lists.GetList(folder.ParentListId, true);

                                            if(list != null)
                                            {
                                                var items = new List<ListItem>();
                                                QueryListItems(xioListItemQueryState, folder.ParentWeb, list, ListItemQueryType.All, webAppUrl, folder.ParentWeb.ServerRelativeUrl, items, false, folder);

                                                // If the folder is never found in any web, folders
                                                // stays null and null is returned; a found folder
                                                // whose list cannot be fetched also leaves it null
                                                // but still ends the search.
                                                folders = items.ToArray();
                                            }

                                            found = true;

                                            break;
                                        }
                                    }
                                    finally
                                    {
                                        if(webSite != null)
                                        {
                                            webSite.Dispose();
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                siteCollection.Dispose();
                            }

                            if(found)
                            {
                                break;
                            }
                        }
                    });
                }
                finally
                {
                    SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;

                    // Remove the list item query state, for cancel
                    lock(s_CancellationSyncRoot)
                    {
                        s_PendedOperations.Remove(xioListItemQueryState.CorrelatedId);
                    }
                }
            }

            return folders;
        }

        /// <summary>
        /// Queries list items.
        /// </summary>
        /// <param name="xioListItemQueryState">List item query state.</param>
        /// <param name="xiConnectionString">Content database connection string.</param>
        /// <param name="xiListItemQueryType">List item query type.</param>
        /// <returns>The list item collections.</returns>
        private static ListItem[] QueryListItems(ListItemQueryState xioListItemQueryState, string xiConnectionString, ListItemQueryType xiListItemQueryType)
        {
            bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
            ListItem[] listItems = null;

            SPSecurity.CatchAccessDeniedException = false;

            using(new SPSecurity.SuppressAccessDeniedRedirectInScope())
            {
                // Save the list item query state, for cancel
                lock(s_CancellationSyncRoot)
                {
                    // Registered here and removed in the finally block, exactly as in the
                    // subfolder reader, so the id is pending only while this call runs.
                    s_PendedOperations.Add(xioListItemQueryState.CorrelatedId);
                }

                try
                {
                    SPSecurity.RunWithElevatedPrivileges(() =>
                    {
                        // Items from every web visited in this call collect here until PageSize is
                        // reached; the lower-level QueryListItems overloads add to this same list
                        // and read its Count to size their queries.
                        IList<ListItem> items = new List<ListItem>();

                        // Get content database info.
                        var contentDatabase = DomainHelper.CreateContentDatabase(xiConnectionString);
                        string webAppUrl = DomainHelper.GetWebApplicationUrl(contentDatabase);
                        SPSiteCollection siteCollections = contentDatabase.Sites;
                        // Counts every site collection reached, skipped ones included, so
                        // comparing it with siteCollections.Count in the finally block tells
                        // whether any site collection follows this one.
                        int siteCollectionIndex = 0;
                        var searchSiteId = xioListItemQueryState.SiteCollectionId != Guid.Empty
                                               ? xioListItemQueryState.SiteCollectionId
                                               : s_SiteCollectionSentinelId;
                        foreach(SPSite siteCollection in siteCollections)
                        {
                            // As in the subfolder reader, this check comes before the try, so the
                            // site is disposed here before leaving the loop.
                            lock(s_CancellationSyncRoot)
                            {
                                if(!s_PendedOperations.Contains(xioListItemQueryState.CorrelatedId))
                                {
                                    xioListItemQueryState.Result = TaskResult.Canceled;
                                    siteCollection.Dispose();
                                    break;
                                }
                            }

                            bool hasMore = false;
                            siteCollectionIndex++;

                            try
                            {
                                // Same skip-until-found rule as the subfolder reader; once the
                                // recorded site collection is matched, later ones are read too,
                                // which is how a page can spill into the next site collection.
                                if(searchSiteId != s_SiteCollectionSentinelId)
                                {
                                    if(siteCollection.ID != searchSiteId)
                                    {
                                        continue;
                                    }

                                    searchSiteId = s_SiteCollectionSentinelId;
                                }

                                SPWebCollection webs = siteCollection.AllWebs; // get the database only site collection, and all its site
                                // For the first site collection of a resumed call this finds the
                                // recorded web. For later site collections the recorded WebSiteId
                                // belongs to an earlier collection, so the search fails, reading
                                // starts at web 0, and GetStartWebSiteIndex sets Result to
                                // Completed.
                                int start = GetStartWebSiteIndex(webs, xioListItemQueryState);
                                int end = webs.Count;

                                for(int i = start; i < end; i++)
                                {
                                    lock(s_CancellationSyncRoot)
                                    {
                                        if(!s_PendedOperations.Contains(xioListItemQueryState.CorrelatedId))
                                        {
                                            // A cancel here leaves the web loop before this
                                            // iteration's web is opened; the check at the top of
                                            // the next site collection then ends the outer loop.
                                            xioListItemQueryState.Result = TaskResult.Canceled;
                                            break;
                                        }
                                    }

                                    SPWeb webSite = null;

                                    try
                                    {
                                        webSite = webs[i];

                                        // The web-level overload reads the web's lists, recursing
                                        // into folders, into the shared items list; it stops as
                                        // soon as the page is full and leaves the position to
                                        // resume from in the state.
                                        QueryListItems(xioListItemQueryState, webSite, xiListItemQueryType, webAppUrl, webSite.ServerRelativeUrl, true, items);
                                        // With PageSize 100 and 100 items collected after this
                                        // web, the loops stop and hasMore ends the site-collection
                                        // loop too; the state then points at the last list read,
                                        // so the next call resumes inside this web.
                                        if(items.Count >= xioListItemQueryState.PageSize) // the requested size is reached
                                        {
                                            hasMore = true;
                                            break;
                                        }
                                    }
                                    finally
                                    {
                                        // more web sites remain, so continue reading
                                        if(xioListItemQueryState.Result != TaskResult.Canceled && xioListItemQueryState.Result == TaskResult.Completed && i < end - 1)
                                        {
                                            // With three webs, if the page fills in web index 1
                                            // and its last list finished with Completed, i is 1
                                            // and end - 1 is 2, so Result becomes MoreData. In the
                                            // last web Completed is kept, and the site-collection
                                            // check below decides.
                                            xioListItemQueryState.Result = TaskResult.MoreData;
                                        }

                                        if(webSite != null)
                                        {
                                            webSite.Dispose();
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                // more site collections remain, so continue reading
                                if(xioListItemQueryState.Result != TaskResult.Canceled && xioListItemQueryState.Result == TaskResult.Completed && siteCollectionIndex < siteCollections.Count)
                                {
                                    // Same rule one level up: a Completed result becomes MoreData
                                    // while siteCollectionIndex shows that later site collections
                                    // exist, so a page that ends exactly at the end of a site
                                    // collection still asks for another call.
                                    xioListItemQueryState.Result = TaskResult.MoreData;
                                }

                                siteCollection.Dispose();
                            }

                            if(hasMore) // the requested size is reached
                            {
                                break;
                            }
                        }

                        // When the run is cancelled, the items collected so far are still
                        // returned, and Result is set to Canceled.
                        listItems = items.ToArray();
                    });
                }
                finally
                {
                    SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
                    // Remove the list item query state, for cancel
                    lock(s_CancellationSyncRoot)
                    {
                        s_PendedOperations.Remove(xioListItemQueryState.CorrelatedId);
                    }
                }
            }

            return listItems;
        }

        /// <summary>
        /// Queries list items.
        /// </summary>
        /// <param name="xioListItemQueryState">List item query state.</param>
        /// <param name="xiWebSite">Web site object.</param>
        /// <param name="xiQueryType">Query type.</param>
        /// <param name="xiWebAppUrl">Web Application Url.</param>
        /// <param name="xiSiteUrl">Site Url.</param>
        /// <param name="xiRecursive">Recursively or not.</param>
        /// <param name="xioListItems">List item to retrieve.</param>
        private static void QueryListItems(ListItemQueryState xioListItemQueryState, SPWeb xiWebSite, ListItemQueryType xiQueryType, string xiWebAppUrl, string xiSiteUrl, bool xiRecursive, IList<ListItem> xioListItems)
        {
            // When the state records a list, that list is looked up among this web's lists. A
            // recorded list that belongs to another web is not found, so startList is null and
            // every list of this web is read.
            var startList = xioListItemQueryState.ListId != Guid.Empty ? (from SPList list in xiWebSite.Lists where list.ID == xioListItemQueryState.ListId select list).FirstOrDefault() : null;
            int listIndex = 0;

            SPListCollection lists = xiWebSite.Lists;

            foreach(SPList list in lists)
            {
                lock(s_CancellationSyncRoot)
                {
                    if(!s_PendedOperations.Contains(xioListItemQueryState.CorrelatedId))
                    {
                        xioListItemQueryState.Result = TaskResult.Canceled;
                        break;
                    }
                }

                // listIndex counts the lists seen, skipped ones included, so listIndex <
                // lists.Count below tells whether later lists exist.
                listIndex++;

                if(startList != null)
                {
                    // Lists before the recorded one are skipped. The recorded list is read again
                    // only if its paging was not finished; with EndOfList set, it is skipped too
                    // and startList is cleared, so reading resumes with the next list. With lists
                    // A, B, C, state ListId B and EndOfList true, A and B are skipped and C is
                    // read.
                    if((startList.ID != list.ID) || (list.ID == startList.ID && xioListItemQueryState.EndOfList))
                    {
                        if(list.ID == startList.ID && xioListItemQueryState.EndOfList)
                        {
                            startList = null;
                        }
                        continue;
                    }
                }

                // From the first list that is read, every later list of this web is read in full,
                // with no more skipping.
                startList = null;

                do
                {
                    lock(s_CancellationSyncRoot)
                    {
                        if(!s_PendedOperations.Contains(xioListItemQueryState.CorrelatedId))
                        {
                            xioListItemQueryState.Result = TaskResult.Canceled;
                            // This break leaves only the do-while; the page check below still
                            // runs, and the next list's check ends the list loop.
                            break;
                        }
                    }

                    // The same list is paged repeatedly, each pass continuing from the stored
                    // position, until the page is full or the list reports Completed.
                    QueryListItems(xioListItemQueryState, xiWebSite, list, xiQueryType, xiWebAppUrl, xiSiteUrl, xioListItems, xiRecursive, null);
                }
                while(xioListItems.Count < xioListItemQueryState.PageSize && xioListItemQueryState.Result == TaskResult.MoreData);

                // Once the page is full, no later list is touched. If this list finished but more
                // lists remain, Completed is changed to MoreData so the next call resumes after it.
                if(xioListItems.Count >= xioListItemQueryState.PageSize) // the requested size is reached
                {
                    if(xioListItemQueryState.Result != TaskResult.Canceled && xioListItemQueryState.Result == TaskResult.Completed)
                    {
                        // With five lists, if the page fills while reading the third and it ended
                        // with Completed, listIndex 3 < 5 gives MoreData; if the fifth list filled
                        // it, Completed stays and the web-level caller decides.
                        if(listIndex < lists.Count)
                        {
                            xioListItemQueryState.Result = TaskResult.MoreData;
                        }
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Queries list items.
        /// </summary>
        /// <param name="xioListItemQueryState">List item query state.</param>
        /// <param name="xiSite">Web site.</param>
        /// <param name="xiList">List object.</param>
        /// <param name="xiQueryType">Query type.</param>
        /// <param name="xiWebAppUrl">Web Application Url.</param>
        /// <param name="xiSiteUrl">Site Url.</param>
        /// <param name="xioListItems">List item to retrieve.</param>
        /// <param name="xiRecursive">Recursively or not.</param>
        /// <param name="xiFolder">Query the items from the specified folder.</param>
        private static void QueryListItems(ListItemQueryState xioListItemQueryState, SPWeb xiSite, SPList xiList, ListItemQueryType xiQueryType, string xiWebAppUrl, string xiSiteUrl, IList<ListItem> xioListItems, bool xiRecursive, SPFolder xiFolder = null)
        {
            // The stored position is read before Reset, so the page continues from it whatever
            // Reset clears. It belongs to the list recorded in the state and is empty once a list
            // has been read to its end.
            string currentCollectionPosition = xioListItemQueryState.CollectionPosition;

            // Reset the query status.
            xioListItemQueryState.Reset();

            // Lists that DomainHelper rejects for this query type are not queried and leave the
            // state as Reset left it, which the caller's do-while then tests.
            if(DomainHelper.ValidateListType(xiList, xiQueryType))
            {
                // Throttling is switched off only for a list that reports itself as throttled, and
                // it is switched back on in the finally block; a failure to change it is logged
                // and the query goes ahead either way.
                bool isListThrottled = xiList.IsThrottled;

                try
                {
                    // Turn off list throttling before the query
                    if(isListThrottled)
                    {
                        try
                        {
                            xiList.EnableThrottling = false;
                        }
                        catch(Exception e)
                        {
                            Singleton<Logger>.Instance.LogException(e, string.Format("Unable to turn off list throttling [{0}]", xiList.Title));
                        }
                    }

                    // Build the query object.
                    SPQuery query = DomainHelper.BuildOrderedListItemQuery(xiFolder, xiQueryType, (uint)(xioListItemQueryState.PageSize - xioListItems.Count), xiRecursive, xioListItemQueryState.SearchCriteria, currentCollectionPosition);

                    // Query items with in the list.
                    SPListItemCollection items = xiList.GetItems(query);

                    // The query above asks only for what still fits on the page: with PageSize 100
                    // and 60 items already collected, the row limit is 40, starting at the stored
                    // position. A null collection leaves the state as Reset left it.
                    if(items != null)
                    {
                        Singleton<Logger>.Instance.LogTrace(string.Format("Retrieved {0} list items of [{1}/{2}].", items.Count, xiList.ParentWebUrl, xiList.Title)); // do not localize

                        foreach(SPListItem listItem in items)
                        {
                            // The All flag admits every row. Otherwise each flag present in the
                            // query type admits its own kind: ListItem admits only plain items
                            // that are neither documents nor folders, Document admits documents,
                            // and Folder admits folders. Rows that match no flag are dropped, so a
                            // page can hold fewer items than the row limit.
                            if((xiQueryType & ListItemQueryType.All) == ListItemQueryType.All
                               || ((xiQueryType & ListItemQueryType.ListItem) == ListItemQueryType.ListItem
                                   && DomainHelper.IsListItem(listItem) && !DomainHelper.IsDocument(listItem) && !DomainHelper.IsFolder(listItem))
                               || ((xiQueryType & ListItemQueryType.Document) == ListItemQueryType.Document
                                   && DomainHelper.IsDocument(listItem))
                               || (xiQueryType & ListItemQueryType.Folder) == ListItemQueryType.Folder
                                   && DomainHelper.IsFolder(listItem))
                            {
                                // Cancellation is checked for each admitted item. The break leaves
                                // the item loop, but the state below is still updated with the
                                // position at the end of this page.
                                lock(s_CancellationSyncRoot)
                                {
                                    if(!s_PendedOperations.Contains(xioListItemQueryState.CorrelatedId))
                                    {
                                        xioListItemQueryState.Result = TaskResult.Canceled;
                                        break;
                                    }
                                }

                                // A row that fails to convert is logged by title and skipped, so
                                // one bad item does not lose the rest of the page.
                                try
                                {
                                    ListItem item = BuildListItem(xiSite, listItem, xiWebAppUrl, xiSiteUrl);

                                    xioListItems.Add(item);
                                }
                                catch(Exception e)
                                {
                                    Singleton<Logger>.Instance.LogException(e, string.Format("Unable to retrieve list item [{0}]", DomainHelper.GetListItemTitle(listItem)));
                                }
                            }
                        }

                        // This trace reports items.Count, the rows retrieved, not how many of them
                        // passed the filter and were added.
                        Singleton<Logger>.Instance.LogTrace(string.Format("Added list {0} items of [{1}/{2}].", items.Count, xiList.ParentWebUrl, xiList.Title)); // do not localize

                        // The state now records where this page ended: the list's site collection,
                        // web and list ids, whether the list is finished, and the paging token to
                        // pass back on the next query. GetStartWebSiteIndex and the web-level
                        // overload read these values to resume.
                        xioListItemQueryState.SiteCollectionId = xiList.ParentWeb.Site.ID;
                        xioListItemQueryState.WebSiteId = xiList.ParentWeb.ID;
                        xioListItemQueryState.ListId = xiList.ID;
                        xioListItemQueryState.EndOfList = items.ListItemCollectionPosition == null;
                        xioListItemQueryState.CollectionPosition = items.ListItemCollectionPosition != null ? items.ListItemCollectionPosition.PagingInfo : string.Empty;
                        // A cancel seen during the item loop is not overwritten. Otherwise
                        // MoreData means this list has more rows beyond this page.
                        if(xioListItemQueryState.Result != TaskResult.Canceled)
                        {
                            xioListItemQueryState.Result = items.ListItemCollectionPosition != null
                                                               ? TaskResult.MoreData
                                                               : TaskResult.Completed;
                        }
                    }
                }
                finally
                {
                    // Turn back on list throttling.
                    if(isListThrottled)
                    {
                        try
                        {
                            xiList.EnableThrottling = true;
                        }
                        catch(Exception e)
                        {
                            Singleton<Logger>.Instance.LogException(e, string.Format("Unable to turn on list throttling [{0}]", xiList.Title));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the index of the start web site.
        /// </summary>
        /// <param name="xiWebSites">The web sites.</param>
        /// <param name="xioListItemQueryState">The list item query state.</param>
        /// <returns>The index of the start web site.</returns>
        private static int GetStartWebSiteIndex(SPWebCollection xiWebSites, ListItemQueryState xioListItemQueryState)
        {
            // From which web item to start.
            int start = 0;

            // Guid.Empty means there is nothing to resume, so reading starts at web 0. Otherwise
            // webs are opened one by one, each disposed again, until the recorded id is found;
            // with webs A, B, C and recorded B, start is 1.
            if(xioListItemQueryState.WebSiteId != Guid.Empty)
            {
                int i = 0;
                int j = xiWebSites.Count;
                
                for(; i < j; i++)
                {
                    lock(s_CancellationSyncRoot)
                    {
                        // A cancel during this search breaks with i still below j, so start
                        // becomes the index reached; Result is Canceled, and the caller's web loop
                        // stops at its own check before opening anything.
                        if(!s_PendedOperations.Contains(xioListItemQueryState.CorrelatedId))
                        {
                            xioListItemQueryState.Result = TaskResult.Canceled;
                            break;
                        }
                    }

                    SPWeb item = null;

                    try
                    {
                        item = xiWebSites[i];

                        if(item.ID == xioListItemQueryState.WebSiteId)
                        {
                            break;
                        }
                    }
                    finally
                    {
                        if(item != null)
                        {
                            item.Dispose();
                        }
                    }
                }

                // If the recorded web is not in this collection, reading restarts at index 0 and
                // Result becomes Completed, unless the search was cancelled.
                if(i == j)
                {
                    i = 0;
                    if(xioListItemQueryState.Result != TaskResult.Canceled)
                    {
                        xioListItemQueryState.Result = TaskResult.Completed;
                    }
                }

                start = i;
            }

            return start;
        }

        /// <summary>
        /// Builds the list item.
        /// </summary>
        /// <param name="xiWebSite">The web site.</param>
        /// <param name="xiListItem">The list item.</param>
        /// <param name="xiWebAppUrl">The web application url.</param>
        /// <param name="xiSiteUrl">The site url.</param>
        /// <returns>The built list item.</returns>
        private static ListItem BuildListItem(SPWeb xiWebSite, SPListItem xiListItem, string xiWebAppUrl, string xiSiteUrl)
        {
            // Get the extension, it needs to be rebuilt, for virtual files and cohosted sites.
            string extension;
            DomainHelper.GetFileExtensionInfo(xiListItem, out extension);

            // Gets the title. Before calling this function called the Get File Extension Info function because this function depends on current extension
            string title = DomainHelper.GetListItemTitle(xiListItem);

            // The parent folder is looked for in this order: the parent of the item's own folder,
            // then the parent folder of its file, then a scan of the list's folders for one that
            // contains the item, and finally the list's root folder. The scan tests each folder of
            // the list in turn, so its cost grows with the folder count.
            SPFolder parentFolder = null;

            if(xiListItem.Folder != null && xiListItem.Folder.ParentFolder != null)
            {
                parentFolder = xiListItem.Folder.ParentFolder;
            }
            else if(xiListItem.File != null && xiListItem.File.ParentFolder != null)
            {
                parentFolder = xiListItem.File.ParentFolder;
            }
            else if(xiListItem.ParentList != null && xiListItem.ParentList.Folders != null && xiListItem.ParentList.Folders.Count > 0)
            {
                parentFolder = xiListItem.ParentList.Folders.Cast<SPListItem>()
                                         .Select<SPListItem, SPFolder>(f =>
                                         {
                                             SPFolder folder = null;

                                             // IsItemInFolder is given the list, the candidate
                                             // folder and the item's unique id; FirstOrDefault
                                             // stops at the first folder that passes.
                                             if(f.Folder != null && DomainHelper.IsItemInFolder(xiListItem.ParentList, f.Folder, xiListItem.UniqueId))
                                             {
                                                 folder = f.Folder;
                                             }

                                             return folder;
                                         })
                                         .FirstOrDefault(f => f != null);
            }
            // This is a separate if rather than an else, so the root folder is also used when the
            // scan above ran but found no containing folder.
            if(parentFolder == null && xiListItem.ParentList != null && xiListItem.ParentList.RootFolder != null)
            {
                parentFolder = xiListItem.ParentList.RootFolder;
            }

            // A folder uses its own parent web's path and any other item uses the site URL passed
            // in; the item's Url is appended after that path on the web application URL.
            string absoluteUrl = xiListItem.Folder != null && xiListItem.Folder.ParentWeb != null
                                     ? new Uri(xiWebAppUrl).Append(xiListItem.Folder.ParentWeb.ServerRelativeUrl, xiListItem.Url).AbsoluteUri
                                     : new Uri(xiWebAppUrl).Append(xiSiteUrl, xiListItem.Url).AbsoluteUri;

            string strCreatedBy = string.Empty;

            try
            {
                // A folder reports the author of its document library, a file reports its own
                // author, and anything else gets an empty name; a failure is logged and leaves
                // CreatedBy empty.
                strCreatedBy = xiListItem.Folder != null && xiListItem.Folder.DocumentLibrary != null && xiListItem.Folder.DocumentLibrary.Author != null
                                   ? xiListItem.Folder.DocumentLibrary.Author.Name
                                   : (xiListItem.File != null && xiListItem.File.Author != null ? xiListItem.File.Author.Name : string.Empty);
            }
            catch(Exception e)
            {
                Singleton<Logger>.Instance.LogException(e, string.Format("The following list item [{0}:{1}] has unknown user.", title, absoluteUrl));
            }

            string fullWebSiteUrl = xiListItem.Folder != null && xiListItem.Folder.ParentWeb != null ? new Uri(xiWebAppUrl).Append(xiListItem.Folder.ParentWeb.ServerRelativeUrl).AbsoluteUri : new Uri(xiWebAppUrl).Append(xiSiteUrl).AbsoluteUri;

            // Name, Title and Description all carry the resolved title. Created uses the same
            // sources as CreatedBy and is DateTime.MinValue when there is neither a folder library
            // nor a file. RelativeUrl is the last segment of the item URL: Docs/a/b.docx gives
            // b.docx, and a URL without '/' is kept whole because LastIndexOf returns -1. FileSize
            // is non-zero only for a document with a file, and the cast to uint keeps only the low
            // 32 bits of a larger length.
            ListItem info = new ListItem
            {
                Id = xiListItem.UniqueId,
                ListId = xiListItem.ParentList != null ? xiListItem.ParentList.ID : Guid.Empty,
                ListItemId = xiListItem.ID,
                Name = title,
                Title = title,
                Description = title,
                Created = xiListItem.Folder != null && xiListItem.Folder.DocumentLibrary != null ? xiListItem.Folder.DocumentLibrary.Created : (xiListItem.File != null ? xiListItem.File.TimeCreated : DateTime.MinValue),
                CreatedBy = strCreatedBy,
                WebApplicationName = xiWebAppUrl,
                Url = absoluteUrl, // get the absolute URL
                WebSiteRelativeUrl = xiListItem.Url, // Do not use the File.Url due to the fact that it doesn't show the path of the list item for cohosted cases.
                RelativeUrl = xiListItem.Url.Substring(xiListItem.Url.LastIndexOf('/') + 1),
                IsRootWebSite = xiWebSite.IsRootWeb,
                WebSiteFullUrl = fullWebSiteUrl,
                ParentWebId = xiListItem.Folder != null && xiListItem.Folder.ParentWeb != null ? xiListItem.Folder.ParentWeb.ID : xiWebSite.ID,
                SiteCollectionId = xiWebSite.Site != null ? xiWebSite.Site.ID : Guid.Empty,
                SiteCollectionUrl = new Uri(xiWebAppUrl).Append(xiWebSite.Site != null ? xiWebSite.Site.ServerRelativeUrl : string.Empty).AbsoluteUri,
                Extension = extension,
                IsDocument = DomainHelper.IsDocument(xiListItem),
                DocumentName = xiListItem.File != null ? xiListItem.File.Name : string.Empty,
                FileSize = (uint)(DomainHelper.IsDocument(xiListItem) && xiListItem.File != null ? xiListItem.File.Length : 0),
                IsCheckedOut = xiListItem.File != null && xiListItem.File.CheckOutType != SPFile.SPCheckOutType.None,
                IsFolder = DomainHelper.IsFolder(xiListItem),
                RootFolderId = xiListItem.ParentList != null && xiListItem.ParentList.RootFolder != null ? xiListItem.ParentList.RootFolder.UniqueId : Guid.Empty,
                HasChildren = xiListItem.Folder != null && xiListItem.Folder.ItemCount > 0 && xiListItem.ParentList != null && !xiListItem.ParentList.Hidden,
                Versions = DomainHelper.GetDocumentVersions(xiListItem),
                IsRestorable = DomainHelper.IsListItemRestorable(xiListItem, title),
                Parent = new List
                {
                    Id = xiListItem.Folder != null && xiListItem.Folder.ParentFolder != null ? xiListItem.Folder.ParentFolder.UniqueId : (xiListItem.ParentList != null ? xiListItem.ParentList.ID : Guid.Empty),
                    Title = xiListItem.Folder != null && xiListItem.Folder.ParentFolder != null ? xiListItem.Folder.ParentFolder.Name : (xiListItem.ParentList != null ? xiListItem.ParentList.Title : string.Empty),
                    RelativeUrl = parentFolder != null ? parentFolder.Url : string.Empty,
                    Url = fullWebSiteUrl + (!fullWebSiteUrl.EndsWith("/") ? "/" : string.Empty) + (parentFolder != null ? parentFolder.Url : string.Empty),
                    ParentWebId = xiListItem.Folder != null ? xiListItem.Folder.ParentWeb.ID : (xiListItem.ParentList != null ? xiListItem.ParentList.ParentWeb.ID : xiWebSite.ID)
                }
            };

            return info;
        }

        /// <summary>
        /// The site collection sentinel id.
        /// </summary>
        private static readonly Guid s_SiteCollectionSentinelId = new Guid("AAB05D30-BB43-4CED-BE57-E7126B668A5F");

        /// <summary>
        /// The pended operations.
        /// </summary>
        private static readonly HashSet<Guid> s_PendedOperations = new HashSet<Guid>();

        /// <summary>
        /// The cancellation sync root.
        /// </summary>
        private static readonly object s_CancellationSyncRoot = new object();

    }
}
