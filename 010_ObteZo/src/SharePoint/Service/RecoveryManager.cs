/*
 * Restores SharePoint content from a detached content database, reached by connection string, into
 * a live web application: a whole site collection, one web, one list or one list item, or a single
 * document written to disk. Each restore method and the save-to-disk method saves
 * SPSecurity.CatchAccessDeniedException, switches it off, suppresses the access-denied redirect,
 * runs its work under RunWithElevatedPrivileges, and puts the saved value back in a finally.
 * Inside, DomainHelper opens the content database and locates the source. Webs, lists and items
 * are exported with a recovery operation, whatever sits at the target is removed, and then the
 * export is imported; site collections instead go through a backup file and
 * SPSiteCollection.Restore. Other methods report whether targets already exist live, and
 * ValidateTargetSiteCollections adds same-ID and managed-path checks for targets that do not
 * exist, while passwords are stripped from connection strings before they reach the log.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.ServiceModel;
using System.Linq;
using ObteZo.Framework;
using ObteZo.SharePoint.Contract.Data;
using ObteZo.SharePoint.Contract.Helpers;
using ObteZo.SharePoint.Contract.Extensions;
using ObteZo.SharePoint.Resources;
using ObteZo.SharePoint.Service.Helpers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Deployment;
using Microsoft.SharePoint.Utilities;
using ObteZo.SharePoint.Service.DataOperation;

namespace ObteZo.SharePoint.Service
{
	/// <summary>
	/// All operations are static and take what they need as arguments; ProgressInformation is the
	/// only instance state.
	/// </summary>
	internal class RecoveryManager
	{
		public ProgressInfo ProgressInformation { get; set; }

		public static void RestoreSiteCollectionFromContentDatabase(String xiConnectionString, System.Guid xiSiteCollectionId, String xiTargetUrl)
		{
			// The caller's setting is captured before it is changed, so the finally can put it
			// back even when the restore throws.
			var accessDeniedPropertyValue = SPSecurity.CatchAccessDeniedException;
			try
			{
				// With this off, an access-denied failure inside the elevated block surfaces as an
				// exception to the caller rather than being handled by SharePoint.
				SPSecurity.CatchAccessDeniedException = false;
				using (var suppressAccessDeniedRedirect = new SPSecurity.SuppressAccessDeniedRedirectInScope())
				{
					SPSecurity.RunWithElevatedPrivileges(delegate
					                                     	{
																String backupFileName = String.Empty;
																Singleton<Logger>.Instance.LogTrace("Restoring Site Collection [{0}] into Web Application [{1}] ...", xiSiteCollectionId.ToString().ToUpper(), xiTargetUrl);
																Singleton<Logger>.Instance.LogTrace("Creating Content Database [{0}] ...", GetLoggableConnectionString(xiConnectionString));
																// The source database is opened from the connection
																// string for each call; nothing is cached between
																// restores.
																SPContentDatabase contentDatabase = DomainHelper.CreateContentDatabase(xiConnectionString);
																Singleton<Logger>.Instance.LogTrace("Created Content Database.");
																// Every SPSite enumerated here is disposed in the
																// finally below, whether or not it matches the
																// requested ID.
																SPSiteCollection sourceSiteCollection = contentDatabase.Sites;
					                                     		foreach (SPSite site in sourceSiteCollection)
					                                     		{
																	try
																	{    
																		// Only the site collection whose ID equals
																		// xiSiteCollectionId is restored; the loop stops at
																		// it, and if none matches, nothing happens and no
																		// exception is raised.
																		if (xiSiteCollectionId == site.ID)
																		{
																			Singleton<Logger>.Instance.LogTrace("Checking if target Web Application exists ...", xiTargetUrl);
																			Uri targetUri = new Uri(xiTargetUrl);
																			// Keeps only scheme, host and port, so a target
																			// under /sites/a resolves to the root of its web
																			// application.
																			String targetWebAppUrl = targetUri.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped);
																			SPWebApplication targetWebApp = DomainHelper.QueryWebApplication(targetWebAppUrl);
																			Singleton<Logger>.Instance.LogTrace("Checked, target Web Application exists.");
							
																			Singleton<Logger>.Instance.LogTrace("The following Site Collections marked for deletion:");
																			SPSiteCollection targetSiteCollection = targetWebApp.Sites;
																			Boolean jobStarted = false;
																			// Deleted site collections in the target web
																			// application that DomainHelper relates to the
																			// source site; every one of them is either restored
																			// or deleted below, so none remains in the recycle
																			// state.
																			IList<Guid> deletedSiteCollection = DomainHelper.GetDeletedSiteCollection(targetWebApp, site);
																			foreach (Guid deletedSiteCollectionGUID in deletedSiteCollection)
																			{
																				SPDeletedSiteCollection deletedSiteCollectionForRecovery = targetWebApp.GetDeletedSites(deletedSiteCollectionGUID);
																				foreach (SPDeletedSite deletedSite in deletedSiteCollectionForRecovery)
																				{
																					Singleton<Logger>.Instance.LogTrace("    {0}", deletedSite.Path);
																					// String.Equals is ordinal and case-sensitive, so a
																					// difference in letter case or a trailing slash
																					// between this URL and xiTargetUrl sends the deleted
																					// site down the delete branch.
																					String deletedSiteUrl = new Uri(targetWebAppUrl).Append(deletedSite.Path).ToString();
																					if (deletedSiteUrl.Equals(xiTargetUrl))
																					{
																						try
																						{
																							// The deleted site at the exact target URL is
																							// restored first; the backup restore below then
																							// overwrites it.
																							deletedSite.Restore();
																						}
																						catch (Exception exc)
																						{
																							Singleton<Logger>.Instance.LogException(exc, "Restore call has failed, trying with the Gradual Delete Job ...");
																							// If the in-place restore fails, the deleted site is
																							// removed instead and the gradual delete job must
																							// run before the URL can be reused.
																							deletedSite.Delete();
																							jobStarted = true;
																						}
																					}
																					else
																					{
																						deletedSite.Delete();
																						jobStarted = true;
																					}
																				}
																			}

																			if (jobStarted)
																			{
																				// The job runs only if at least one deleted site was
																				// removed. If the helper reports failure, the
																				// restore stops with a TimeoutException and no
																				// backup is taken.
																				if (DomainHelper.RunJobSiteDeletion(targetWebApp) == false)
																				{
																					throw new TimeoutException("The Gradual Delete Job has failed.");
																				}
																			}
																			
																			// backupFileName is set here and read by the
																			// finally, which deletes the file after the restore
																			// or after any failure from this point on.
																			backupFileName = DirectoryHelper.GetBackupFileName(xiSiteCollectionId, site.RootWeb.Title);
																			Singleton<Logger>.Instance.LogTrace("Backing up content to [{0}] ...", backupFileName);
																			// Writes a backup of the matched source site to the
																			// file, overwriting any file already there.
																			sourceSiteCollection.Backup(site.Url, backupFileName, true);
																			Singleton<Logger>.Instance.LogTrace("Backed up content.");

																			Singleton<Logger>.Instance.LogTrace("About to call Restore: Source URL [{0}], Target Url [{1}].", site.Url, xiTargetUrl);
																			// Restores the backup at the full target URL with
																			// overwrite set, replacing any live site collection
																			// there.
																			targetSiteCollection.Restore(xiTargetUrl, backupFileName, true);
																			Singleton<Logger>.Instance.LogTrace("Restored Site Collection [{0}].", xiSiteCollectionId.ToString().ToUpper());
																			// Leaving the loop still runs the finally, which
																			// disposes this site and deletes the backup file.
																			break;
																		}
																	}
																	finally
																	{
																		site.Dispose();
																		// An empty name means no backup was started for this
																		// site, for example when its ID did not match, so
																		// there is nothing to delete.
																		if (String.IsNullOrEmpty(backupFileName) == false)
																		{
																			DomainHelper.DeleteFile(backupFileName);
																		}
																	}
					                                     		}  
					                                     	});
				}
			}
			finally
			{
				SPSecurity.CatchAccessDeniedException = accessDeniedPropertyValue;
			}
		}

		/// <summary>
		/// Restores one web from the content database. A root web becomes a full site collection
		/// restore; any other web is exported, the web at the computed target path is deleted, and
		/// the export is imported under targetUrl. targetUrl defaults to empty, but it is parsed as
		/// a Uri below, so callers must supply it.
		/// </summary>
		public static void RestoreWebSiteFromContentDatabase(String connectionString, System.Guid sourceWebSiteId, String targetUrl = "")
		{
			var accessDeniedPropertyValue = SPSecurity.CatchAccessDeniedException;
			try
			{
				SPSecurity.CatchAccessDeniedException = false;
				using (var suppressAccessDeniedRedirect = new SPSecurity.SuppressAccessDeniedRedirectInScope())
				{
					SPSecurity.RunWithElevatedPrivileges(delegate
					                                     	{
																 Singleton<Logger>.Instance.LogTrace("Restoring Web Site [{0}] ...", sourceWebSiteId.ToString().ToUpper());
																 Singleton<Logger>.Instance.LogTrace("Creating Content Database [{0}] ...", GetLoggableConnectionString(connectionString));
																 SPContentDatabase contentDatabase = DomainHelper.CreateContentDatabase(connectionString);
																 Singleton<Logger>.Instance.LogTrace("Created Content Database.");
					
										                        SPWeb sourceWebSite = DomainHelper.QueryWebSite(contentDatabase, sourceWebSiteId);
										                        // When no web with this ID exists in the content
										                        // database, the method returns without restoring
										                        // anything and without raising an error.
										                        if (sourceWebSite != null)
										                        {
										                            // Both the web returned by the query and its site
										                            // collection are disposed when the restore ends.
										                            using (SPSite siteCollectionForRestore = sourceWebSite.Site)
										                            using (SPWeb webSiteForRestore = sourceWebSite)
										                            {
																		Singleton<Logger>.Instance.LogTrace("Checking if target Web Application exists ...", targetUrl);
																		SPWebApplication targetWebApp = DomainHelper.QueryWebApplication(targetUrl);
																		Singleton<Logger>.Instance.LogTrace("Checked, target Web Application exists.");
																		WebSiteRecoveryOperation webSiteRestore = new WebSiteRecoveryOperation();
																		if (sourceWebSite.IsRootWeb)
																		{
																			Singleton<Logger>.Instance.LogTrace("Web Site [{0}:{1} {2}] is the Root, performing Site Collection restore.", sourceWebSite.Title, sourceWebSite.ID.ToString().ToUpper(), sourceWebSite.Url);
																			// The target passed on is the Default-zone URL of
																			// the target web application, not targetUrl itself,
																			// so a root web is always restored as that web
																			// application's root site collection. The nested
																			// call saves and restores CatchAccessDeniedException
																			// itself and runs elevated again inside the current
																			// elevated block.
																			RestoreSiteCollectionFromContentDatabase(connectionString, sourceWebSite.Site.ID, targetWebApp.GetResponseUri(SPUrlZone.Default).AbsoluteUri);
																		}
																		else
																		{
																			String sourceWebSiteServerRelativeUrl = sourceWebSite.ServerRelativeUrl;
																			Uri targetUri = new Uri(targetUrl);
																			String newWebAssetPrefix = String.Empty;
																			String webAppUriHost = new Uri(DomainHelper.GetWebApplicationUrl(contentDatabase)).Host;
																			// The destination path is recomputed when the source
																			// path differs from the target path, or when the
																			// paths match but the target host is not the host of
																			// the web application that owns the source database.
																			if (sourceWebSite.ServerRelativeUrl != targetUri.LocalPath
																				|| (sourceWebSite.ServerRelativeUrl == targetUri.LocalPath && targetUri.Host != webAppUriHost))
																			{
																				// The web keeps its own name under the target path;
																				// for example, a web named news goes to /news when
																				// the target path is / and to /sites/a/news when it
																				// is /sites/a. newWebAssetPrefix then carries the
																				// target path to Import.
																				sourceWebSiteServerRelativeUrl = String.Format("{0}/{1}", targetUri.LocalPath == "/" ? String.Empty : targetUri.LocalPath, sourceWebSite.Name);
																				newWebAssetPrefix = targetUri.LocalPath;
																			}
																			Singleton<Logger>.Instance.LogTrace("Exporting Web Site [{0}] ...", sourceWebSite.ID.ToString().ToUpper());
																			// The export always uses the web's original
																			// server-relative URL in the source database,
																			// whatever destination was computed above.
																			webSiteRestore.Export(SPDeploymentObjectType.Web, sourceWebSite.ID, sourceWebSite.ServerRelativeUrl, sourceWebSite.Site.Url, contentDatabase, true);
																			Singleton<Logger>.Instance.LogTrace("Exported Web Site [{0}].", sourceWebSite.ID.ToString().ToUpper());
																			// Runs after the export, so a failed export leaves
																			// the existing target web in place; the web at the
																			// computed destination is removed before the import.
																			webSiteRestore.DeleteWebSite(targetWebApp, sourceWebSiteServerRelativeUrl);
															                Singleton<Logger>.Instance.LogTrace("Importing Web Site [{0}] into [{1}] ...", sourceWebSite.ID.ToString().ToUpper(), targetUri.OriginalString);
																			webSiteRestore.Import(sourceWebSite.ID, targetUrl, true, false, "", newWebAssetPrefix);
																			Singleton<Logger>.Instance.LogTrace("Imported Web Site [{0}].", sourceWebSite.ID.ToString().ToUpper());
																		}	
																		Singleton<Logger>.Instance.LogTrace("Restored Web Site [{0}].", sourceWebSiteId.ToString().ToUpper());
										                            }
										                        }
					                                     	}
					);
				}
			}
			finally
			{
				SPSecurity.CatchAccessDeniedException = accessDeniedPropertyValue;
			}
		}

		/// <summary>
		/// Restores one list from the source web into the web at targetWebUrl by export, deletion
		/// of the matching target list, and import; returns silently when the source web is not
		/// found.
		/// </summary>
		public static void RestoreListFromContentDatabase(String connectionString, Guid sourceListId, Guid sourceWebSiteId, String targetWebUrl)
		{
			var accessDeniedPropertyValue = SPSecurity.CatchAccessDeniedException;
			try
			{
				SPSecurity.CatchAccessDeniedException = false;
				using (var suppressAccessDeniedRedirect = new SPSecurity.SuppressAccessDeniedRedirectInScope())
				{
					SPSecurity.RunWithElevatedPrivileges(delegate
													{
														Singleton<Logger>.Instance.LogTrace("Restoring List [{0}] into [{1}:{2}] ...", sourceListId.ToString().ToUpper(), sourceWebSiteId.ToString().ToUpper(), targetWebUrl);
														Singleton<Logger>.Instance.LogTrace("Creating Content Database [{0}] ...", GetLoggableConnectionString(connectionString));
														SPContentDatabase contentDatabase = DomainHelper.CreateContentDatabase(connectionString);
														Singleton<Logger>.Instance.LogTrace("Created Content Database.");
					
														SPWeb sourceWebSite = DomainHelper.QueryWebSite(contentDatabase, sourceWebSiteId);
														if (sourceWebSite != null)
														{
															using (SPSite siteCollectionForRestore = sourceWebSite.Site)
															using (SPWeb webSiteForRestore = sourceWebSite)
															{
																Singleton<Logger>.Instance.LogTrace("Checking if target Web Application exists ...", targetWebUrl);
																SPWebApplication webAppForRestore = DomainHelper.QueryWebApplication(targetWebUrl);
																Singleton<Logger>.Instance.LogTrace("Checked, target Web Application exists.");
																Singleton<Logger>.Instance.LogTrace("Checking if List [{0}] exists ...", sourceListId.ToString().ToUpper());
																SPList listForRestore = sourceWebSite.Lists.GetList(sourceListId, true);
																Singleton<Logger>.Instance.LogTrace("Checked, List exists.");
																// targetUri.LocalPath is used both to find the list
																// to delete on the target and to choose the parent
																// path passed to Import.
																Uri targetUri = new Uri(targetWebUrl);
																ListRecoveryOperation listRecovery = new ListRecoveryOperation();
																Singleton<Logger>.Instance.LogTrace("Exporting List [{0}] ...", listForRestore.ID.ToString().ToUpper());
																listRecovery.Export(SPDeploymentObjectType.List, listForRestore.ID, null, sourceWebSite.Site.Url, contentDatabase, true);
																Singleton<Logger>.Instance.LogTrace("Exported List [{0}].", listForRestore.ID.ToString().ToUpper());
																// The target list is deleted only after the export
																// has succeeded, so a failed export leaves it
																// untouched.
																listRecovery.DeleteList(webAppForRestore, targetUri.LocalPath, listForRestore);
																Singleton<Logger>.Instance.LogTrace("Importing List [{0}] into [{1}]...", listForRestore.ID.ToString().ToUpper(), targetUri.OriginalString);
																// An empty parent path is passed when the target web
																// has the same server-relative path as the source
																// web; otherwise the target path is passed, so the
																// list is reparented there.
																listRecovery.Import(listForRestore.ID, targetWebUrl, true, false, sourceWebSite.ServerRelativeUrl == targetUri.LocalPath ? "" : targetUri.LocalPath, "");
																Singleton<Logger>.Instance.LogTrace("Imported List [{0}].", listForRestore.ID.ToString().ToUpper());
																Singleton<Logger>.Instance.LogTrace("Restored List [{0}].", sourceListId.ToString().ToUpper());
															}
														}
													});
				}
			}
			finally
			{
				SPSecurity.CatchAccessDeniedException = accessDeniedPropertyValue;
			}
		}

		/// <summary>
		/// Restores one list item, a file or a folder, from a list in the source web into the web
		/// at targetWebSiteUrl, using the same export, delete and import order as the list restore.
		/// </summary>
		public static void RestoreListItemFromContentDatabase(String connectionString, Guid sourceListItemId, Guid sourceListId, Guid sourceWebSiteId, String targetWebSiteUrl)
		{
			var accessDeniedPropertyValue = SPSecurity.CatchAccessDeniedException;
			try
			{
				SPSecurity.CatchAccessDeniedException = false;
				using (var suppressAccessDeniedRedirect = new SPSecurity.SuppressAccessDeniedRedirectInScope())
				{
					SPSecurity.RunWithElevatedPrivileges(delegate
					                                     	{
																Singleton<Logger>.Instance.LogTrace("Restoring List Item [{0}] into [{1}:{2}] ...", sourceListItemId.ToString().ToUpper(), sourceWebSiteId.ToString().ToUpper(), targetWebSiteUrl);
																Singleton<Logger>.Instance.LogTrace("Creating Content Database [{0}] ...", GetLoggableConnectionString(connectionString));
																SPContentDatabase contentDatabase = DomainHelper.CreateContentDatabase(connectionString);
																Singleton<Logger>.Instance.LogTrace("Created Content Database.");

																SPWeb sourceWebSite = DomainHelper.QueryWebSite(contentDatabase, sourceWebSiteId);
					
																if (sourceWebSite != null)
																{
																	using (SPSite siteCollectionForRestore = sourceWebSite.Site)
																	using (SPWeb webSiteForRestore = sourceWebSite)
																	{
																		Singleton<Logger>.Instance.LogTrace("Checking if target Web Application exists ...", targetWebSiteUrl);
																		SPWebApplication targetWebApp = DomainHelper.QueryWebApplication(targetWebSiteUrl);
																		Singleton<Logger>.Instance.LogTrace("Checked, target Web Application exists.");
																		Singleton<Logger>.Instance.LogTrace("Checking if List [{0}] exists ...", sourceListId.ToString().ToUpper());
																		SPList sourceList = sourceWebSite.Lists.GetList(sourceListId, true);
																		Singleton<Logger>.Instance.LogTrace("Checked, List exists.");
																		Singleton<Logger>.Instance.LogTrace("Querying List Item [{0}] exists ...", sourceListItemId);
																		SPListItem sourceListItem = sourceList.GetItemByUniqueId(sourceListItemId);
																		// Builds the item's server-relative URL. A root
																		// web's item URL is used as is; otherwise the parent
																		// web URL is prefixed, so parent /sites/a and item
																		// Docs/a.docx give /sites/a/Docs/a.docx.
																		String sourceListItemRelativeUrl = sourceWebSite.ServerRelativeUrl == "/" ? sourceListItem.Url : string.Format("{0}/{1}", sourceListItem.ParentList.ParentWebUrl, sourceListItem.Url);
																		Singleton<Logger>.Instance.LogTrace("Queried List Item, exists [{0}: {1} {2}].", DomainHelper.GetListItemTitle(sourceListItem), sourceListItem.ID, sourceListItemRelativeUrl); 
																		Uri targetUri = new Uri(targetWebSiteUrl);
																		ListItemRecoveryOperation listItemRecovery = new ListItemRecoveryOperation();
																		Singleton<Logger>.Instance.LogTrace("Exporting List Item [{0}] ...", sourceListItemId.ToString().ToUpper());
																		// Folder items are exported as folders; every other
																		// item type is exported as a file.
																		listItemRecovery.Export(sourceListItem.FileSystemObjectType == SPFileSystemObjectType.Folder ? SPDeploymentObjectType.Folder : SPDeploymentObjectType.File, sourceListItemId, sourceListItemRelativeUrl, sourceWebSite.Site.Url, contentDatabase, true);
																		Singleton<Logger>.Instance.LogTrace("Exported List Item [{0}].", sourceListItemId.ToString().ToUpper());
																		// The target counterpart is deleted only after the
																		// export has succeeded.
																		listItemRecovery.DeleteListItem(targetWebApp, targetUri, sourceListItem);
																		Singleton<Logger>.Instance.LogTrace("Importing List Item [{0}] into [{1}] ...", sourceListItemId.ToString().ToUpper(), targetUri.OriginalString);
																		// The import is always reparented to the target
																		// web's local path, even when it matches the source
																		// path.
																		listItemRecovery.Import(sourceListItemId, targetWebSiteUrl, true, false, targetUri.LocalPath, "");
																		Singleton<Logger>.Instance.LogTrace("Imported List Item [{0}].", sourceListItemId.ToString().ToUpper());
																		Singleton<Logger>.Instance.LogTrace("Restored List Item [{0}].", sourceListItemId.ToString().ToUpper(), sourceWebSiteId.ToString().ToUpper(), targetWebSiteUrl);
																	}
																}
					                                     	});
				}
			}
			finally
			{
				SPSecurity.CatchAccessDeniedException = accessDeniedPropertyValue;
			}
		}
		
		/// <summary>
		/// Writes one document from the backup, at the requested version or the current file if no
		/// version matches, into xiFolder under its own file name. The result is always MoreData,
		/// because nothing in this method changes it.
		/// </summary>
		public static TaskResult SaveFilesToDiskFromContentDatabase(String xiConnectionString, Guid xiWeSiteId, String xiListItemUrl, String xiFolder, String xiVersionLabel)
		{
			TaskResult backupResult = TaskResult.MoreData;
			var accessDeniedPropertyValue = SPSecurity.CatchAccessDeniedException;
			try
			{
				SPSecurity.CatchAccessDeniedException = false;
				using (var suppressAccessDeniedRedirect = new SPSecurity.SuppressAccessDeniedRedirectInScope())
				{
					SPSecurity.RunWithElevatedPrivileges(delegate
					                                     	{
																Singleton<Logger>.Instance.LogTrace("Restoring Document [{0}] to disk, version {1} ...", xiListItemUrl.ToUpper(), xiVersionLabel);
																Singleton<Logger>.Instance.LogTrace("Creating Content Database [{0}] ...", GetLoggableConnectionString(xiConnectionString));
																SPContentDatabase contentDatabase = DomainHelper.CreateContentDatabase(xiConnectionString);
																Singleton<Logger>.Instance.LogTrace("Created Content Database.");
					
																SPWeb sourceWebSite = DomainHelper.QueryWebSite(contentDatabase, xiWeSiteId);
					
																if (sourceWebSite != null)
																{
																	using (SPSite siteCollectionForRestore = sourceWebSite.Site)
																	using (SPWeb webSiteForRestore = sourceWebSite)
																	{
																		// Server-relative URL of the web's root folder,
																		// which is the base that xiListItemUrl is resolved
																		// against.
																		String webSiteUrl = sourceWebSite.RootFolder.ServerRelativeUrl;
																		// The root folder's URL ends with a separator, so the
																		// web-relative xiListItemUrl is appended directly.
																		String fileUrl = webSiteUrl + xiListItemUrl;
																		// If no item exists at the combined URL, GetListItem
																		// fails and the exception leaves the method; the
																		// saved access-denied setting is still restored by
																		// the outer finally.
																		SPListItem listItem = sourceWebSite.GetListItem(fileUrl);
																		// Items that are not documents are skipped, so
																		// nothing is written and the method still returns
																		// normally.
																		if (DomainHelper.IsDocument(listItem))
																		{
																			// Looks up the version matching xiVersionLabel; a
																			// null result means the current file is used
																			// instead.
																			SPFileVersion fileVersion = DomainHelper.GetDocumentVersion(listItem, xiVersionLabel);
																			// Only the current file is opened with Unprotected;
																			// a historical version stream is opened without
																			// options.
																			Stream source = fileVersion != null
																				? fileVersion.OpenBinaryStream()
																				: listItem.File.OpenBinaryStream(SPOpenBinaryOptions.Unprotected);

																			using (Stream documentStream = source)
																			{
																				// The file is named after the document, not the
																				// version, so saving two versions of one document to
																				// the same folder leaves only the last one.
																				String outputFile = Path.Combine(xiFolder, listItem.File.Name);
																				
																				
																				Singleton<Logger>.Instance.LogTrace("Saving content to [{0}].", outputFile);
																				// Any existing file with that name is removed first,
																				// so File.Create starts from an empty file.
																				DomainHelper.DeleteFile(outputFile);

																				try
																				{
																					using (Stream outputStream = File.Create(outputFile))
																					{
																						using (BinaryReader reader = new BinaryReader(documentStream))
																						using (BinaryWriter writer = new BinaryWriter(outputStream))
																						{
																							// The copy reads in 1 MiB chunks, so a document of
																							// any size passes through without being loaded into
																							// memory whole.
																							Byte[] buffer = new Byte[1024 * 1024];
																							Int32 length;
																							while (true)
																							{
																								length = reader.Read(buffer, 0, 1024 * 1024);
																								// Read returns 0 only at the end of the stream,
																								// which ends the copy.
																								if (length <= 0)
																									break;
																								writer.Write(buffer, 0, length);
																							}
					
																							// Both the writer and the file stream are flushed
																							// before the success messages are logged.
																							writer.Flush();
																							outputStream.Flush();
																							Singleton<Logger>.Instance.LogTrace("Saved to [{0}].", outputFile);
					
																							Singleton<Logger>.Instance.LogTrace("Restored Document [{0}] to disk.", xiListItemUrl.ToUpper(), xiVersionLabel);
																						}
																					}
																				}
																				catch
																				{
																					DomainHelper.DeleteFile(outputFile); //remove the incomplete file
																					throw;
																				}
																			}
																		}
																	}
																}
					                                     	}
					);
				}
			}
			finally
			{
				SPSecurity.CatchAccessDeniedException = accessDeniedPropertyValue;
			}
			return backupResult;
		}
		
		/// <summary>
		/// Returns true as soon as any URL is an existing site collection; an empty array yields
		/// false.
		/// </summary>
		public static bool CheckExistLiveSiteCollection(String[] siteCollectionUrls)
		{
			bool siteCollectionExists = false;
			SPSecurity.RunWithElevatedPrivileges(delegate
			{
				using (new SPSecurity.SuppressAccessDeniedRedirectInScope())
					siteCollectionExists = siteCollectionUrls.Any(url =>
					{
						var uri = new Uri(url);
					    // Clears the cached site lookup for this URL first, so Exists reflects a
					    // site created or deleted since the last check.
					    SPSite.InvalidateCacheEntry(uri, Guid.Empty);
					    return SPSite.Exists(uri);
					});
			});
			return siteCollectionExists;
		}

		/// <summary>
		/// Builds one result per target URL that already exists live, plus one per missing target
		/// that either clashes with a site collection holding the same root web ID or lacks a
		/// managed path. Missing targets with no such problem are left out of the list. Both LINQ
		/// queries are deferred and only run when AddRange enumerates them, so every SharePoint
		/// call happens inside the elevated block.
		/// </summary>
		public static List<ValidateTargetResult> ValidateTargetSiteCollections(ValidateTargetRequest[] validateTargetRequests)
		{
			List<ValidateTargetResult> result = new List<ValidateTargetResult>();
			SPSecurity.RunWithElevatedPrivileges(delegate
			{
				using (new SPSecurity.SuppressAccessDeniedRedirectInScope())
				{
					var existingSiteCollections = validateTargetRequests
						.Select(r => r.TargetUrl)
						.Where(url =>
						{
							var uri = new Uri(url);
							SPSite.InvalidateCacheEntry(uri, Guid.Empty);
							return SPSite.Exists(uri);
						})
						.Select(scu => new ValidateTargetResult
						{
							TargetUrl = scu,
							IsTargetExist = true
						});
					result.AddRange(existingSiteCollections);

					// Deferred filter over result: it is evaluated while the second AddRange runs,
					// after the existing targets have already been added.
					var nonExistedSiteCollections = validateTargetRequests
						.Where(r => result.Select(res => res.TargetUrl).Contains(r.TargetUrl) == false);

					var restoreAgain = nonExistedSiteCollections
						.Select(ValidateMissingTarget)
						.Where(scu => scu.IsExistWithSameId || scu.IsManagedPathMissed);
					result.AddRange(restoreAgain);
				}
			});

			return result;
		}

		/// <summary>
		/// Checks a target URL that has no live site collection. It first looks for a site
		/// collection in the target web application whose root web ID equals RootObjectId; if none
		/// is found, it checks whether the target path is covered by a managed path and lists all
		/// managed paths as options.
		/// </summary>
		private static ValidateTargetResult ValidateMissingTarget(ValidateTargetRequest req)
		{
			String webAppUrl = new Uri(req.TargetUrl).GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped);
			SPWebApplication targetWebApp = DomainHelper.QueryWebApplication(webAppUrl);
			SPSite targetSiteCollection = null;
			// Non-matching sites are disposed as the scan goes; the matching one is kept open and
			// is disposed by the using below.
			foreach (SPSite siteInWebApp in targetWebApp.Sites)
			{
				try
				{
					if (siteInWebApp.RootWeb.ID != req.RootObjectId)
					{
						siteInWebApp.Dispose();
						continue;
					}
					targetSiteCollection = siteInWebApp;
					break;
				}
				catch
				{
					if (siteInWebApp != null)
					{
						siteInWebApp.Dispose();
					}
				}
			}

			using (SPSite siteWithSameId = targetSiteCollection)
			{
				if (siteWithSameId != null)
				{
					return new ValidateTargetResult
					{
						SourceObjectId = req.SourceObjectId,
						TargetUrl = req.TargetUrl,
						IsTargetExist = false,
						IsManagedPathMissed = false,
						AvailableManagedPathes = new ManagedPathInfo[0],
						SelectedManagedPath = null,
						IsExistWithSameId = true,
						ExistingIdUrl = siteWithSameId.Url
					};
				}

				SPPrefixCollection prefixes = targetWebApp.Prefixes;
				// Leading and trailing slashes are stripped to match managed path names;
				// /sites/team becomes sites/team.
				String pathToCheck = new Uri(req.TargetUrl).LocalPath.Trim('/');
				// First tries an explicit managed path equal to the whole path; the comparison is
				// ordinal and case-sensitive.
				Boolean managedPathExists = prefixes.Cast<SPPrefix>().Any(p => p.PrefixType == SPPrefixType.ExplicitInclusion && p.Name.Equals(pathToCheck));
				if (managedPathExists == false && pathToCheck.Contains("/"))
				{
					// Otherwise the last segment is dropped and a wildcard managed path is tried,
					// so sites/team is checked against a wildcard named sites. A single-segment
					// path has no slash and gets no wildcard check.
					String wildPathToCheck = pathToCheck.Substring(0, pathToCheck.LastIndexOf('/'));
					managedPathExists = prefixes.Cast<SPPrefix>().Any(p => p.PrefixType == SPPrefixType.WildcardInclusion && p.Name.Equals(wildPathToCheck));
				}

				// Every managed path of the web application is offered, whatever its type, with
				// the wildcard flag set from its prefix type.
				ManagedPathInfo[] availableManagedPathes = prefixes.Count > 0
					? (from p in prefixes.Cast<SPPrefix>()
					   select new ManagedPathInfo
						   {
							   Name = p.Name,
							   IsWildcardInclusion = p.PrefixType == SPPrefixType.WildcardInclusion
						   }
					  ).ToArray()
					: new ManagedPathInfo[0];

				return new ValidateTargetResult
				{
					SourceObjectId = req.SourceObjectId,
					TargetUrl = req.TargetUrl,
					IsTargetExist = false,
					IsManagedPathMissed = managedPathExists == false,
					AvailableManagedPathes = availableManagedPathes,
					SelectedManagedPath = availableManagedPathes.Any() ? availableManagedPathes[0] : new ManagedPathInfo(),
					IsExistWithSameId = false,
					ExistingIdUrl = String.Empty
				};
			}
		}

		/// <summary>
		/// Returns true as soon as any non-empty URL opens an existing web at exactly its path;
		/// empty entries are skipped, and an empty array yields false.
		/// </summary>
		public static Boolean CheckExistLiveWebSite(String[] websiteUrls)
		{
			Boolean webSiteExists = false;
			SPSecurity.RunWithElevatedPrivileges(delegate
													{
														using (new SPSecurity.SuppressAccessDeniedRedirectInScope())
														{
															foreach(String websiteUrl in websiteUrls)
															{
																if (string.IsNullOrEmpty(websiteUrl) == false)
																{
																	try
																	{
																		using (SPSite siteCollection = new SPSite(websiteUrl))
																		{
																			String sitePath = new Uri(websiteUrl).LocalPath;
																			// Passing true requires the web at exactly this
																			// local path rather than the nearest parent web.
																			using (SPWeb site = siteCollection.OpenWeb(sitePath, true))
																			{
																				webSiteExists = site.Exists;
																				if (webSiteExists)
																				{
																					break;
																				}
																			}
																		}
																	}
																	catch (FileNotFoundException)
																	{
																		webSiteExists = false;
																	}
																}
															}
														}
													});
			return webSiteExists;
		}

		/// <summary>
		/// Returns true once any URL resolves to a list. Any failure from GetList, or a URL under no
		/// site collection, is treated as the list not existing.
		/// </summary>
		public static Boolean CheckExistLiveList(String[] listUrls)
		{
			Boolean listExists = false;
			SPSecurity.RunWithElevatedPrivileges(delegate
			{
				using (new SPSecurity.SuppressAccessDeniedRedirectInScope())
				{
				    foreach (var listUrl in listUrls)
					{
						try
						{
							// OpenWeb with no arguments opens the web that best matches the URL
							// used to create the site, which is then asked for the list at the
							// full URL.
							using (var siteCollection = new SPSite(listUrl))
							using (var site = siteCollection.OpenWeb())
							{
								if (site != null && site.Exists)
								{
								    try
								    {
										site.GetList(listUrl);
										listExists = true;
										break;
								    }
								    catch
								    {
								        listExists = false;
								    }
								}
							}
						}
						catch (FileNotFoundException)
						{
							listExists = false;
						}
					}
				}
			});
			return listExists;
		}

		/// <summary>
		/// Pairs websiteUrls and listTitles by index, so listTitles must be at least as long as
		/// websiteUrls. Lists are looked up by title with TryGetList, which returns null rather
		/// than throwing. An exception from opening a site is not caught here.
		/// </summary>
		private static Boolean CheckExistLiveList(String[] websiteUrls, String[] listTitles)
		{
			Boolean listExists = false;
			SPSecurity.RunWithElevatedPrivileges(delegate
			{
				using (new SPSecurity.SuppressAccessDeniedRedirectInScope())
				{
					int index = 0;
					foreach (String websiteUrl in websiteUrls)
					{
						using (SPSite siteCollection = new SPSite(websiteUrl))
						using (SPWeb site = siteCollection.OpenWeb(websiteUrl, false))
						{
							if (site != null && site.Exists)
							{
								SPList list = site.Lists.TryGetList(listTitles[index]);
								if (list != null)
								{
									listExists = true;
									break;
								}
							}
						    index++;
						}
					}
				}
			});
			return listExists;
		}

		/// <summary>
		/// For each request, finds the source item by ParentWebSiteId and ObjectId anywhere in the
		/// content database, then asks DomainHelper whether a correlated item already exists under
		/// the request's target URL. Returns true at the first request that has one.
		/// </summary>
		public static bool CheckExistLiveListItem(TaskRequest[] xiTaskRequests, string xiConnectionString)
		{
			Boolean listItemExists = false;
			SPSecurity.RunWithElevatedPrivileges(delegate
			{
				using (new SPSecurity.SuppressAccessDeniedRedirectInScope())
				{
					// Opened once and reused for every request.
					SPContentDatabase contentDatabase = DomainHelper.CreateContentDatabase(xiConnectionString);
					foreach (TaskRequest req in xiTaskRequests)
					{
						using (SPSite sourceSiteCollection = new SPSite(req.TargetUrl))
						using (SPWeb sourceWebSite = sourceSiteCollection.OpenWeb())
						{
							if (sourceWebSite != null && sourceWebSite.Exists)
							{
								try
								{
									// The whole content database is scanned; each site and each
									// web is disposed in its finally, including when a match ends
									// the loop early.
									foreach (SPSite siteCollection in contentDatabase.Sites)
									{
										try
										{
											foreach (SPWeb testWebSite in siteCollection.AllWebs)
											{
												try
												{
													if (testWebSite.ID == req.ParentWebSiteId)
													{
														foreach (SPList list in testWebSite.Lists)
														{
															SPListItem testListItem = null;
															try
															{
																// A failed lookup leaves testListItem null, so that
																// list is skipped and the next list in the web is
																// tried.
																testListItem = list.GetItemByUniqueId(req.ObjectId);
															}
															catch
															{
                                                               // ignoring exception caused by non existing item
															}
															if (testListItem != null)
															{
																// The first list containing the item decides the
																// answer; a found source item without a target
																// counterpart leaves the result false and scanning
																// goes on.
																SPListItem targetFile = DomainHelper.GetCorrelatedListItem(sourceWebSite, req.TargetUrl, testListItem);
																listItemExists = targetFile != null;
																if (listItemExists)
																{
																	break;
																}
															}
														}
													}
												}
												finally
												{
													testWebSite.Dispose();
												}
												
												if (listItemExists)
												{
													break;
												}
											}
										}
										finally
										{
											siteCollection.Dispose();
										}
										if (listItemExists)
										{
											break;
										}
									}
								}
								catch
								{
									// Any failure during the scan of a request's content counts as
									// the item not existing, and the next request is checked.
									listItemExists = false;
								}
							}
						}
						if (listItemExists)
						{
							// Leaves the elevated delegate early; listItemExists is still true
							// when the method returns it below.
							return;
						}
					}
				}
			});
			return listItemExists;
		}

		/// <summary>
		/// Produces a connection string safe to write to the log by removing the password. For
		/// example, Server=x;Database=y;Password=z is logged as Data Source=x;Initial Catalog=y,
		/// since the builder rewrites keywords to their standard names.
		/// </summary>
		private static String GetLoggableConnectionString(String connectionString)
		{
			try
			{
				SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
				builder.Remove("Password");
				return builder.ConnectionString;
			}
			catch
			{
				// A string the builder cannot parse is logged as empty rather than letting the
				// logging call fail the restore.
				return String.Empty;
			}
		}
	}
}
