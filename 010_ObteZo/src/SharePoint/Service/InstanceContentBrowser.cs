/*
 * Lists the farm's web applications and webs, and collects candidate target folders for a list
 * item or folder that is looked up in a content database reached by a connection string. Each
 * internal method saves SPSecurity.CatchAccessDeniedException, turns it off, suppresses the
 * access-denied redirect, does its work inside RunWithElevatedPrivileges, and restores the saved
 * flag in a finally block. The two target methods first locate the source list in that database,
 * then scan every web of every site collection for lists with the same BaseType and
 * TemplateFeatureId and return their root folders and folders. Failures in one web or site
 * collection are logged and skipped, so results can be partial rather than failing the whole call.
 */
using ObteZo.Framework;
using ObteZo.SharePoint.Contract.Data;
using ObteZo.SharePoint.Contract.Extensions;
using ObteZo.SharePoint.Extensions;
using ObteZo.SharePoint.Resources;
using ObteZo.SharePoint.Service.Helpers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;
using System.Linq;
using Guid = System.Guid;
using Site = Microsoft.SharePoint.SPSite;
using SPList = Microsoft.SharePoint.SPList;
using SPListItem = Microsoft.SharePoint.SPListItem;

namespace ObteZo.SharePoint.Service
{
    /// <summary>
    /// Stateless helpers; the only shared state they touch is the static
    /// SPSecurity.CatchAccessDeniedException flag, which every entry point changes and then
    /// restores.
    /// </summary>
    internal static class InstanceContentBrowser
    {
        /// <summary>
        /// Maps each web application of the content service to a WebApplication, using its
        /// Default-zone response URI as both Url and WebApplicationName.
        /// </summary>
        internal static WebApplication[] GetTargetWebApplications()
        {
            WebApplication[] result = null;

            // Kept so the finally block can put the static flag back; without that, later code in
            // the same process would keep seeing access-denied errors as exceptions.
            var catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;

            // With the flag off and the suppression scope below, access-denied failures surface as
            // exceptions here instead of sending the caller to an access-denied page.
            SPSecurity.CatchAccessDeniedException = false;

            using (new SPSecurity.SuppressAccessDeniedRedirectInScope())
            {
                try
                {
                    // The delegate assigns the captured result variable, so the array is only
                    // available after RunWithElevatedPrivileges returns.
                    SPSecurity.RunWithElevatedPrivileges(() =>
                    {
                        var webApplications = SPWebService.ContentService.WebApplications;

                        result = webApplications.Select(wa => new WebApplication
                        {
                            Id = wa.Id,
                            Title = wa.DisplayName,
                            Url = wa.GetResponseUri(SPUrlZone.Default).AbsoluteUri,
                            WebApplicationName = wa.GetResponseUri(SPUrlZone.Default).AbsoluteUri
                        })
                        .ToArray();
                    });
                }
                finally
                {
                    // Runs whether or not the elevated block threw, so the caller's setting is
                    // always restored.
                    SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds one WebSite per web in every site collection of every web application, including
        /// a partial description of its parent web.
        /// </summary>
        internal static WebSite[] GetTargetWebSites()
        {
            IList<WebSite> result = new List<WebSite>();

            var catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;

            SPSecurity.CatchAccessDeniedException = false;

            using (new SPSecurity.SuppressAccessDeniedRedirectInScope())
            {
                try
                {
                    SPSecurity.RunWithElevatedPrivileges(() =>
                    {
                        // SelectMany flattens the Sites collections of all web applications into
                        // one sequence; a null entry is skipped.
                        foreach (var siteCollection in SPWebService.ContentService.WebApplications.SelectMany(a => a.Sites))
                        {
                            if (siteCollection == null)
                            {
                                continue;
                            }

                            // Each SPSite from the enumeration is disposed here once its webs are
                            // read.
                            using (siteCollection)
                            {
                                // If enumerating AllWebs or building an entry throws, the rest of
                                // this site collection is skipped, but webs already added stay in
                                // the result.
                                try
                                {
                                    foreach (SPWeb site in siteCollection.AllWebs)
                                    {
                                        // Each SPWeb opened by AllWebs is disposed after its entry
                                        // is built.
                                        using (site)
                                        {
                                            // Default to empty so a failed author lookup still
                                            // produces an entry for the web.
                                            var createdBy = string.Empty;
                                            var parentCreatedBy = string.Empty;

                                            try
                                            {
                                                // Reading Author can throw when the creating user
                                                // cannot be resolved; that case is logged and
                                                // CreatedBy stays empty.
                                                createdBy = !string.IsNullOrEmpty(site.Author.Name) ? site.Author.Name : string.Empty;
                                            }
                                            catch (Exception smallException)
                                            {
                                                Singleton<ObteZo.Framework.Logger>.Instance
                                                    .LogException(
                                                        smallException,
                                                        string.Format("The following web site [{0}:{1}] has unknown user.", site.Title, site.Url));
                                            }

                                            try
                                            {
                                                // The parent author is read in its own try, so a
                                                // failure here does not discard the web's own
                                                // author.
                                                parentCreatedBy = site.ParentWeb != null && !string.IsNullOrEmpty(site.ParentWeb.Author.Name)
                                                ? site.ParentWeb.Author.Name
                                                : string.Empty;
                                            }
                                            catch (Exception smallException)
                                            {
                                                // The parent title and URL are guarded against a
                                                // null ParentWeb so the log message itself cannot
                                                // throw.
                                                Singleton<ObteZo.Framework.Logger>.Instance
                                                    .LogException(
                                                        smallException,
                                                        string.Format("The following parent web site [{0}:{1}] has unknown user.", site.ParentWeb != null ? site.ParentWeb.Title : string.Empty, site.ParentWeb != null ? site.ParentWeb.Url : string.Empty));
                                            }

                                            var siteItem = new WebSite
                                            {
                                                Id = site.ID,
                                                Title = site.Title,
                                                Description = site.Description,
                                                RelativeUrl = site.ServerRelativeUrl,
                                                Url = new Uri(new Uri(siteCollection.WebApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri), site.ServerRelativeUrl).AbsoluteUri,
                                                SiteCollectionUrl = site.Site.ServerRelativeUrl,
                                                SiteCollectionId = site.Site.ID,
                                                CreatedBy = createdBy,
                                                Created = site.Created,
                                                Webtemplate = site.WebTemplate,
                                                WebtemplateId = site.WebTemplateId,
                                                Configuration = site.Configuration,
                                                LanguageId = site.Language,
                                                WebApplicationName = siteCollection.WebApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri,
                                                IsRootWebSite = site.IsRootWeb,
                                                Parent = site.ParentWeb != null ? new WebSite
                                                {
                                                    Id = site.ParentWebId,
                                                    Title = site.ParentWeb.Title,
                                                    Description = site.ParentWeb.Description,
                                                    RelativeUrl = site.ParentWeb.ServerRelativeUrl,
                                                    Url = new Uri(new Uri(siteCollection.WebApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri), site.ParentWeb.ServerRelativeUrl).AbsoluteUri,
                                                    SiteCollectionUrl = site.ParentWeb.Site.ServerRelativeUrl,
                                                    CreatedBy = parentCreatedBy,
                                                    Created = site.ParentWeb.Created
                                                } : null,
                                                HasChildren = site.Lists.Count > 0,
                                            };

                                            // Only webs whose entry was fully built reach the
                                            // result.
                                            result.Add(siteItem);
                                        }
                                    }
                                }
                                catch (Exception exception)
                                {
                                    // Logged with the site collection URL; the loop then moves on
                                    // to the next site collection.
                                    Singleton<ObteZo.Framework.Logger>.Instance
                                        .LogException(
                                            exception,
                                            string.Format("THE FOLLOWING SITE COLLECTION [{0}] IS BROKEN.", siteCollection.Url));
                                }
                            }
                        }
                    });
                }
                finally
                {
                    SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
                }
            }

            // Returns an empty array when no web could be read.
            return result.ToArray();
        }

        /// <summary>
        /// Finds the list holding the given item in the content database, then returns every root
        /// folder and folder of lists in the farm with the same BaseType and TemplateFeatureId.
        /// </summary>
        internal static SharePointObject[] GetTargetsForListItem(string connectionString, Guid sourceListItemId)
        {
            var result = new List<SharePointObject>();

            var catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;

            SPSecurity.CatchAccessDeniedException = false;

            using (new SPSecurity.SuppressAccessDeniedRedirectInScope())
            {
                try
                {
                    SPSecurity.RunWithElevatedPrivileges(() =>
                    {
                        // Finds the source list in the backed-up content database; an item that
                        // is not there is an error, not an empty target list.
                        var sourceList = GetListByListItemId(connectionString, sourceListItemId);
                        // This exception propagates out of RunWithElevatedPrivileges; the finally
                        // block still restores the flag.
                        if (sourceList == null)
                        {
                            throw new KeyNotFoundException(string.Format("List item [{0}] was not found in the content database.", sourceListItemId));
                        }

                        // Scans every site collection of every web application in the farm, not
                        // only the one the source list came from.
                        foreach (var siteCollection in SPWebService.ContentService.WebApplications.SelectMany(a => a.Sites))
                        {
                            if (siteCollection == null)
                            {
                                continue;
                            }

                            using (siteCollection)
                            {
                                try
                                {
                                    foreach (SPWeb site in siteCollection.AllWebs)
                                    {
                                        using (site)
                                        {
                                            // A failure in one web is logged and only that web is
                                            // skipped, so the other webs of the site collection
                                            // are still scanned.
                                            try
                                            {
                                                // A list qualifies only when both its BaseType and
                                                // its TemplateFeatureId equal those of the source
                                                // list.
                                                var items = site.Lists.Cast<SPList>().Where(spList => sourceList.BaseType == spList.BaseType && sourceList.TemplateFeatureId == spList.TemplateFeatureId).ToArray();

                                                // Union combines each matching list's root folder
                                                // with the folder of every folder item in it,
                                                // dropping duplicates. Each folder becomes a
                                                // SharePointObject whose Id is the folder's UniqueId
                                                // and whose Url is the folder URL appended to the
                                                // web URL.
                                                var temp = items.Select(l => l.RootFolder).Union(items.SelectMany(l => l.Folders.Cast<Microsoft.SharePoint.SPListItem>().Select(item => item.Folder))).Select(spList => new SharePointObject
                                                {
                                                    Title = spList.Name,
                                                    WebApplicationName = siteCollection.WebApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri,
                                                    SiteCollectionUrl = site.Site.Url,
                                                    Url = new Uri(site.Url).Append(spList.Url).AbsoluteUri,
                                                    Id = spList.UniqueId
                                                }).ToArray();

                                                // Added per web, so results from webs already
                                                // scanned survive a later failure.
                                                result.AddRange(temp);
                                            }
                                            catch (Exception exception)
                                            {
                                                Singleton<ObteZo.Framework.Logger>.Instance
                                                    .LogException(
                                                        exception,
                                                        string.Format("THE FOLLOWING WEB SITE  [{0}] IS BROKEN.", site.Url));
                                            }
                                        }
                                    }
                                }
                                catch (Exception exception)
                                {
                                    // Reached when enumerating AllWebs fails; entries already
                                    // added from this site collection are kept.
                                    Singleton<ObteZo.Framework.Logger>.Instance
                                        .LogException(
                                            exception,
                                            string.Format("THE FOLLOWING SITE COLLECTION [{0}] IS BROKEN.", siteCollection.Url));
                                }
                            }
                        }
                    });
                }
                finally
                {
                    // Restores the flag even when the source item was not found.
                    SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
                }
            }

            // An empty array means the source list was found but no web in the farm had a matching
            // list.
            return result.ToArray();
        }


        /// <summary>
        /// Same search as GetTargetsForListItem, except the source list is found by the UniqueId of
        /// one of its folder items.
        /// </summary>
        internal static SharePointObject[] GetTargetsForFolder(string connectionString, Guid sourceListItemId)
        {
            var result = new List<SharePointObject>();

            var catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;

            SPSecurity.CatchAccessDeniedException = false;

            using (new SPSecurity.SuppressAccessDeniedRedirectInScope())
            {
                try
                {
                    SPSecurity.RunWithElevatedPrivileges(() =>
                    {
                        // Searches the folders of the lists in the content database rather than
                        // calling GetItemByUniqueId.
                        var sourceList = GetListByFolderId(connectionString, sourceListItemId);
                        if (sourceList == null)
                        {
                            // Thrown when no list in the content database holds a folder with this
                            // UniqueId, rather than returning an empty array.
                            throw new KeyNotFoundException(string.Format("Folder [{0}] was not found in the content database.", sourceListItemId));
                        }

                        foreach (var siteCollection in SPWebService.ContentService.WebApplications.SelectMany(a => a.Sites))
                        {
                            if (siteCollection == null)
                            {
                                continue;
                            }

                            using (siteCollection)
                            {
                                try
                                {
                                    foreach (SPWeb site in siteCollection.AllWebs)
                                    {
                                        using (site)
                                        {
                                            try
                                            {
                                                // Matching rule is identical to the list-item case:
                                                // same BaseType and same TemplateFeatureId.
                                                var items = site.Lists.Cast<SPList>().Where(spList => sourceList.BaseType == spList.BaseType && sourceList.TemplateFeatureId == spList.TemplateFeatureId).ToArray();

                                                // Root folders plus every folder of each matching
                                                // list, with duplicates removed by Union.
                                                var temp = items.Select(l => l.RootFolder).Union(items.SelectMany(l => l.Folders.Cast<Microsoft.SharePoint.SPListItem>().Select(item => item.Folder))).Select(spList => new SharePointObject
                                                {
                                                    Title = spList.Name,
                                                    WebApplicationName = siteCollection.WebApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri,
                                                    SiteCollectionUrl = site.Site.Url,
                                                    Url = new Uri(site.Url).Append(spList.Url).AbsoluteUri,
                                                    Id = spList.UniqueId
                                                }).ToArray();

                                                result.AddRange(temp);
                                            }
                                            catch (Exception exception)
                                            {
                                                // Logs the web URL and continues with the next web
                                                // of the site collection.
                                                Singleton<ObteZo.Framework.Logger>.Instance
                                                    .LogException(
                                                        exception,
                                                        string.Format("THE FOLLOWING WEB SITE  [{0}] IS BROKEN.", site.Url));
                                            }
                                        }
                                    }
                                }
                                catch (Exception exception)
                                {
                                    Singleton<ObteZo.Framework.Logger>.Instance
                                        .LogException(
                                            exception,
                                            string.Format("THE FOLLOWING SITE COLLECTION [{0}] IS BROKEN.", siteCollection.Url));
                                }
                            }
                        }
                    });
                }
                finally
                {
                    // Restores the saved flag, as in the other entry points.
                    SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Opens the content database from the connection string and returns the first list, across
        /// its sites and webs, whose GetItemByUniqueId succeeds for the given id; returns null when
        /// none does.
        /// </summary>
        private static SPList GetListByListItemId(string connectionString, Guid listItemId)
        {
            SPList result = null;

            // The database object comes from DomainHelper and is only read here; its sites and
            // webs are disposed as they are visited.
            var database = DomainHelper.CreateContentDatabase(connectionString);

            foreach (SPSite site in database.Sites)
            {
                using (site)
                {
                    foreach (SPWeb web in site.AllWebs)
                    {
                        using (web)
                        {
                            // FirstOrDefault stops at the first list that yields the item, so
                            // later lists and webs are not queried.
                            result = web.Lists.OfType<SPList>().FirstOrDefault(
                                l =>
                                {
                                    try
                                    {
                                        // The returned item is not used; success of the call is
                                        // the whole test.
                                        l.GetItemByUniqueId(listItemId);
                                        return true;
                                    }
                                    catch
                                    {
                                        // Any exception from the lookup is treated as "not in this
                                        // list", so the search moves on instead of failing.
                                        return false;
                                    }
                                });

                            // Leaves the web loop as soon as a list is found.
                            if (result != null)
                            {
                                break;
                            }
                        }
                    }
                }

                // A second check is needed because the inner break only exits the web loop, not
                // the site loop.
                if (result != null)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Same walk over the content database, but a list matches when any of its folder items has
        /// the given UniqueId; returns null when none does.
        /// </summary>
        private static SPList GetListByFolderId(string connectionString, Guid listItemId)
        {
            SPList result = null;

            var database = DomainHelper.CreateContentDatabase(connectionString);

            foreach (SPSite site in database.Sites)
            {
                using (site)
                {
                    foreach (SPWeb web in site.AllWebs)
                    {
                        using (web)
                        {
                            // Enumerates the Folders collection of each list until a match; unlike
                            // the item lookup there is no try/catch, so an exception from a list
                            // ends the whole search.
                            result = web.Lists.OfType<SPList>().FirstOrDefault(l => l.Folders.Cast<SPListItem>().Any(f => f.UniqueId == listItemId));

                            if (result != null)
                            {
                                break;
                            }
                        }
                    }
                }

                // Stops scanning further sites once a web yielded the list.
                if (result != null)
                {
                    break;
                }
            }

            return result;
        }
    }
}
