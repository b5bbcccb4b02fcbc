using System;
using System.IO;
using ObteZo.Framework;
using ObteZo.SharePoint.Contract.Helpers;
using ObteZo.SharePoint.Service.Helpers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Deployment;

namespace ObteZo.SharePoint.Service.DataOperation
{
	/// <summary>
	/// Base of the list, web site and site collection recovery operations: exports an object from
	/// the unattached content database into the export folder of its id, and imports it from there
	/// into the live farm.
	/// </summary>
	public abstract class RecoveryOperation
	{
		/// <summary>
		/// Exports the object (with everything below it) to DirectoryHelper's export folder and file
		/// for its id, logging to the export log. The folder is emptied first, so an earlier export
		/// of the same object is not picked up.
		/// </summary>
		public void Export(SPDeploymentObjectType xiType, Guid xiId, string xiObjectUrl, string xiSiteUrl, SPContentDatabase xiSourceDatabase, bool xiIncludeVersions)
		{
			string exportDirectory = DirectoryHelper.GetExportDirectory(xiId);
			DomainHelper.PurgeDirectory(exportDirectory);
			Directory.CreateDirectory(exportDirectory);

			var settings = new SPExportSettings
			{
				SiteUrl = xiSiteUrl,
				UnattachedContentDatabase = xiSourceDatabase,
				FileLocation = exportDirectory,
				BaseFileName = DirectoryHelper.GetExportFileName(xiId),
				LogFilePath = DirectoryHelper.GetLogFile(xiId, true),
				IncludeVersions = xiIncludeVersions ? SPIncludeVersions.All : SPIncludeVersions.CurrentVersion
			};
			settings.ExportObjects.Add(new SPExportObject { Id = xiId, Type = xiType, Url = xiObjectUrl });

			using (var export = new SPExport(settings))
			{
				export.Run();
			}
			Singleton<Logger>.Instance.LogTrace("Exported [{0}] to [{1}].", xiId.ToString().ToUpper(), Path.Combine(exportDirectory, settings.BaseFileName));
		}

		/// <summary>
		/// Imports the object exported under this id into the site collection of xiTargetUrl. The
		/// object goes under xiTargetParentPath (a web for a list, a folder for an item) or, for a
		/// web, under the web at xiNewWebPrefix; when both are empty it goes back to its original
		/// parent. The recycle bin of the target is purged first and the export folder afterwards.
		/// </summary>
		public void Import(Guid xiId, string xiTargetUrl, bool xiOverwrite, bool xiRetainObjectIdentity, string xiTargetParentPath, string xiNewWebPrefix)
		{
			string exportDirectory = DirectoryHelper.GetExportDirectory(xiId);
			string targetParent = !string.IsNullOrEmpty(xiTargetParentPath) ? xiTargetParentPath : xiNewWebPrefix;

			DomainHelper.PurgeRecycleBin(xiTargetUrl);

			var settings = new SPImportSettings
			{
				SiteUrl = xiTargetUrl,
				FileLocation = exportDirectory,
				BaseFileName = DirectoryHelper.GetExportFileName(xiId),
				LogFilePath = DirectoryHelper.GetLogFile(xiId, false),
				RetainObjectIdentity = xiRetainObjectIdentity,
				UpdateVersions = xiOverwrite ? SPUpdateVersions.Overwrite : SPUpdateVersions.Ignore
			};

			try
			{
				using (var import = new SPImport(settings))
				{
					import.Started += (xiSender, xiArgs) =>
					{
						if (!string.IsNullOrEmpty(targetParent))
						{
							foreach (SPImportObject rootObject in xiArgs.RootObjects)
							{
								rootObject.TargetParentUrl = targetParent;
							}
						}
					};
					import.Run();
				}
				Singleton<Logger>.Instance.LogTrace("Imported [{0}] into [{1}].", xiId.ToString().ToUpper(), xiTargetUrl);
			}
			finally
			{
				DomainHelper.PurgeDirectory(exportDirectory);
			}
		}
	}
}

// ListRecoveryOperation and WebSiteRecoveryOperation import this namespace; nothing of it is used here.
namespace ObteZo.SharePoint.Contract.DataStructure
{
}
