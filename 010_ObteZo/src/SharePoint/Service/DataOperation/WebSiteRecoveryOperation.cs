/*
 * Deletes the web found at a relative URL under the web application's default-zone URL, first
 * deleting its whole subweb tree depth-first, with elevated privileges and access-denied
 * redirection suppressed. The site collection's AllowUnsafeUpdates flag and the process-wide
 * CatchAccessDeniedException flag are switched on for the work and restored in finally blocks. Any
 * failure propagates to the caller.
 */
using System;
using ObteZo.Framework;
using ObteZo.SharePoint.Contract.DataStructure;
using ObteZo.SharePoint.Service.Helpers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.ServiceModel;
using Microsoft.SharePoint.Deployment;
using Microsoft.SharePoint.Administration.Backup;
using ObteZo.SharePoint.Contract.Exceptions;

namespace ObteZo.SharePoint.Service.DataOperation
{
	/// <summary>
	/// Web Site Recovery Operation
	/// </summary>
	public sealed class WebSiteRecoveryOperation : RecoveryOperation
	{
		/// <summary>
		/// Deletes Web Site
		/// </summary>
		public void DeleteWebSite(SPWebApplication webAppilcation, string relativeWebSiteUrl)
		{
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
							Singleton<Logger>.Instance.LogTrace(@"Deleting Web Site [{0}] ...", relativeWebSiteUrl);
							// A null web application, or a web that does not exist, means nothing
							// is deleted and no error is raised.
							if (webAppilcation != null)
							{
								string webSiteFullUrl = new Uri(webAppilcation.GetResponseUri(SPUrlZone.Default), relativeWebSiteUrl).ToString();

								using (SPSite destinationSite = new SPSite(webSiteFullUrl))
								using (SPWeb web = destinationSite.OpenWeb(relativeWebSiteUrl))
								{
									if (web != null && web.Exists == true)
									{
										if (web.Webs != null && web.Webs.Count > 0)
										{
											// Subwebs are removed first because the parent web is
											// deleted only after its children are gone.
											DeleteSubWebSites(web);
										}

										// Unsafe updates are enabled on the site collection around
										// the delete call, and the previous value is restored even
										// if the delete throws.
										bool originalAllowUnsafeUpdateValue = web.Site.AllowUnsafeUpdates;
										web.Site.AllowUnsafeUpdates = true;
										try
										{
											web.Delete();
											Singleton<Logger>.Instance.LogTrace("Deleted Web Site [{0}].", relativeWebSiteUrl);
										}
										finally
										{
											web.Site.AllowUnsafeUpdates = originalAllowUnsafeUpdateValue;
										}
									}
								}
							}
						}
						catch(Exception)
						{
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

		/// <summary>
		/// DeleteSubWebSites
		/// </summary>
		/// <param name="web">SPWeb</param>
		private void DeleteSubWebSites(SPWeb web)
		{
			// The recursion runs before each subWeb.Delete(), so the deepest webs go first. Every
			// enumerated subweb is disposed in finally, whether or not its delete succeeds.
			foreach (SPWeb subWeb in web.Webs)
			{
				if (subWeb.Webs != null && subWeb.Webs.Count > 0)
				{
					DeleteSubWebSites(subWeb);
				}
				bool originalAllowUnsafeUpdateValue = false;
				SPSite site = subWeb.Site;
				originalAllowUnsafeUpdateValue = site.AllowUnsafeUpdates;
				site.AllowUnsafeUpdates = true;
				try
				{
					subWeb.Delete();
				}
				finally
				{
					site.AllowUnsafeUpdates = originalAllowUnsafeUpdateValue;
					subWeb.Dispose();
				}
			}
		}
    }
}
