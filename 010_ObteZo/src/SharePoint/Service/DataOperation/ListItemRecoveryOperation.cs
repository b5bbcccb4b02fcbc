/*
 * Removes the live counterpart of a list item before a recovery import brings it back.
 * DeleteListItem runs with elevated privileges, opens the target site and web, finds the
 * counterpart through DomainHelper.GetCorrelatedListItem and deletes it with unsafe updates
 * allowed for the moment. A failure of the delete itself is only logged, while a failure while
 * opening or looking up is logged and rethrown.
 */
using System;
using ObteZo.Framework;
using ObteZo.SharePoint.Service.Helpers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace ObteZo.SharePoint.Service.DataOperation
{
	/// <summary>
	/// List Item Recovery Operation
	/// </summary>
	public sealed class ListItemRecoveryOperation : RecoveryOperation
	{
		/// <summary>
		/// Deletes the item of the target folder that corresponds to the source item (same name for
		/// documents and folders, same title and creation time for other items), so the import does
		/// not sit beside an old copy.
		/// </summary>
		public void DeleteListItem(SPWebApplication webAppilcation, Uri targetUri, SPListItem sourceListItem)
		{
			// Access-denied errors must surface as exceptions, not redirects; the outer finally
			// restores the previous setting even when the delegate throws.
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
							Singleton<Logger>.Instance.LogTrace(@"Deleting List Item [{0}] from [{1}] ...", sourceListItem.Url, targetUri.OriginalString);
							// A null web application means nothing is deleted; this check is its
							// only use.
							if (webAppilcation != null)
							{
								using (SPSite destinationSite = new SPSite(targetUri.AbsoluteUri))
								using (SPWeb web = destinationSite.OpenWeb())
								{
									if (web != null && web.Exists == true)
									{
										SPListItem listItem = DomainHelper.GetCorrelatedListItem(web, targetUri.AbsoluteUri, sourceListItem);
										if (listItem != null)
										{
											// Unsafe updates are switched on only around Delete
											// and Update, and finally restores the earlier value
											// whatever happens.
											bool originalAllowUnsafeUpdateValue = web.AllowUnsafeUpdates;
											try
											{
												web.AllowUnsafeUpdates = true;

												listItem.Delete();
												web.Update();

												Singleton<Logger>.Instance.LogTrace("Deleted List Item [{0}].", sourceListItem.Url);
											}
											catch (SPException spex)
											{
												// An SPException with this error code is swallowed
												// without logging; any other delete error is logged
												// and the import goes on beside the old item.
												if (spex.ErrorCode != -2147467259)
												{
													Singleton<Logger>.Instance.LogException(spex, string.Format(@"Unable to delete list item [{0}] from [{1}], duplicate copy will be created.", sourceListItem.Url, web.Url));
												}
											}
											catch (Exception ex)
											{
												Singleton<Logger>.Instance.LogException(ex, string.Format(@"Unable to delete list item [{0}] from [{1}], duplicate copy will be created.", sourceListItem.Url, web.Url));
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
							Singleton<Logger>.Instance.LogException(ex, string.Format(@"Unable to delete list item [{0}] from [{1}].", sourceListItem != null ? sourceListItem.Url : string.Empty, targetUri.OriginalString));
							// Errors outside the delete step are logged, then rethrown to the
							// caller.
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
