/*
 * Collects static helpers for the SharePoint service layer: resolving web applications and content
 * databases, reading list items, versions and titles, building CAML queries, deleting list
 * content, running the site deletion timer job, and serializing objects through temporary files or
 * strings. Most members work only on the SharePoint objects the caller passes in. The only shared
 * state is a cached farm build version. Query building runs from BuildOrderedListItemQuery into
 * BuildQueryForSearch, and GetCorrelatedListItem combines BuildListItemQuery with
 * GetListItemNamedId to find a matching item in another web. The Deserialize methods that read a
 * file delete it afterwards, so a path from SerializeObject or SerializeObjectBinary can be read
 * only once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Xml;
using ObteZo.Framework;
using ObteZo.SharePoint.Contract;
using ObteZo.SharePoint.Contract.Data;
using ObteZo.SharePoint.Contract.Exceptions;
using ObteZo.SharePoint.Contract.Extensions;
using ObteZo.SharePoint.Contract.Helpers;
using ObteZo.SharePoint.Extensions;
using ObteZo.SharePoint.Linq;
using ObteZo.SharePoint.Service.Enums;
using Microsoft.Office.Server.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Expression = ObteZo.SharePoint.Linq.Expression;

namespace ObteZo.SharePoint.Service.Helpers
{
    internal static class DomainHelper
    {
        #region Private Members

        /// <summary>
        /// Checked in IsListItemRestorable against the upper-cased title. With no entries, Any is
        /// false for every title, the lambda never runs, and the title is never read.
        /// </summary>
        private static readonly string[] kExcludedTitles = { };
        private static readonly string[] kExcludedFields = {"WikiField"};
        /// <summary>
        /// Farm build version cached by GetSharePointVersion after its first successful read and
        /// reused by every later call. It is static and has no lock, so concurrent first calls may
        /// each read the farm.
        /// </summary>
        private static      Version      s_SharePointVersion;

        #endregion

        #region Nested Types

        /// <summary>
        /// Member values are compared with Version.Major of the farm build version;
        /// IsListItemRestorable checks only SharePoint2010.
        /// </summary>
        public enum SharePointMajorVersion
        {
            Unknown = 0x0,
            SharePoint2007 = 0xc,
            SharePoint2010 = 0xe,
            SharePoint2013 = 0xf
        }

        #endregion

        // ******************************************************************
        public static string GetWebApplicationUrl(SPContentDatabase xiContentDatabase)
        {
            // Stays empty when no web application can be resolved for the database.
            string result = string.Empty;

            bool alienDatabase;
            // alienDatabase comes back true when no web application of the farm's content service
            // lists this database id.
            SPWebApplication webApplication = DomainHelper.GetWebApplication(xiContentDatabase, out alienDatabase);
            if (webApplication != null)
            {
                // A database registered in the farm gets its Default zone response URI. An alien
                // database gets a fixed literal URL instead, so the result is non-empty whenever a
                // web application was found.
                result = !alienDatabase
                             ? webApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri
                             : "http://unknown-web-application/";
            }

            return result;
        }

        // ******************************************************************
        public static SPWebApplication GetWebApplication(string xiConnectionString, out bool xoAlienDatabase)
        {
            bool alienDatabase;
            // Builds an unattached content database from the connection string;
            // CreateContentDatabase logs and rethrows parse or creation errors, so they reach the
            // caller.
            SPContentDatabase contentDatabase = DomainHelper.CreateContentDatabase(xiConnectionString);
            SPWebApplication webApplication = DomainHelper.GetWebApplication(contentDatabase, out alienDatabase);

            xoAlienDatabase = alienDatabase;

            return webApplication;
        }

        // ******************************************************************
        public static SPWebApplication GetWebApplication(SPContentDatabase xiContentDatabase, out bool xoAlienDatabase)
        {
            xoAlienDatabase = false;
            // Reads the internal DatabaseId through reflection; the farm lookup below matches on
            // this id.
            Guid contentDatabaseId = DomainHelper.GetDataBaseGuid(xiContentDatabase);
            // Scans every web application of the farm's content service and every content database
            // in it, and takes the first web application holding a database with the same id. Cost
            // grows with the number of web applications and databases.
            SPWebApplication webApplication =
                SPWebService.ContentService.WebApplications.FirstOrDefault(
                    a => a.ContentDatabases.OfType<SPContentDatabase>().Any(
                        s => s.Id.Equals(contentDatabaseId)));

            // When no farm web application owns the id, the database is marked alien and its own
            // WebApplication property is used. That value may still be null, which
            // GetWebApplicationUrl treats as no result.
            if (webApplication == null)
            {
                xoAlienDatabase = true;
                webApplication  = xiContentDatabase.WebApplication;
            }

            return webApplication;
        }

        // ******************************************************************
        public static SPWebApplication QueryWebApplication(string xiWebApplicationUrl)
        {
            // A malformed URL makes the Uri constructor throw here, before Lookup runs.
            SPWebApplication webApplication = SPWebApplication.Lookup(new Uri(xiWebApplicationUrl));
            return webApplication;
        }

        // ******************************************************************
        public static SPContentDatabase CreateContentDatabase(string connectionString)
        {
            SPContentDatabase contentDatabase;
            try
            {
                // The builder parses the connection string first, so a malformed string fails here
                // before any SharePoint call.
                var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
                contentDatabase = SPContentDatabase.CreateUnattachedContentDatabase(connectionStringBuilder);
            }
            catch (Exception e)
            {
                // Logs and rethrows with throw; alone, so the original exception and its stack
                // trace reach the caller.
                Singleton<Logger>.Instance.LogException(e, string.Format("Unable to create unattached content database {0}.", connectionString));

                throw;
            }

            return contentDatabase;
        }

        // ******************************************************************
        public static Guid GetDataBaseGuid(SPContentDatabase contentDatabase)
        {
            try
            {
                // The id sits on a non-public instance property read through reflection. If the
                // runtime type has no such property, GetProperty returns null and the next line
                // throws; the catch logs and rethrows that error.
                Type type = contentDatabase.GetType();
                PropertyInfo property = type.GetProperty("DatabaseId", BindingFlags.Instance | BindingFlags.NonPublic);
                var guid = (Guid) property.GetValue(contentDatabase, null);

                return guid;
            }
            catch (Exception e)
            {
                Singleton<Logger>.Instance.LogException(e, string.Format("Unable to retrieve content database' Id {0}.", contentDatabase.DatabaseConnectionString));

                throw;
            }
        }

        // ******************************************************************
        public static void PurgeRecycleBin(string xiUrl)
        {
            try
            {
                // OpenWeb with no argument opens the web the URL points to; both objects are
                // disposed by the using blocks.
                using (var site = new SPSite(xiUrl))
                using (SPWeb web = site.OpenWeb())
                {
                    // Lets updates on this web run without a form digest check.
                    web.AllowUnsafeUpdates = true;
                    // First-stage items are moved to the second stage before the site-level
                    // DeleteAll below.
                    site.RecycleBin.MoveAllToSecondStage();

                    // DeleteAll runs only when the bin reports itself as the site recycle bin;
                    // otherwise items are only moved to the second stage.
                    if (site.RecycleBin.BinType == SPRecycleBinType.SiteRecycleBin)
                    {
                        site.RecycleBin.DeleteAll();
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so the caller cannot tell whether the purge
                // ran.
                Singleton<Logger>.Instance.LogException(e, string.Format("Unable to purge recycle bin' URL {0}.", xiUrl));
            }
        }

        // ******************************************************************
        public static void PurgeDirectory(string xiDirectory)
        {
            // A missing directory is a no-op, with nothing logged.
            if (Directory.Exists(xiDirectory))
            {
                FileSystemWatcher fileSystemWatcher = null;
                try
                {
                    // Set by the watcher's Deleted event, so the method can wait until the file
                    // system reports a deletion after Directory.Delete returns.
                    var syncRoot = new AutoResetEvent(false);
                    {
                        try
                        {
                            // The watcher is placed on the directory itself before deletion
                            // starts, so it can observe entries being removed.
                            fileSystemWatcher = new FileSystemWatcher(xiDirectory);
                            fileSystemWatcher.Deleted += (xiSource, xiEventArgs) => { syncRoot.Set(); };
                            fileSystemWatcher.EnableRaisingEvents = true;
                        }
                        catch
                        {
                            // If the watcher cannot be created, the event is set at once, so the
                            // later WaitOne returns immediately instead of waiting ten seconds.
                            syncRoot.Set();
                            if (fileSystemWatcher != null)
                            {
                                fileSystemWatcher.Dispose();
                                fileSystemWatcher = null;
                            }
                        }

                        // Checked again because the directory may have gone between the first
                        // check and here.
                        if (Directory.Exists(xiDirectory))
                        {
                            // Recursive delete. An I/O or access error goes to the outer catch and
                            // is logged.
                            Directory.Delete(xiDirectory, true);
                            // Waits for the first Deleted event or ten seconds, whichever comes
                            // first. The wait result is ignored.
                            syncRoot.WaitOne(TimeSpan.FromSeconds(10));
                        }
                    }
                }
                catch (Exception e)
                {
                    Singleton<Logger>.Instance.LogException(e, string.Format("Unable to purge directory ' {0}.", xiDirectory));
                }
                finally
                {
                    // The watcher is disposed on every path. One already disposed in the inner
                    // catch was set to null, so it is not disposed twice.
                    if (fileSystemWatcher != null)
                    {
                        fileSystemWatcher.Dispose();
                    }
                }
            }
        }

        // ******************************************************************
        public static void GetFileExtensionInfo(SPListItem xiListItem, out string xoExtension)
        {
            // The output stays empty when the item is null, is not a document, has no file or file
            // URL, or when reading the extension fails.
            xoExtension = string.Empty;
            if (xiListItem != null && IsDocument(xiListItem) && xiListItem.File != null && !String.IsNullOrEmpty(xiListItem.File.Url))
            {
                try
                {
                    // Example: a URL ending in report.final.docx gives .docx, which the dot strip
                    // turns into docx. A name without a dot gives an empty string.
                    string extension = Path.GetExtension(xiListItem.File.Url);
                    if (!string.IsNullOrEmpty(extension) && extension.StartsWith("."))
                    {
                        extension = extension.Substring(1);
                    }
                    xoExtension = extension;
                }
                catch (Exception e)
                {
                    // Errors are logged, and xoExtension keeps the value it had before the
                    // failure.
                    Singleton<Logger>.Instance.LogException(e, "Unable to retrieve extensions information.");
                }
            }
        }

        // ******************************************************************
        public static FileVersion[] GetDocumentVersions(SPListItem xiListItem)
        {
            // Keyed by canonical id, so versions sharing an id are added once and the first one
            // seen wins.
            IDictionary<string, FileVersion> versions = new Dictionary<string, FileVersion>();
            // Only documents in a list get versions; any other item gives an empty array.
            if (xiListItem.ParentList != null && IsDocument(xiListItem))
            {
                foreach (SPListItemVersion listItemVersion in xiListItem.Versions)
                {
                    // This value is both the dedup key and the stored CanonicalId.
                    string versionId = listItemVersion.BuildCanonicalId();
                    if (!versions.ContainsKey(versionId))
                    {
                        SPFileVersion fileVersion = null;
                        // The file version is looked up only when the item's file exists; it
                        // supplies Size below.
                        if (listItemVersion.ListItem != null && listItemVersion.ListItem.File != null &&
                            listItemVersion.ListItem.File.Exists)
                        {
                            fileVersion = listItemVersion.ListItem.File.Versions.GetVersionFromID(
                                listItemVersion.VersionId);
                        }
                        string createdBy = string.Empty;
                        try
                        {
                            // Reading CreatedBy.User can throw. Such a version is still kept, with
                            // an empty CreatedBy, and the error is logged.
                            createdBy = listItemVersion.CreatedBy.User != null ? listItemVersion.CreatedBy.User.Name : string.Empty;
                        }
                        catch(Exception e)
                        {
                            Singleton<Logger>.Instance.LogException(e, string.Format("The following list item [{0}] has unknown user.", listItemVersion.Url));
                        }
                        // Size falls back in order: the file version's size, then the current file
                        // length when the file exists, then 0.
                        versions.Add(versionId, new FileVersion{Created = listItemVersion.Created, CreatedBy = createdBy, VersionLabel = listItemVersion.VersionLabel, CanonicalId = versionId, Url = listItemVersion.Url, IsCurrentVersion = listItemVersion.IsCurrentVersion, Size = fileVersion != null ? fileVersion.Size : listItemVersion.ListItem != null && listItemVersion.ListItem.File != null && listItemVersion.ListItem.File.Exists ? listItemVersion.ListItem.File.Length : 0, Level = listItemVersion.Level.ToString()});
                    }
                }
            }

            return versions.Values.ToArray();
        }

        // ******************************************************************
        public static SPFileVersion GetDocumentVersion(SPListItem xiListItem, string xiVersionLabel)
        {
            // Null when the item is not a document in a list, or when no version has the label and
            // a resolvable file version.
            SPFileVersion version = null;
            if (xiListItem.ParentList != null && IsDocument(xiListItem))
            {
                foreach (SPListItemVersion listItemVersion in xiListItem.Versions)
                {
                    // string.Equals is ordinal and case-sensitive, so a label of 2.0 matches only
                    // 2.0 and not 2.00.
                    if (listItemVersion.VersionLabel.Equals(xiVersionLabel))
                    {
                        if (listItemVersion.ListItem != null && listItemVersion.ListItem.File != null && listItemVersion.ListItem.File.Exists)
                        {
                            // Only a version that resolves to an SPFileVersion ends the loop. A
                            // matching label without one lets the search go on to later versions.
                            var fileVersion = listItemVersion.ListItem.File.Versions.GetVersionFromID(listItemVersion.VersionId);
                            if (fileVersion != null)
                            {
                                version = fileVersion;
                                break;
                            }
                        }
                    }
                }
            }

            return version;
        }

        /// <summary>
        /// Determines whether list item is contained within folder or any of its sub-folders.
        /// </summary>
        /// <param name="xiList">The list.</param>
        /// <param name="xiFolder">The top level folder.</param>
        /// <param name="xiListItemId">The list item id.</param>
        public static bool IsItemInFolder(SPList xiList, SPFolder xiFolder, Guid xiListItemId)
        {
            // Set by the item callback when a UniqueId matches, and read after
            // ProcessItemsInFolder returns or throws.
            bool result = false;
            // Becomes true together with result. From then on, the error callback and the outer
            // catch stop logging.
            bool guard = false;
            try
            {
                ContentIterator iterator = new ContentIterator();
                // The two boolean arguments are passed as false and true. The item callback
                // compares each item's UniqueId, not its integer id.
                iterator.ProcessItemsInFolder(xiList, xiFolder, false, true,
                                              (i) =>
                                              {
                                                  if (i.UniqueId == xiListItemId)
                                                  {
                                                      result = true;
                                                      guard = true;
                                                      iterator.Cancel = true;
                                                  }
                                              }, (i, ex) =>
                                                 {
                                                     // Errors before a match are logged with the item
                                                     // URL. The callback returns the guard flag to the
                                                     // iterator, which is false until a match is found.
                                                     if (!guard) 
                                                     {
                                                         Singleton<Logger>.Instance.LogWarning("Not processed list item {0}.", i.Url);
                                                         Singleton<Logger>.Instance.LogException(ex);
                                                     }
                                                     return guard;
                                                 });
            }
            catch (Exception ex)
            {
                // The cancellation after a match ends up here too; any other failure is logged.
                if (!guard)
                {
                    Singleton<Logger>.Instance.LogException(ex);
                }
            }

            // True only if a matching item was visited before iteration ended.
            return result;
        }

        // ******************************************************************
        public static string SerializeObject<T>(T xiObject)
        {
            string serializedResult = string.Empty;

            // Files go to the temp directory from DirectoryHelper, which is created here on first
            // use.
            string resultDirectory = DirectoryHelper.GetTmpDirectory();
            if (!Directory.Exists(resultDirectory))
            {
                Directory.CreateDirectory(resultDirectory);
            }

            // ToUpper applies to the whole formatted name, so the file gets an upper-case GUID and
            // ends in .XML. Each call creates a new file whose path is returned to the caller.
            serializedResult = Path.Combine(resultDirectory, string.Format("{0}.xml", Guid.NewGuid()).ToUpper());

            using (var fileStream = new FileStream(serializedResult, FileMode.Create))
            {
                // A serialization failure in WriteObject reaches the caller.
                var serializer = new DataContractSerializer(typeof (T));
                serializer.WriteObject(fileStream, xiObject);
                fileStream.Flush();
            }

            return serializedResult;
        }

        // ******************************************************************
        public static T DeserializeObject<T>(string xiFileName)
        {
            // Returns default(T) without touching the file when the name is empty or the file does
            // not exist.
            T result = default(T);

            if (!string.IsNullOrEmpty(xiFileName) && File.Exists(xiFileName))
            {
                try
                {
                    // XmlDictionaryReaderQuotas.Max lifts the reader's size limits, so large
                    // serialized objects can be read.
                    using (var fileStream = new FileStream(xiFileName, FileMode.Open))
                    using (XmlDictionaryReader xmlDictionaryReader = XmlDictionaryReader.CreateTextReader(fileStream, XmlDictionaryReaderQuotas.Max))
                    {
                        var serializer = new DataContractSerializer(typeof (T));
                        // verifyObjectName set to true makes ReadObject check the root element
                        // name against the contract of T.
                        result = (T)serializer.ReadObject(xmlDictionaryReader, true);
                    }
                }
                finally
                {
                    // The file is deleted after reading whether or not deserialization succeeded;
                    // exceptions still reach the caller.
                    DomainHelper.DeleteFile(xiFileName);
                }
            }

            return result;
        }

        // ******************************************************************
        public static string SerializeObjectBinary<T>(T xiObject)
        {
            string resultDirectory = DirectoryHelper.GetTmpDirectory();
            if (!Directory.Exists(resultDirectory))
            {
                Directory.CreateDirectory(resultDirectory);
            }

            // Format B puts braces around the GUID, giving a name of the form {guid}.dat in the
            // same temp directory.
            string result = Path.Combine(resultDirectory, string.Format("{0}.dat", Guid.NewGuid().ToString("B")));
            try
            {
                using (Stream stream = File.Create(result))
                {
                    // BinaryFormatter requires every object in the graph to be marked
                    // serializable.
                    var serializer = new BinaryFormatter();
                    serializer.Serialize(stream, xiObject);
                }
            }
            catch
            {
                // Any failure is reported only as an empty path; the exception itself is
                // discarded.
                result = string.Empty;
            }

            return result;
        }

        // ******************************************************************
        public static T DeserializeObjectBinary<T>(string fileName)
        {
            try
            {
                T result = default(T);

                // A missing file returns default(T).
                if (File.Exists(fileName))
                {
                    using (Stream stream = File.OpenRead(fileName))
                    {
                        var serializer = new BinaryFormatter();
                        result = (T) serializer.Deserialize(stream);
                    }
                }

                return result;
            } 
            finally
            {
                // Runs even when deserialization throws, so the file is gone afterwards. For a
                // missing file, DeleteFile is a no-op.
                DomainHelper.DeleteFile(fileName);
            }
        }

        // ******************************************************************
        public static string SerializeObjectToString<T>(T xiObject)
        {
            string result;

            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractSerializer(typeof (T));
                serializer.WriteObject(stream, xiObject);
                // Position is reset after writing; otherwise the reader would start at the end and
                // return an empty string.
                stream.Position = 0;

                // StreamReader decodes as UTF-8, which matches the serializer's default output, so
                // DeserializeObjectFromString can read the result back.
                result = new StreamReader(stream).ReadToEnd();
            }

            return result;
        }

        // ******************************************************************
        public static T DeserializeObjectFromString<T>(string xiObject)
        {
            T result = default(T);

            // Null or empty input gives default(T).
            if (!string.IsNullOrEmpty(xiObject))
            {
                // Encodes as UTF-8 to match the text produced by SerializeObjectToString.
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(xiObject);
                using (var stream = new MemoryStream(buffer))
                {
                    using (XmlDictionaryReader xmlDictionaryReader = XmlDictionaryReader.CreateTextReader(stream, XmlDictionaryReaderQuotas.Max))
                    {
                        var serializer = new DataContractSerializer(typeof (T));
                        result = (T)serializer.ReadObject(xmlDictionaryReader, true);
                    }
                }
            }

            return result;
        }

        // ******************************************************************
        public static string GetDisplayNameNoTitle()
        {
            // SharePoint's resource string for an item without a title, in the current UI
            // language; GetListItemTitle compares display names against it.
            return SPResource.GetString("NoTitle");
        }

        // ******************************************************************
        public static void DeleteFile(string xiPath)
        {
            // A missing path is a no-op. Delete failures are logged and not thrown, so the finally
            // blocks that call this never replace an earlier exception.
            if (File.Exists(xiPath))
            {
                try
                {
                    File.Delete(xiPath);
                }
                catch (Exception e)
                {
                    Singleton<Logger>.Instance.LogException(e, string.Format("Unable to delete file [{0}].", xiPath));
                }
            }
        }

        // ******************************************************************
        public static bool IsDocumentType(Type xiType)
        {
            // Compares types exactly, so a list type derived from SPDocumentLibrary, other than
            // SPPictureLibrary itself, returns false.
            bool isDocumentType = xiType == typeof(SPDocumentLibrary) || xiType == typeof(SPPictureLibrary);
            return isDocumentType;
        }

        // ******************************************************************
        public static bool IsListItem(SPListItem xiListItem)
        {
            // IsChildOf tests content type inheritance, so documents and folders, whose content
            // types derive from Item, count as well.
            return xiListItem.ContentTypeId.IsChildOf(SPBuiltInContentTypeId.Item);
        }

        // ******************************************************************
        public static bool IsDocument(SPListItem xiListItem)
        {
            // True for any content type derived from Document, including custom document content
            // types.
            return xiListItem.ContentTypeId.IsChildOf(SPBuiltInContentTypeId.Document);
        }

        // ******************************************************************
        public static bool IsFolder(SPListItem xiListItem)
        {
            return xiListItem.ContentTypeId.IsChildOf(SPBuiltInContentTypeId.Folder);
        }

        // ******************************************************************
        public static string GetListItemTitle(SPListItem xiListItem)
        {
            string result       = string.Empty;
            string title        = string.Empty;
            string name         = string.Empty;
            string display      = string.Empty;
            string displayNoTtl = string.Empty;
            string urlName      = string.Empty;

            #region URL name - return Title if available

            // Each property is read in its own try, so a throwing getter leaves only that value
            // empty.
            try
            {
                title = xiListItem.Title;
            }
            catch
            {
            }
            try
            {
                name = xiListItem.Name;
            }
            catch
            {
            }
            try
            {
                display      = xiListItem.DisplayName;
                // If DisplayName throws, displayNoTtl also stays empty.
                displayNoTtl = GetDisplayNameNoTitle();
            }
            catch
            {
            }
            try
            {
                // Takes the text after the last slash, so Shared Documents/a.docx gives a.docx. A
                // URL with no slash is returned whole, since LastIndexOf gives -1.
                urlName = !string.IsNullOrEmpty(xiListItem.Url) ? xiListItem.Url.Substring(xiListItem.Url.LastIndexOf('/') + 1) : string.Empty;
            }
            catch
            {
            }
            try
            {
                // A display name equal to the localized no-title text, ignoring case, is replaced
                // by title, else name. Failing both, lists that are not document libraries get the
                // form display: urlName, and other lists get urlName alone.
                if (display.Equals(displayNoTtl, StringComparison.OrdinalIgnoreCase))
                {
                    display = !string.IsNullOrEmpty(title) ? title : !string.IsNullOrEmpty(name) ? name : xiListItem.ParentList != null && xiListItem.ParentList.BaseType != SPBaseType.DocumentLibrary ? string.Format("{0}: {1}", display, urlName) : urlName;
                }

                // First non-empty of display, title, name and urlName.
                result = !string.IsNullOrEmpty(display) ? display : !string.IsNullOrEmpty(title) ? title : !string.IsNullOrEmpty(name) ? name : urlName;
                // Unless the result already equals the URL tail, an item with a named file returns
                // the file name. Example: display a for Shared Documents/a.docx differs from
                // a.docx, so a.docx is returned.
                if (!result.Equals(urlName, StringComparison.CurrentCultureIgnoreCase) && xiListItem.File != null && !string.IsNullOrEmpty(xiListItem.File.Name))
                {
                    result = xiListItem.File.Name;
                }
            }
            catch
            {
                // Any failure in the choice above falls back to the URL tail.
                result = urlName;
            }

            #endregion

            return result;
        }

        // ******************************************************************
        public static string GetListItemNamedId(SPListItem xiListItem)
        {
            var title = string.Empty;
            var name  = string.Empty;
            string urlName = string.Empty;

            #region URL name - return Title if available

            // Uses the same guarded getters as GetListItemTitle, but ignores DisplayName and file
            // names.
            try
            {
                title = xiListItem.Title;
            }
            catch
            {
            }

            try
            {
                name = xiListItem.Name;
            }
            catch
            {
            }
            try
            {
                urlName = !string.IsNullOrEmpty(xiListItem.Url) ? xiListItem.Url.Substring(xiListItem.Url.LastIndexOf('/') + 1) : string.Empty;
            }
            catch
            {
            }

            // Precedence is title, then name, then URL tail. GetCorrelatedListItem compares this
            // value between source and target items.
            var result = !string.IsNullOrEmpty(title) ? title : !string.IsNullOrEmpty(name) ? name : urlName;

            #endregion

            return result;
        }

        // ******************************************************************
        public static SPListItem GetCorrelatedListItem(SPWeb xiTargetWebSite, string xiTargetUrl, SPListItem xiDatabaseListItem)
        {
            // Null when any input check fails, when no item matches, or when anything throws;
            // every exception inside is swallowed.
            SPListItem result = null;

            if (xiTargetWebSite != null && xiTargetWebSite.Exists && xiDatabaseListItem != null && xiDatabaseListItem.ParentList != null && xiDatabaseListItem.ParentList.RootFolder != null)
            {
                try
                {
                    // LocalPath drops scheme and host, leaving the server-relative path that
                    // folder URLs are compared with below.
                    string     targetUrlLocal = new Uri(xiTargetUrl).LocalPath;
                    SPFolder   currentFolder  = null;
                    try
                    {
                        // A GetFolder failure leaves currentFolder null, which sends the list
                        // lookup to the root-folder match.
                        currentFolder = xiTargetWebSite.GetFolder(targetUrlLocal);
                    }
                    catch
                    {
                    }

                    // A folder with a parent list id selects that list. Otherwise the list whose
                    // root folder server-relative URL equals the path is used; First throws when
                    // there is none, which ends in a null result.
                    SPList currentList = currentFolder != null && currentFolder.ParentListId != Guid.Empty ?
                                             xiTargetWebSite.Lists.GetList(currentFolder.ParentListId, true) :
                                             xiTargetWebSite.Lists.Cast<SPList>().First(l => l.RootFolder.ServerRelativeUrl.CompareTo(targetUrlLocal) == 0);
                    
                    // Filters by file name for documents and folders, or by title and created time
                    // for other items, across all folders of the list.
                    SPListItemCollection listItems = currentList.GetItems(DomainHelper.BuildListItemQuery(xiDatabaseListItem));
                    if (listItems != null)
                    {
                        string namedId = DomainHelper.GetListItemNamedId(xiDatabaseListItem);

                        foreach (SPListItem listItem in listItems)
                        {
                            // Parent path of the candidate's URL. A URL with no slash makes
                            // Substring throw and ends the search with null.
                            string listItemParent = listItem.Url.Substring(0, listItem.Url.LastIndexOf("/"));
                            // Combined with the web's server-relative URL through Append, so it
                            // can be compared with targetUrlLocal.
                            string fullListItemParent = new Uri(xiTargetWebSite.ServerRelativeUrl, UriKind.Relative).Append(listItemParent).ToString();

                            // Documents pair with documents and folders with folders, compared by
                            // Name. Any other pairing, including a document against a plain item,
                            // compares named ids instead.
                            if ((IsDocument(xiDatabaseListItem) && IsDocument(listItem)) ||
                                (IsFolder(xiDatabaseListItem) && IsFolder(listItem)))
                            {
                                if (!string.IsNullOrEmpty(xiDatabaseListItem.Name) && !string.IsNullOrEmpty(listItem.Name))
                                {
                                    // CompareTo is culture-sensitive. Besides the name, the
                                    // candidate must sit directly in the target folder, not
                                    // deeper.
                                    if (xiDatabaseListItem.Name.CompareTo(listItem.Name) == 0 &&
                                        fullListItemParent == targetUrlLocal)
                                    {
                                        result = listItem;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                string targetListItemId = DomainHelper.GetListItemNamedId(listItem);
                                if (targetListItemId.CompareTo(namedId) == 0 &&
                                    fullListItemParent == targetUrlLocal)
                                {
                                    result = listItem;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            return result;
        }

        // ******************************************************************
        public static Version GetSharePointVersion()
        {
            // new Version() is 0.0, which is returned when the farm cannot be read.
            var result = new Version();

            try
            {
                if (s_SharePointVersion == null)
                {
                    // Read once; later calls reuse the cached value.
                    s_SharePointVersion = SPFarm.Local.BuildVersion;
                }

                result = s_SharePointVersion;
            }
            catch (Exception e)
            {
                Singleton<Logger>.Instance.LogException(e, "Unable to get SharePoint version.");
            }

            return result;
        }

        // ******************************************************************
        public static bool IsListItemRestorable(SPListItem xiListItem, string xiTitle)
        {
            var result = !kExcludedTitles.Any(s => s.CompareTo(xiTitle.ToUpper()) == 0);
            if (result)
            {
                Version spVersion = DomainHelper.GetSharePointVersion();
                // Only farms whose major build number equals SharePoint2010 apply the discussion
                // board rule; on other versions every item passing the title test is restorable.
                if (spVersion != null && (spVersion.Major == (int) SharePointMajorVersion.SharePoint2010 && xiListItem.ParentList != null))
                {
                    // Both a discussion board base type and a generic list created from the
                    // discussion board template count as discussion boards.
                    if (xiListItem.ParentList.BaseType == SPBaseType.DiscussionBoard ||
                        (xiListItem.ParentList.BaseType == SPBaseType.GenericList && xiListItem.ParentList.BaseTemplate == SPListTemplateType.DiscussionBoard)
                       )
                    {
                        result = false;
                    }
                }
            }

            return result;
        }

        // ******************************************************************
        public static bool ValidateListRestore(SPList xiList)
        {
            // Returns true for every list; the argument is not read.
            var result = true;

            return result;
        }

        // ******************************************************************
        public static bool ValidateListType(SPList xiList, ListItemQueryType xiListItemQueryType)
        {
            // Checks run in order, and the first one that matches returns false: external data
            // source, hidden list, then type mismatch.
            var result = true;

            if (xiList.HasExternalDataSource)
            {
                result = false;
            }
            else if (xiList.Hidden)
            {
                result = false;
            }
            else if ((xiListItemQueryType & ListItemQueryType.All) != ListItemQueryType.All &&
                     (xiListItemQueryType & ListItemQueryType.Document) == ListItemQueryType.Document &&
                     xiList.BaseType != SPBaseType.DocumentLibrary)
            {
                // Example: a query for Document alone on a generic list fails here. When all bits
                // of All are set, neither type rule applies.
                result = false;
            }
            else if ((xiListItemQueryType & ListItemQueryType.All) != ListItemQueryType.All &&
                     (xiListItemQueryType & ListItemQueryType.ListItem) == ListItemQueryType.ListItem &&
                     xiList.BaseType == SPBaseType.DocumentLibrary)
            {
                // A query for ListItem alone on a document library fails here.
                result = false;
            }

            return result;
        }

        // ******************************************************************
        public static void DeleteList(SPList xiList)
        {
            // Deletes non-folder items first; DeleteListContent with a non-folder query type skips
            // folders.
            DomainHelper.DeleteListContent(xiList, ListItemQueryType.ListItem|ListItemQueryType.Document);

            // delete the folders last
            DomainHelper.DeleteListContent(xiList, ListItemQueryType.Folder);

            // If the list does not allow deletion, its content is still removed but the list
            // itself remains.
            if (xiList.AllowDeletion)
            {
                xiList.Delete();
            }
        }

        // ******************************************************************
        private static void DeleteListContent(SPList xiList, ListItemQueryType xiQueryType)
        {
            // Recursive query with no search text, the largest row limit and no paging position,
            // so it starts at the first page.
            SPQuery query = DomainHelper.BuildOrderedListItemQuery(null, xiQueryType, uint.MaxValue, true, string.Empty);
            do
            {
                SPListItemCollection listItemCollection = xiList.GetItems(query);
                if (listItemCollection != null)
                {
                    // Walks backwards so that deleting an item does not shift the index of items
                    // not yet visited.
                    for (int index = listItemCollection.Count - 1; index >= 0; index--)
                    {
                        SPListItem listItem = listItemCollection[index];
                        try
                        {
                            // With the Folder flag set only folders are deleted, and without it
                            // only non-folders, so each pass touches one kind of item.
                            if (((xiQueryType & ListItemQueryType.Folder) == ListItemQueryType.Folder &&
                                 IsFolder(listItem))
                                ||
                                ((xiQueryType & ListItemQueryType.Folder) != ListItemQueryType.Folder &&
                                 !IsFolder(listItem))
                                )
                            {
                                listItem.Delete();
                            }
                        }
                        catch (Exception e)
                        {
                            // A failed item is logged and skipped, and the loop goes on.
                            Singleton<Logger>.Instance.LogException(e, string.Format("Unable to delete list item from [{0}]",xiList.RootFolder.Url));
                        }
                    }
                }

                // Copies this page's paging position into the query; the loop ends when SharePoint
                // returns no further position.
                query.ListItemCollectionPosition = listItemCollection.ListItemCollectionPosition;
            } while (query.ListItemCollectionPosition != null);
        }

        // ******************************************************************
        public static SPQuery BuildOrderedListItemQuery(SPFolder xiFolder, ListItemQueryType xiQueryType, uint xiRowLimit, bool xiRecursive, string xiSearchCriteria, string xiListItemCollectionPosition = "")
        {
            // Empty when the criteria and query type produce no condition, in which case the
            // SPQuery has no filter.
            string query = DomainHelper.BuildQueryForSearch(xiSearchCriteria, xiQueryType);

            // RecursiveAll scope returns items from all subfolders, and ModerationType Moderator
            // is always set. string.Format has no arguments here and returns the literal. A
            // non-empty position string resumes paging where an earlier page ended.
            var spQuery = new SPQuery
                              {
                                  ViewAttributes     = string.Format(xiRecursive ? "Scope=\"RecursiveAll\" ModerationType=\"Moderator\"" : "ModerationType=\"Moderator\""),
                                  RowLimit           = xiRowLimit,
                                  Folder             = xiFolder,
                                  Query              = query,
                                  ListItemCollectionPosition = !string.IsNullOrEmpty(xiListItemCollectionPosition) ? new SPListItemCollectionPosition(xiListItemCollectionPosition) : null
                              };

            return spQuery;
        }

        // ******************************************************************
        private static string BuildQueryForSearch(string xiSearchCriteria, ListItemQueryType xiQueryType)
        {
            string query = string.Empty;

            // Fields are referenced by built-in ids in brace format, not by internal names.
            string FSObjType = SPBuiltInFieldId.FSObjType.ToString("B");
            string Title = SPBuiltInFieldId.Title.ToString("B");
            string FileLeafRef = SPBuiltInFieldId.FileLeafRef.ToString("B");

            if (string.IsNullOrEmpty(xiSearchCriteria)) xiSearchCriteria = string.Empty;
            // The FSObjType lookup value is 1 for folders and 0 for other items.
            Criteria iamFolder = Criteria.Eq(FSObjType, "Lookup", "1");
            Criteria iamNotFolder = Criteria.Eq(FSObjType, "Lookup", "0");

            // Contains tests drop the surrounding double quotes. The BeginsWith tests below drop
            // trailing asterisks instead.
            Criteria containsFileLeafRef = Criteria.Contains(FileLeafRef, "Text", xiSearchCriteria.Trim(new[] { '"' }));
            Criteria containsTitle       = Criteria.Contains(Title,       "Text", xiSearchCriteria.Trim(new[] { '"' }));

            Criteria beginsWithFileLeafRef = Criteria.BeginsWith(FileLeafRef, "Text", xiSearchCriteria.TrimEnd(new[] { '*' }));
            Criteria beginsWithTitle = Criteria.BeginsWith(Title, "Text", xiSearchCriteria.TrimEnd(new[] { '*' }));

            Expression search = null;
            // Empty text, or text that is only quotes and whitespace, filters on the folder flag
            // alone, and All gets no filter.
            if (string.IsNullOrEmpty(xiSearchCriteria) ||
                xiSearchCriteria.Trim(new[] {'"'}).Split((char[]) null, StringSplitOptions.RemoveEmptyEntries).Length == 0)
            {
                if (xiQueryType == ListItemQueryType.Document || xiQueryType == ListItemQueryType.ListItem)
                {
                    search = iamNotFolder;
                }
                else if (xiQueryType == ListItemQueryType.Folder)
                {
                    search = iamFolder;
                }
                else if (xiQueryType == ListItemQueryType.All)
                {
                    search = null;
                }
            }
            else if (xiSearchCriteria.EndsWith("*"))
            {
                // A trailing asterisk means prefix search: rep* becomes BeginsWith rep on the file
                // name for documents and folders, or on the title for list items. The test is
                // joined to the folder flag with the * operator, while All joins the file and
                // title tests with +.
                if (xiQueryType == ListItemQueryType.Document)
                {
                    search = iamNotFolder * beginsWithFileLeafRef;
                }
                else if (xiQueryType == ListItemQueryType.ListItem)
                {
                    search = iamNotFolder * beginsWithTitle;
                }
                else if (xiQueryType == ListItemQueryType.Folder)
                {
                    search = iamFolder * beginsWithFileLeafRef;
                }
                else if (xiQueryType == ListItemQueryType.All)
                {
                    search  = beginsWithFileLeafRef;
                    search += beginsWithTitle;
                }
                else
                {
                    search = null;
                }
            }
            else if (xiSearchCriteria.StartsWith("\"") && xiSearchCriteria.EndsWith("\""))
            {
                // Text wrapped in double quotes is searched as one piece. For example, quoted q 3
                // becomes Contains q 3, with the inner space kept.
                if (xiQueryType == ListItemQueryType.Document)
                {
                    search = iamNotFolder * containsFileLeafRef;
                }
                else if (xiQueryType == ListItemQueryType.ListItem)
                {
                    search = iamNotFolder * containsTitle;
                }
                else if (xiQueryType == ListItemQueryType.Folder)
                {
                    search = iamFolder * containsFileLeafRef;
                }
                else if (xiQueryType == ListItemQueryType.All)
                {
                    search  = containsFileLeafRef;
                    search += containsTitle;
                }
                else
                {
                    search = null;
                }
            }
            else
            {
                // Otherwise the text is split on whitespace, and each word gets one Contains test,
                // joined with +. Example: annual report for Document gives Contains annual and
                // Contains report on FileLeafRef, joined to the not-folder flag. At least one word
                // exists here, since the first branch took every input without one.
                string[] searchWords = xiSearchCriteria.Split((char[]) null, StringSplitOptions.RemoveEmptyEntries);

                if (xiQueryType == ListItemQueryType.Document)
                {
                    Expression allFileWordsSearch = Criteria.Contains(FileLeafRef, "Text", searchWords[0]);
                    for (int index = 1; index < searchWords.Length; index++)
                    {
                        allFileWordsSearch += Criteria.Contains(FileLeafRef, "Text", searchWords[index]);
                    }

                    search = iamNotFolder * allFileWordsSearch;
                }
                else if (xiQueryType == ListItemQueryType.ListItem)
                {
                    Expression allTitleWordsSearch = Criteria.Contains(Title, "Text", searchWords[0]);
                    for (int index = 1; index < searchWords.Length; index++)
                    {
                        allTitleWordsSearch += Criteria.Contains(Title, "Text", searchWords[index]);
                    }

                    search = iamNotFolder * allTitleWordsSearch;
                }
                else if (xiQueryType == ListItemQueryType.Folder)
                {
                    Expression allFileWordsSearch = Criteria.Contains(FileLeafRef, "Text", searchWords[0]);
                    for (int index = 1; index < searchWords.Length; index++)
                    {
                        allFileWordsSearch += Criteria.Contains(FileLeafRef, "Text", searchWords[index]);
                    }

                    search = iamFolder * allFileWordsSearch;
                }
                else if (xiQueryType == ListItemQueryType.All)
                {
                    // file search
                    Expression allFileWordsSearch = Criteria.Contains(FileLeafRef, "Text", searchWords[0]);
                    for (int index = 1; index < searchWords.Length; index++)
                    {
                        allFileWordsSearch += Criteria.Contains(FileLeafRef, "Text", searchWords[index]);
                    }

                    search = allFileWordsSearch;

                    // title search
                    Expression allTitleWordsSearch = Criteria.Contains(Title, "Text", searchWords[0]);
                    for (int index = 1; index < searchWords.Length; index++)
                    {
                        allTitleWordsSearch += Criteria.Contains(Title, "Text", searchWords[index]);
                    }

                    search += allTitleWordsSearch;
                }
                else
                {
                    // A query type equal to none of the four members checked gives no condition
                    // and an empty query.
                    search = null;
                }
            }

            if (search != null)
            {
                // GetCamlQuery renders the combined expression as the CAML text stored in
                // SPQuery.Query.
                query = search.GetCamlQuery();
            }

            return query;
        }

        // ******************************************************************
        public static SPQuery BuildListItemQuery(SPListItem xiListItem)
        {
            SPQuery spQuery = null;

            try
            {
                var filterTitle    = string.Empty;
                var filterFileName = string.Empty;

                // The Title and Name getters can throw; each failure leaves its filter value
                // empty.
                try
                {
                    filterTitle = xiListItem.Title;
                }
                catch 
                {
                }

                try
                {
                    filterFileName = xiListItem.Name;
                }
                catch
                {
                }

                string fieldName     = string.Empty;
                string fieldValue    = string.Empty;
                string fileValueType = string.Empty;
                bool   isNotDocument = true;

                // Documents and folders with a name match on FileLeafRef alone. Any other item
                // matches on Title, when present, plus the exact Created time.
                if ((IsDocument(xiListItem) || IsFolder(xiListItem)) && !string.IsNullOrEmpty(filterFileName))
                {
                    fieldName     = "FileLeafRef";
                    fieldValue    = filterFileName;
                    fileValueType = "Type=\"Text\"";
                    isNotDocument = false;
                }
                else
                {
                    if (!string.IsNullOrEmpty(filterTitle))
                    {
                        fieldName     = "Title";
                        fieldValue    = filterTitle;
                        fileValueType = "Type=\"Text\"";
                        isNotDocument = true;
                    }
                    else
                    {
                        // An item with no usable title or file name is matched on Created alone.
                        isNotDocument = true;
                    }
                }

                var queryBuilder = new StringBuilder();
                queryBuilder.AppendFormat("<Where>");
                if (!string.IsNullOrEmpty(fieldName) && !string.IsNullOrEmpty(fieldValue) && !string.IsNullOrEmpty(fileValueType))
                {
                    // And is opened only when a Title condition and the Created condition both
                    // follow, so it always wraps exactly two Eq elements.
                    if (isNotDocument)
                    {
                        queryBuilder.AppendFormat("    <And>");
                    }
                }
                if (!string.IsNullOrEmpty(fieldName) && !string.IsNullOrEmpty(fieldValue) && !string.IsNullOrEmpty(fileValueType))
                {
                    queryBuilder.AppendFormat("        <Eq>");
                    queryBuilder.AppendFormat("            <FieldRef Name=\"{0}\"/>", fieldName);
                    // SecurityElement.Escape replaces XML special characters, so a name such as
                    // A&B keeps the CAML well formed.
                    queryBuilder.AppendFormat("            <Value {0}>{1}</Value>", fileValueType, System.Security.SecurityElement.Escape(fieldValue));
                    queryBuilder.AppendFormat("        </Eq>");
                }

                if (isNotDocument)
                {
                    // Without a Created field the value is DateTime.MinValue. IncludeTimeValue
                    // makes the match compare the time as well as the date.
                    string createdDate = SPUtility.CreateISO8601DateTimeFromSystemDateTime(xiListItem.Fields.Contains(SPBuiltInFieldId.Created) ? (DateTime)xiListItem["Created"] : DateTime.MinValue);
                    queryBuilder.AppendFormat("        <Eq>");
                    queryBuilder.AppendFormat("            <FieldRef Name=\"Created\"/>");
                    queryBuilder.AppendFormat("            <Value Type=\"DateTime\" IncludeTimeValue=\"True\">{0}</Value>", createdDate);
                    queryBuilder.AppendFormat("        </Eq>");
                }

                if (!string.IsNullOrEmpty(fieldName) && !string.IsNullOrEmpty(fieldValue) && !string.IsNullOrEmpty(fileValueType))
                {
                    if (isNotDocument)
                    {
                        queryBuilder.AppendFormat("    </And>");
                    }
                }
                queryBuilder.AppendFormat("</Where>");

                // RecursiveAll makes the query search every folder of the list;
                // GetCorrelatedListItem checks the parent path itself.
                spQuery = new SPQuery
                              {
                                  ViewAttributes = "Scope=\"RecursiveAll\" ModerationType=\"Moderator\"",
                                  Query = queryBuilder.ToString()
                              };
            }
            catch (Exception e)
            {
                // Logs with the item title and URL, then rethrows. GetListItemTitle swallows its
                // own errors, so it cannot mask the original exception.
                Singleton<Logger>.Instance.LogException(e, string.Format("Unable to build query for list item [{0}:{1}].", GetListItemTitle(xiListItem), xiListItem.Url));

                throw;
            }

            return spQuery;
        }

        // ******************************************************************
        private static string BuildViewFieldsQuery(params string[] xiFieldNames)
        {
            var builder = new StringBuilder();

            foreach (string fieldName in xiFieldNames)
            {
                // The S specifier has no effect on a string argument, because string is not
                // IFormattable. Each name becomes one FieldRef element.
                builder.AppendFormat("<FieldRef Name='{0:S}'/>", fieldName);
            }

            return builder.ToString();
        }
        
        // ******************************************************************
        public static SPWeb QueryWebSite(SPContentDatabase xiContentDatabase, Guid xiWebSiteId)
        {
            // Walks every site collection of the database, and every web in each, until the id
            // matches; null when none does.
            SPWeb result = null;
            foreach (SPSite siteCollection in xiContentDatabase.Sites)
            {
                // True once the web is found; from then on neither the web nor its site collection
                // is disposed.
                bool siteClosed = false;
                try
                {
                    foreach (SPWeb web in siteCollection.AllWebs)
                    {
                        try
                        {
                            if (web.ID == xiWebSiteId)
                            {
                                result = web;
                                siteClosed = true;
                                break;
                            }
                        }
                        finally
                        {
                            // Non-matching webs are disposed at once. The matched web stays open,
                            // and the caller must dispose it.
                            if (!siteClosed)
                            {
                                web.Dispose();
                            }
                        }
                    }
                }
                finally
                {
                    if (!siteClosed)
                    {
                        // Non-matching site collections are disposed. The one holding the matched
                        // web stays open, and the caller owns both objects.
                        siteCollection.Dispose();
                    }
                }

                if (siteClosed)
                {
                    break;
                }
            }

            return result;
        }

        // ******************************************************************
        public static bool RunJobSiteDeletion(SPWebApplication xiWebApplication)
        {
            // Throws InvalidOperationException when the timer service is not running, before any
            // job is looked up.
            if (!IsTimerServiceRunning())
            {
                throw new InvalidOperationException("SharePoint Timer Service is not running.");
            }

            // Starts true, so a web application without a job named job-site-deletion reports
            // success without running anything.
            var result = true;
            SPJobDefinitionCollection jobDefinitions = xiWebApplication.JobDefinitions;

            try
            {
                SPJobDefinition job = jobDefinitions.FirstOrDefault(j => j.Name.Equals("job-site-deletion"));
                if (job != null)
                {
                    // Recorded before RunNow, so only history entries of this run, which start
                    // later, are picked up.
                    DateTime startTime = DateTime.Now.ToUniversalTime();
                    job.RunNow();

                    // Waiting job result
                    SPJobHistory jobHistory = null;
                    var doneEvent = new AutoResetEvent(false);
                    bool waitForJobHistory = true;
                    // A thread-pool worker polls the history once per second and sets doneEvent on
                    // a hit or a read error, while the calling thread only waits.
                    ThreadPool.QueueUserWorkItem(xiObject =>
                                                 {
                                                     while (waitForJobHistory)
                                                     {
                                                         Thread.Sleep(TimeSpan.FromSeconds(1));
                                                         // SingleOrDefault throws if two history entries for
                                                         // this job start after startTime. An error here is
                                                         // logged on the worker thread and ends the wait with
                                                         // no history, which counts as failure.
                                                         try
                                                         {
                                                             jobHistory = xiWebApplication.JobHistoryEntries.SingleOrDefault(
                                                                 h => h.JobDefinitionId == job.Id && h.StartTime > startTime);
                                                         }
                                                         catch (Exception e)
                                                         {
                                                             Singleton<Logger>.Instance.LogException(e, string.Format("Reading the Gradual Delete Job history has failed, WebApplication Url: {0}", xiWebApplication.Name));
                                                             doneEvent.Set();
                                                             break;
                                                         }
                                                         if (jobHistory != null)
                                                         {
                                                             doneEvent.Set();
                                                             break;
                                                         }
                                                     }
                                                 });

                    // Waits at most five minutes. Clearing the flag then stops the worker at its
                    // next check, and a job without history by that point counts as failed.
                    doneEvent.WaitOne(TimeSpan.FromMinutes(5));
                    waitForJobHistory = false;

                    // True only if a history entry was found and its status is Succeeded.
                    result = jobHistory != null && jobHistory.Status == SPRunningJobStatus.Succeeded;
                    if (!result)
                    {
                        Singleton<Logger>.Instance.LogWarning(string.Format("Gradual Delete Job has failed to run with status {0}, WebApplication Url: {1}", jobHistory != null ? jobHistory.Status.ToString() : "UNKNOWN", xiWebApplication.Name));
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged, not rethrown. The method returns whatever result held, which
                // is true if the failure came before the job ran.
                Singleton<Logger>.Instance.LogException(e, string.Format("Gradual Delete Job has failed, WebApplication Url: {0}", xiWebApplication.Name));
            }

            return result;
        }

        // ******************************************************************
        public static bool IsTimerServiceRunning()
        {
            var result = false;
            try
            {
                // SPTimerV4 is the service name checked. The controller is disposed right after
                // Status is read.
                using (var serviceController = new ServiceController("SPTimerV4"))
                {
                    result = serviceController.Status == ServiceControllerStatus.Running;
                }
                if (!result)
                {
                    Singleton<Logger>.Instance.LogTrace(string.Format("SharePoint Timer Service {0} is not running.", "SPTimerV4"));
                }
            }
            catch (Exception e)
            {
                // Reading Status of a service that is not installed throws; this is logged and
                // false is returned.
                Singleton<Logger>.Instance.LogException(e, string.Format("SharePoint Timer Service {0} is not installed.", "SPTimerV4"));
            }

            return result;
        }

        // ******************************************************************
        public static IList<Guid> GetDeletedSiteCollection(SPWebApplication xiTargetWebApplication, SPSite xiSourceSiteCollection)
        {
            // Holds at most one entry per content database, because ExecuteScalar reads only the
            // first column of the first row.
            IList<Guid> resultList = new List<Guid>();
            foreach (SPContentDatabase contentDatabase in xiTargetWebApplication.ContentDatabases)
            {
                SqlConnection conn = null;
                try
                {
                    try
                    {
                        // Connects straight to each content database's SQL server with that
                        // database's own connection string.
                        string connectionString = contentDatabase.DatabaseConnectionString;
                        conn = new SqlConnection(connectionString);
                        conn.Open();
                        if (conn.State == ConnectionState.Open)
                        {
                            var queryBuilder = new StringBuilder();
                            // Selects sites whose root web id equals the source site's root web id
                            // and whose Deleted flag is 1. The id is passed as a parameter, not
                            // concatenated into the text.
                            queryBuilder.Append("SELECT [Id] from [AllSites] WHERE [RootWebId]=@RootWebId AND [Deleted]=1");
                            using (var queryCommand = new SqlCommand())
                            {
                                queryCommand.CommandText = queryBuilder.ToString();
                                queryCommand.Connection  = conn;
                                queryCommand.CommandType = CommandType.Text;
                                queryCommand.Parameters.AddWithValue("@RootWebId", xiSourceSiteCollection.RootWeb.ID);

                                object scalar = queryCommand.ExecuteScalar();
                                // No matching row gives null, and nothing is added.
                                if (scalar != null)
                                {
                                    resultList.Add((Guid)scalar);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Singleton<Logger>.Instance.LogException(e, string.Format("Unable to retrieve information about deleted Site Collections {0}.",xiSourceSiteCollection.RootWeb != null && !string.IsNullOrEmpty(xiSourceSiteCollection.RootWeb.Url) ? xiSourceSiteCollection.RootWeb.Url : string.Empty));

                        // Rethrown after logging, so one failing database ends the whole scan.
                        throw;
                    }
                }
                finally
                {
                    // Dispose closes an open or broken connection and returns it to the pool.
                    if (conn != null)
                    {
                        conn.Dispose();
                        conn = null;
                    }
                }
            }

            return resultList;

        }

        // ******************************************************************
        public static void ThrowFaultException(Exception xiException, string xiMessage = "")
        {
            // Wraps the message and exception in SharePointExceptionData as the detail of a WCF
            // fault, logs the exception, then throws, so the method never returns normally.
            var fe = new FaultException<SharePointExceptionData>(new SharePointExceptionData(xiMessage, xiException));

            Singleton<Logger>.Instance.LogException(xiException, xiMessage);

            throw fe;
        }

        // ******************************************************************
        public static void ThrowFaultException(string xiMessage = "")
        {
            // Throws the same kind of fault without an inner exception and without logging.
            var fe = new FaultException<SharePointExceptionData>(new SharePointExceptionData(xiMessage));

            throw fe;
        }
    }
}
