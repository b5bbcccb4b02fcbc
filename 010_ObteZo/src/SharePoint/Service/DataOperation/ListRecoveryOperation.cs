/*
 * Removes a list, matched by the source list's title, from a web opened under the web
 * application's default-zone URL, running with elevated privileges while access-denied redirection
 * is suppressed. The process-wide CatchAccessDeniedException flag and the web's AllowUnsafeUpdates
 * flag are switched on for the work and restored in finally blocks. Failures during the delete
 * itself are logged and not rethrown, so the caller carries on. Failures before that point are
 * logged and rethrown.
 */
using System;
using ObteZo.Framework;
using ObteZo.SharePoint.Contract.DataStructure;
using ObteZo.SharePoint.Service.Helpers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Collections.Generic;
using System.ServiceModel;
using Microsoft.SharePoint.Deployment;
using Microsoft.SharePoint.Administration.Backup;
using ObteZo.SharePoint.Contract.Exceptions;

namespace ObteZo.SharePoint.Service.DataOperation
{
	/// <summary>
	/// List Recovery Operation
	/// </summary>
	public sealed class ListRecoveryOperation : RecoveryOperation
	{
		/// <summary>
		/// Deletes List
		/// </summary>
		public void DeleteList(SPWebApplication webAppilcation, string relativeWebSiteUrl, SPList sourceList)
		{
			// This flag is shared process-wide, so its value is saved here and put back in the
			// outer finally, even when the delegate throws.
			bool originalCatchAccessDeniedExceptionValue = SPSecurity.CatchAccessDeniedException;
			SPSecurity.CatchAccessDeniedException = false;

			using (new SPSecurity.SuppressAccessDeniedRedirectInScope())
			{
				try
				{
					SPSecurity.RunWithElevatedPrivileges(delegate()
					{
						try
						{
							Singleton<Logger>.Instance.LogTrace(@"Deleting List [{0}] ...", sourceList.RootFolder.Url);
							if (webAppilcation != null)
							{
								// Uri resolution applies here: a relative URL that starts with a
								// slash replaces the base's whole path, while one without a slash
								// is appended after the base's last slash.
								string webSiteFullUrl = new Uri(webAppilcation.GetResponseUri(SPUrlZone.Default), relativeWebSiteUrl).ToString();
								using (SPSite destinationSite = new SPSite(webSiteFullUrl))
								using (SPWeb web = destinationSite.OpenWeb(relativeWebSiteUrl))
								{
									if (web != null && web.Exists == true)
									{
										// The lookup is by title, not by URL. TryGetList returns
										// null when no list has that title, so a missing list is
										// skipped silently.
										SPList list = web.Lists.TryGetList(sourceList.Title);
										if (list != null)
										{
											bool originalAllowUnsafeUpdateValue = web.AllowUnsafeUpdates;
											try
											{
												web.AllowUnsafeUpdates = true;
												
												DomainHelper.DeleteList(list);
												web.Update();

												Singleton<Logger>.Instance.LogTrace("Deleted List [{0}].", sourceList.RootFolder.Url);
											}
											catch (SPException spex)
											{
                                                // An SPException with exactly this error code is
                                                // swallowed without logging, and any other
                                                // SPException is logged. Nothing is rethrown, so the
                                                // list stays in place.
                                                if (spex.ErrorCode != -2147467259)
                                                {
                                                    Singleton<Logger>.Instance.LogException(spex, string.Format(@"Unable to delete list [{0}] from [{1}], duplicate copy will be created.", list != null && !string.IsNullOrEmpty(list.Title) ? list.Title : string.Empty, web.Url));
                                                }
											}
											catch (Exception ex)
											{
                                                Singleton<Logger>.Instance.LogException(ex, string.Format(@"Unable to delete list [{0}] from [{1}], duplicate copy will be created.", list != null && !string.IsNullOrEmpty(list.Title) ? list.Title : string.Empty, web.Url));
											}
											finally
											{
												web.AllowUnsafeUpdates = originalAllowUnsafeUpdateValue;
											}
										}
									}
								}
							}
						}
						catch (Exception ex)
						{
                            // Only errors from outside the inner delete block reach here, such as
                            // a failure to open the site or web. They are logged and then rethrown
                            // after the access-denied flag is restored.
                            Singleton<Logger>.Instance.LogException(ex, string.Format(@"Unable to delete list [{0}] from [{1}].", sourceList != null && !string.IsNullOrEmpty(sourceList.Title) ? sourceList.Title : string.Empty, relativeWebSiteUrl));
							throw;
						}
					});
				}
				finally
				{
					SPSecurity.CatchAccessDeniedException = originalCatchAccessDeniedExceptionValue;
				}
			}
		}
	}
}
