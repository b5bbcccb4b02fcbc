/*
 * Exposes a WCF service that lets clients browse a SharePoint content database chosen by
 * connection string, check and validate restore targets in the SharePoint instance, and restore
 * site collections, web sites, lists, list items or document versions from that database. A client
 * first calls SetConnectionString. The accepted string is kept in fields of the single service
 * instance and passed to the DatabaseContentBrowser, InstanceContentBrowser and RecoveryManager
 * helpers by the later calls that need it. Each operation checks its arguments, delegates to one
 * helper and hands caught exceptions to DomainHelper.ThrowFaultException, choosing the message by
 * exception type. A SharePoint error with code 0x80131600 during a restore is logged and reported
 * as CompletedWithWarnings instead of a fault, while SaveFilesToDisk logs every failure and
 * returns a TaskResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;

using ObteZo.Framework;
using ObteZo.SharePoint.Contract.Data;
using ObteZo.SharePoint.Resources;
using ObteZo.SharePoint.Service.Helpers;

namespace ObteZo.SharePoint.Service {
  #region RecoveryService class Definition

  /// <summary>
  /// One instance serves every client (InstanceContextMode.Single) and may run several calls at
  /// once (ConcurrencyMode.Multiple). The three fields below therefore hold one connection string,
  /// one alien flag and one session id shared by all callers until the next SetConnectionString.
  /// Setting MaxItemsInObjectGraph to Int32.MaxValue lifts the serializer's object-count limit, so
  /// large arrays of sites, lists or items can go back in one reply.
  /// </summary>
  [ServiceBehavior( InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = Int32.MaxValue )]
  public class RecoveryService : Contract.ServiceContracts.IContentDatabaseBrowser, Contract.ServiceContracts.ISharePointBrowser, Contract.ServiceContracts.ISharePointRecovery {
    #region Members

    /// <summary>
    /// Written only by SetConnectionString: either the accepted string or empty when
    /// DomainHelper.GetWebApplication found no web application for it. It starts as null. The
    /// browse methods treat null and empty alike and return defaults without querying, while the
    /// restore and target methods pass it on as is.
    /// </summary>
    private string m_ConnectionString;
    /// <summary>
    /// Out value of DomainHelper.GetWebApplication from the last SetConnectionString call. It is
    /// stored even when the string is rejected, and it is only echoed back in that call's result.
    /// </summary>
    private bool m_AlienDatabase;
    /// <summary>
    /// A fresh Guid for each accepted connection string, or Guid.Empty when none is accepted. This
    /// class only returns it to the caller and reads it nowhere else.
    /// </summary>
    private Guid m_SessionId;

    #endregion Members

    #region ISharePointRecovery Methods

    /// <summary>
    /// Restores one site collection from the selected content database to targetUrl through
    /// RecoveryManager. An empty Guid or a null URL is turned into a fault before any work starts.
    /// An empty string for targetUrl is let through.
    /// </summary>
    public TaskResult RestoreSiteCollection( Guid sourceSiteCollectionId, string targetUrl ) {
      if ( sourceSiteCollectionId == Guid.Empty ) {
        DomainHelper.ThrowFaultException( string.Format( MessageResource.ArgumentNullException_1, "sourceSiteCollection" ) );
      }

      if ( targetUrl == null ) {
        DomainHelper.ThrowFaultException( string.Format( MessageResource.ArgumentNullException_1, "targetWebApplicationUrl" ) );
      }

      // Starts as Error, so any path that leaves the try without reaching the Completed
      // assignment, and without an exception escaping, reports Error.
      TaskResult result = TaskResult.Error;
      try {
        RecoveryManager.RestoreSiteCollectionFromContentDatabase( m_ConnectionString, sourceSiteCollectionId, targetUrl );
        result = TaskResult.Completed;
      }
      catch ( KeyNotFoundException ex ) {
        // KeyNotFoundException and FormatException are reported as a malformed connection string
        // and quote m_ConnectionString. These clauses and the ArgumentException one must stay
        // ahead of the catch-all Exception clause, because C# rejects a specific catch placed
        // after a more general one.
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
      }
      catch ( FormatException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
      }
      catch ( ArgumentException ex ) {
        // The ArgumentException's parameter name, source and message are all carried into the
        // fault text.
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
      }
      catch ( Microsoft.SharePoint.SPException ex ) {
        // Convert.ToInt32 with base 16 accepts the 0x prefix and, because the top bit is set,
        // yields a negative Int32 (-2146232832), which is how this HRESULT appears in
        // SPException.ErrorCode.
        if ( ex.ErrorCode == Convert.ToInt32( "0x80131600", 16 ) ) //Site content cannot be restored because BLOB storage is enabled for your site. Contact your server administrator.
        {
          // The BLOB storage case is logged with the upper-cased site collection id and the target
          // URL, and the method then returns normally instead of faulting.
          Singleton<Logger>.Instance.LogException( ex, new object[] { string.Format( "Restoring Site Collection [{0}] into Web Application [{1}] failed. {2}",
                                                          sourceSiteCollectionId.ToString().ToUpper(), targetUrl, MessageResource.ErrorMessageFailureDueToBLOBStorage ) } );
          // Reported as a warning, so the caller can tell this case apart from both success and a
          // fault.
          result = TaskResult.CompletedWithWarnings;
        }
        else {
          // Any other SharePoint error becomes a fault built from the exception alone, with no
          // extra message.
          DomainHelper.ThrowFaultException( ex );
        }
      }
      catch ( Exception ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      return result;
    }

    /// <summary>
    /// Same flow as RestoreSiteCollection, for a single web site. Both arguments are checked,
    /// RecoveryManager does the restore, and exceptions map to faults the same way.
    /// </summary>
    public TaskResult RestoreWebSite( Guid sourceWeSiteId, string targetUrl ) {
      if ( sourceWeSiteId == Guid.Empty ) {
        DomainHelper.ThrowFaultException( string.Format( MessageResource.ArgumentNullException_1, "sourceWeSiteId" ) );
      }

      if ( targetUrl == null ) {
        DomainHelper.ThrowFaultException( string.Format( MessageResource.ArgumentNullException_1, "targetWebSiteId" ) );
      }
      TaskResult result = TaskResult.Error;
      try {
        RecoveryManager.RestoreWebSiteFromContentDatabase( m_ConnectionString, sourceWeSiteId, targetUrl );
        result = TaskResult.Completed;
      }
      catch ( KeyNotFoundException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
      }
      catch ( FormatException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
      }
      catch ( ArgumentException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
      }
      catch ( Microsoft.SharePoint.SPException ex ) {
        if ( ex.ErrorCode == Convert.ToInt32( "0x80131600", 16 ) ) //Site content cannot be restored because BLOB storage is enabled for your site. Contact your server administrator.
        {
          // The log text here names only the web site id, not the target URL.
          Singleton<Logger>.Instance.LogException( ex, new object[] { string.Format( "Restoring Web Site [{0}] failed. {1}", sourceWeSiteId.ToString().ToUpper(), MessageResource.ErrorMessageFailureDueToBLOBStorage ) } );
          result = TaskResult.CompletedWithWarnings;
        }
        else {
          DomainHelper.ThrowFaultException( ex );
        }
      }
      catch ( Exception ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      return result;
    }

    /// <summary>
    /// Restores one list identified by its own id together with its parent web site id. The web
    /// site id is checked first, so when both are empty the fault names sourceWeSiteId. Only the
    /// two Guids are validated, and targetWebSiteUrl goes to RecoveryManager as given.
    /// </summary>
    public TaskResult RestoreList( Guid sourceListId, Guid sourceWeSiteId, string targetWebSiteUrl ) {
      if ( sourceWeSiteId == Guid.Empty ) {
        DomainHelper.ThrowFaultException( string.Format( MessageResource.ArgumentNullException_1, "sourceWeSiteId" ) );
      }

      if ( sourceListId == Guid.Empty ) {
        DomainHelper.ThrowFaultException( string.Format( MessageResource.ArgumentNullException_1, "sourceListId" ) );
      }

      TaskResult result = TaskResult.Error;
      try {
        RecoveryManager.RestoreListFromContentDatabase( m_ConnectionString, sourceListId, sourceWeSiteId, targetWebSiteUrl );
        result = TaskResult.Completed;
      }
      catch ( KeyNotFoundException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
      }
      catch ( FormatException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
      }
      catch ( ArgumentException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
      }
      catch ( Microsoft.SharePoint.SPException ex ) {
        if ( ex.ErrorCode == Convert.ToInt32( "0x80131600", 16 ) ) //Site content cannot be restored because BLOB storage is enabled for your site. Contact your server administrator.
        {
          // Both ids are upper-cased in the log entry, with the target URL after a colon following
          // the web site id.
          Singleton<Logger>.Instance.LogException( ex, new object[] { string.Format( "Restoring List [{0}] into [{1}:{2}] failed. {3}",
                                                          sourceListId.ToString().ToUpper(), sourceWeSiteId.ToString().ToUpper(), targetWebSiteUrl, MessageResource.ErrorMessageFailureDueToBLOBStorage) } );
          result = TaskResult.CompletedWithWarnings;
        }
        else {
          DomainHelper.ThrowFaultException( ex );
        }
      }
      catch ( Exception ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      return result;
    }

    /// <summary>
    /// Restores a single list item. Ids are checked from the outer container inward (web site, then
    /// list, then item), and that order decides which name appears in the fault when several are
    /// empty.
    /// </summary>
    public TaskResult RestoreListItem( Guid sourceListItemId, Guid sourceListId, Guid sourceWeSiteId, string targetWebSiteUrl ) {
      if ( sourceWeSiteId == Guid.Empty ) {
        DomainHelper.ThrowFaultException( string.Format( MessageResource.ArgumentNullException_1, "sourceWeSiteId" ) );
      }

      if ( sourceListId == Guid.Empty ) {
        DomainHelper.ThrowFaultException( string.Format( MessageResource.ArgumentNullException_1, "sourceListId" ) );
      }

      if ( sourceListItemId == Guid.Empty ) {
        DomainHelper.ThrowFaultException( string.Format( MessageResource.ArgumentNullException_1, "sourceListItemId" ) );
      }

      TaskResult result = TaskResult.Error;
      try {
        // The ids are passed in item, list, web site order, the reverse of the validation order
        // above.
        RecoveryManager.RestoreListItemFromContentDatabase( m_ConnectionString, sourceListItemId, sourceListId, sourceWeSiteId, targetWebSiteUrl );
        result = TaskResult.Completed;
      }
      catch ( KeyNotFoundException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
      }
      catch ( FormatException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
      }
      catch ( ArgumentException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
      }
      catch ( Microsoft.SharePoint.SPException ex ) {
        if ( ex.ErrorCode == Convert.ToInt32( "0x80131600", 16 ) ) //Site content cannot be restored because BLOB storage is enabled for your site. Contact your server administrator.
        {
          Singleton<Logger>.Instance.LogException( ex, new object[] { string.Format( "Restoring List Item [{0}] into [{1}:{2}] failed. {3}",
                                                          sourceListItemId.ToString().ToUpper(), sourceWeSiteId.ToString().ToUpper(), targetWebSiteUrl, MessageResource.ErrorMessageFailureDueToBLOBStorage) } );
          result = TaskResult.CompletedWithWarnings;
        }
        else {
          DomainHelper.ThrowFaultException( ex );
        }
      }
      catch ( System.IO.IOException ex ) {
        // IOException has its own clause but is handled exactly like the catch-all below it.
        DomainHelper.ThrowFaultException( ex );
      }
      catch ( Exception ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      return result;
    }

    /// <summary>
    /// Asks RecoveryManager whether the given site collection URLs exist. The content database
    /// connection string is not passed to it. Only a null array is rejected, and an empty array is
    /// passed through.
    /// </summary>
    public bool CheckExistSiteCollection( string[] siteCollectionUrls ) {
      if ( siteCollectionUrls == null ) {
        DomainHelper.ThrowFaultException( string.Format( MessageResource.ArgumentNullException_1, "siteCollectionUrl" ) );
      }

      bool exists = false;
      try {
        exists = RecoveryManager.CheckExistLiveSiteCollection( siteCollectionUrls );
      }
      catch ( KeyNotFoundException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
      }
      catch ( FormatException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
      }
      catch ( ArgumentException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
      }
      catch ( Microsoft.SharePoint.SPException ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      catch ( System.IO.IOException ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      catch ( Exception ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      return exists;
    }
    /// <summary>
    /// Validates a batch of target requests through RecoveryManager. ToArray enumerates the whole
    /// returned sequence inside the try, so errors raised during enumeration are mapped like the
    /// others.
    /// </summary>
    public ValidateTargetResult[] ValidateTargetSiteCollections( ValidateTargetRequest[] validateTargetRequests) {
      if( validateTargetRequests == null ) {
        DomainHelper.ThrowFaultException( string.Format( MessageResource.ArgumentNullException_1, "siteCollectionUrl" ) );
      }                  
      // Stays null when the validation call does not finish, unlike the empty-array defaults of
      // some browse methods.
      ValidateTargetResult[] results = null;
      try {
        results = RecoveryManager.ValidateTargetSiteCollections( validateTargetRequests ).ToArray() ;
      }
      catch ( KeyNotFoundException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
      }
      catch ( FormatException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
      }
      catch ( ArgumentException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
      }
      catch ( Microsoft.SharePoint.SPException ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      catch ( System.IO.IOException ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      catch ( Exception ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      return results;
    }
    /// <summary>
    /// Web site counterpart of CheckExistSiteCollection. The URL array goes unchanged to
    /// RecoveryManager.CheckExistLiveWebSite, and its single bool is returned.
    /// </summary>
    public bool CheckExistWebSite( string[] websiteUrls ) {
      if ( websiteUrls == null ) {
        DomainHelper.ThrowFaultException( string.Format( MessageResource.ArgumentNullException_1, "websiteUrls" ) );
      }

      bool exists = false;
      try {
        exists = RecoveryManager.CheckExistLiveWebSite( websiteUrls );
      }
      catch ( KeyNotFoundException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
      }
      catch ( FormatException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
      }
      catch ( ArgumentException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
      }
      catch ( Microsoft.SharePoint.SPException ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      catch ( System.IO.IOException ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      catch ( Exception ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      return exists;
    }

    /// <summary>
    /// One bool comes back for the whole array of list URLs; RecoveryManager decides how the
    /// individual URLs combine into it.
    /// </summary>
    public bool CheckExistList( string[] listUrls ) {
      if ( listUrls == null ) {
        DomainHelper.ThrowFaultException( string.Format( MessageResource.ArgumentNullException_1, "listItemUrls" ) );
      }

      bool exists = false;
      try {
        exists = RecoveryManager.CheckExistLiveList( listUrls );
      }
      catch ( KeyNotFoundException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
      }
      catch ( FormatException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
      }
      catch ( ArgumentException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
      }
      catch ( Microsoft.SharePoint.SPException ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      catch ( System.IO.IOException ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      catch ( Exception ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      return exists;
    }

    /// <summary>
    /// Unlike the other existence checks, list items are described by TaskRequest objects, and the
    /// content database connection string is passed along with them.
    /// </summary>
    public bool CheckExistListItem( TaskRequest[] taskRequests ) {
      if ( taskRequests == null ) {
        DomainHelper.ThrowFaultException( string.Format( MessageResource.ArgumentNullException_1, "listItemUrls" ) );
      }

      bool exists = false;
      try {
        exists = RecoveryManager.CheckExistLiveListItem( taskRequests, m_ConnectionString );
      }
      catch ( KeyNotFoundException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
      }
      catch ( FormatException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
      }
      catch ( ArgumentException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
      }
      catch ( Microsoft.SharePoint.SPException ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      catch ( System.IO.IOException ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      catch ( Exception ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      return exists;
    }

    /// <summary>
    /// Writes one document version from the content database into a folder on disk. All four
    /// arguments are required, and empty strings are rejected as well as null. After validation no
    /// exception becomes a fault: every failure is logged and reported through the returned
    /// TaskResult.
    /// </summary>
    public TaskResult SaveFilesToDisk( Guid xiWeSiteId, string xiListItemUrl, string xiFolder, string xiVersionLabel ) {
      if ( xiWeSiteId == Guid.Empty ) {
        DomainHelper.ThrowFaultException( string.Format( MessageResource.ArgumentNullException_1, "sourceWeSiteId" ) );
      }

      if ( string.IsNullOrEmpty( xiListItemUrl ) ) {
        DomainHelper.ThrowFaultException( string.Format( MessageResource.ArgumentNullException_1, "sourceListId" ) );
      }

      if ( string.IsNullOrEmpty( xiFolder ) ) {
        DomainHelper.ThrowFaultException( string.Format( MessageResource.ArgumentNullException_1, "folder" ) );
      }

      if ( string.IsNullOrEmpty( xiVersionLabel ) ) {
        DomainHelper.ThrowFaultException( string.Format( MessageResource.ArgumentNullException_1, "versionLabel" ) );
      }

      // Each path through the try and its catches overwrites this value before the method returns.
      TaskResult result = TaskResult.CompletedWithWarnings;
      try {
        RecoveryManager.SaveFilesToDiskFromContentDatabase( m_ConnectionString, xiWeSiteId, xiListItemUrl, xiFolder, xiVersionLabel );
        result = TaskResult.Completed;
      }
      catch ( Microsoft.SharePoint.SPException ex ) {
        // Same BLOB storage code as in the restore methods: the failure is logged with the BLOB
        // storage message and returned as CompletedWithWarnings.
        if ( ex.ErrorCode == Convert.ToInt32( "0x80131600", 16 ) ) //Site content cannot be restored because BLOB storage is enabled for your site. Contact your server administrator.
        {
          Singleton<Logger>.Instance.LogException( ex, new object[] { string.Format( "Restoring Document [{0}] to disk, version {1} failed. {2}",
                                                          xiListItemUrl.ToUpper(), xiVersionLabel, MessageResource.ErrorMessageFailureDueToBLOBStorage ) } );
          result = TaskResult.CompletedWithWarnings;
        }
        else {
          // Other SharePoint errors are logged with the upper-cased URL and version label and
          // returned as Error rather than raised as faults.
          Singleton<Logger>.Instance.LogException( ex, new object[] { string.Format( "Restoring Document [{0}] to disk, version {1} failed.",
                                                          xiListItemUrl.ToUpper(), xiVersionLabel ) } );
          result = TaskResult.Error;
        }
      }      
      catch ( Exception ex ) {
        // The catch-all, including IOException, logs the same text and also returns Error.
        Singleton<Logger>.Instance.LogException( ex, new object[] { string.Format( "Restoring Document [{0}] to disk, version {1} failed.",
                                                          xiListItemUrl.ToUpper(), xiVersionLabel ) } );
        result = TaskResult.Error;
      }
      return result;
    }

    #endregion ISharePointRecovery Methods

    #region IContentDatabaseBrowser Methods

    /// <summary>
    /// Selects the content database for the whole service. DomainHelper.GetWebApplication resolves
    /// the string to a web application and reports whether the database is alien. A null web
    /// application leaves an empty connection string, so the browse methods return empty results
    /// until a later call succeeds. The previous selection is replaced on every call, even when the
    /// new string is rejected.
    /// </summary>
    public SetConnectionStringResult SetConnectionString( string xiConnectionString ) {
      bool alien;
      Microsoft.SharePoint.Administration.SPWebApplication webapp = DomainHelper.GetWebApplication( xiConnectionString, out alien );
      m_ConnectionString = ( webapp == null ) ? string.Empty : xiConnectionString;
      m_AlienDatabase = alien;
      // A new session Guid is issued on each accepted call, so calling twice with the same string
      // yields two different ids. A rejected string, or an empty or null one, gives Guid.Empty.
      m_SessionId = string.IsNullOrEmpty( m_ConnectionString ) ? Guid.Empty : Guid.NewGuid();
      // The result is built from the fields just written, not from the local values.
      return new SetConnectionStringResult() { SessionId = m_SessionId, AlienDatabase = m_AlienDatabase };
    }

    /// <summary>
    /// Passes the operation id to DatabaseContentBrowser.QueryCancelOperation. It neither uses nor
    /// checks the connection string, and it returns nothing to confirm the cancellation.
    /// </summary>
    public void CancelOperation( Guid xiOperationId ) {
      DatabaseContentBrowser.QueryCancelOperation( xiOperationId );
    }

    #endregion IContentDatabaseBrowser Methods

    #region ISharePointBrowser Methods

    #region Database Backup Content Methods

    /// <summary>
    /// Lists the site collections in the selected content database. Without an accepted connection
    /// string no query runs. The result is an empty array rather than null, which also holds when
    /// the browser returns null.
    /// </summary>
    public SiteCollection[] GetSiteCollections() {
      SiteCollection[] siteCollections = null;
      if ( !string.IsNullOrEmpty( m_ConnectionString ) ) {
        try {
          siteCollections = DatabaseContentBrowser.GetSiteCollectionsFromContentDatabase( m_ConnectionString );
          // The trace counts a null result as 0.
          Singleton<Logger>.Instance.LogTrace( string.Format( "Retrieved {0} Site Collections.", ( siteCollections != null ) ? siteCollections.Length : 0 ) );
        }
        catch ( KeyNotFoundException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( FormatException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( ArgumentException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
        }
        catch ( Microsoft.SharePoint.SPException ex ) {
          DomainHelper.ThrowFaultException( ex );
        }
        catch ( Exception ex ) {
          DomainHelper.ThrowFaultException( ex );
        }
      }
      return siteCollections ?? new SiteCollection[] { };
    }

    /// <summary>
    /// Returns origin parent info for the requested site collection ids. Unlike GetSiteCollections,
    /// this method returns null, not an empty array, when no connection string is set or the
    /// browser returns null.
    /// </summary>
    public OriginParentInfo[] GetSiteCollectionOriginParentInfo( Guid[] siteCollectionIds ) {
      OriginParentInfo[] siteCollectionOriginInfo = null;
      if ( !string.IsNullOrEmpty( m_ConnectionString ) ) {
        try {
          siteCollectionOriginInfo = DatabaseContentBrowser.GetSiteCollectionOriginParentInfo( m_ConnectionString, siteCollectionIds );
          // siteCollectionIds.Length is read inside the try, so a null id array reaching this line
          // raises NullReferenceException, which the final catch turns into a fault.
          Singleton<Logger>.Instance.LogTrace( string.Format( "Retrieved {0} of {1} Site Collections' Origin Parent Info.", 
            ( siteCollectionOriginInfo != null ) ? siteCollectionOriginInfo.Length : 0, siteCollectionIds.Length ) );
        }
        catch ( KeyNotFoundException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( FormatException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( ArgumentException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
        }
        catch ( Microsoft.SharePoint.SPException ex ) {
          DomainHelper.ThrowFaultException( ex );
        }
        catch ( Exception ex ) {
          DomainHelper.ThrowFaultException( ex );
        }
      }
      return siteCollectionOriginInfo;
    }

    /// <summary>
    /// Lists the web sites under one site collection. The parent id is not validated here, and a
    /// missing connection string or a null result gives an empty array.
    /// </summary>
    public WebSite[] GetWebSites( Guid xiParentSiteCollectionId ) {
      WebSite[] webSites = null;

      if ( !string.IsNullOrEmpty( m_ConnectionString ) ) {
        try {
          webSites = DatabaseContentBrowser.GetWebSitesFromContentDatabase( m_ConnectionString, xiParentSiteCollectionId );
          Singleton<Logger>.Instance.LogTrace( string.Format( "Retrieved {0} Web Sites.", ( webSites != null ) ? webSites.Length : 0 ) );
        }
        catch ( KeyNotFoundException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( FormatException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( ArgumentException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
        }
        catch ( Microsoft.SharePoint.SPException ex ) {
          DomainHelper.ThrowFaultException( ex );
        }
        catch ( Exception ex ) {
          DomainHelper.ThrowFaultException( ex );
        }
      }
      return webSites ?? new WebSite[] { };
    }

    public OriginParentInfo[] GetWebSiteOriginParentInfo( Guid[] webSiteIds ) {
      // Starting from an empty array means a missing connection string returns empty. A null from
      // the browser replaces this value and is returned as null.
      OriginParentInfo[] webSitesOriginInfo = new OriginParentInfo[] { };
      if ( !string.IsNullOrEmpty( m_ConnectionString ) ) {
        try {
          webSitesOriginInfo = DatabaseContentBrowser.GetWebSiteOriginParentInfo( m_ConnectionString, webSiteIds );
          Singleton<Logger>.Instance.LogTrace( string.Format( "Retrieved {0} of {1} Web Sites' Origin Parent Info.", (webSitesOriginInfo != null) ? webSitesOriginInfo.Length : 0, webSiteIds.Length ) );
        }
        catch ( KeyNotFoundException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( FormatException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( ArgumentException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
        }
        catch ( Microsoft.SharePoint.SPException ex ) {
          DomainHelper.ThrowFaultException( ex );
        }
        catch ( Exception ex ) {
          DomainHelper.ThrowFaultException( ex );
        }
      }
      return webSitesOriginInfo;
    }


    /// <summary>
    /// Returns one web site's lists as the string produced by DomainHelper.SerializeObject instead
    /// of as an array. xiIsLibraryOrListOnly, null included, is passed through unchanged. Without a
    /// connection string the result is the empty string.
    /// </summary>
    public string GetLists( Guid xiParentWebId, bool? xiIsLibraryOrListOnly ) {
      string lists = string.Empty;
      if ( !string.IsNullOrEmpty( m_ConnectionString ) ) {
        try {
          List[] arrlists = DatabaseContentBrowser.GetListsFromContentDatabase( m_ConnectionString, xiParentWebId, xiIsLibraryOrListOnly );
          // Serialization runs inside the try, so its failures are mapped to faults in the same
          // way as query failures.
          lists = DomainHelper.SerializeObject<List[]>( arrlists );
          Singleton<Logger>.Instance.LogTrace( string.Format( "Retrieved {0} Lists.", ( arrlists != null ) ? arrlists.Length : 0 ) );
        }
        catch ( KeyNotFoundException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( FormatException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( ArgumentException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
        }
        catch ( Microsoft.SharePoint.SPException ex ) {
          DomainHelper.ThrowFaultException( ex ); 
        }
        catch ( Exception ex ) {
          DomainHelper.ThrowFaultException( ex );
        }
      }

      return lists;
    }

    /// <summary>
    /// Serialized-string counterpart of the site collection and web site origin queries, for lists.
    /// The empty string is returned when no connection string is set.
    /// </summary>
    public string GetListOriginParentInfo( Guid[] listIds ) {
      string listsOriginInfo = string.Empty;
      if( !string.IsNullOrEmpty( m_ConnectionString ) ) {
        try {
          OriginParentInfo[] listOriginInfo = DatabaseContentBrowser.GetListOriginParentInfo( m_ConnectionString, listIds );
          listsOriginInfo = DomainHelper.SerializeObject<OriginParentInfo[]>( listOriginInfo );
          Singleton<Logger>.Instance.LogTrace( string.Format( "Retrieved {0} of {1} Lists' Origin Parent Info.",
            ( listOriginInfo != null ) ? listOriginInfo.Length : 0, listIds.Length ) );
        }
        catch ( KeyNotFoundException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( FormatException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( ArgumentException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
        }
        catch ( Microsoft.SharePoint.SPException ex ) {
          DomainHelper.ThrowFaultException( ex );
        }
        catch ( Exception ex ) {
          DomainHelper.ThrowFaultException( ex );
        }
      }

      return listsOriginInfo;
    }

    /// <summary>
    /// Runs a list item query described by the caller's ListItemQueryState. On success the same
    /// state object is returned. Unless its Result is Canceled, ResultFileName is set to what
    /// SerializeObject returns for the items. Without a connection string, a new default
    /// ListItemQueryState is returned instead.
    /// </summary>
    public ListItemQueryState GetAllListItems( ListItemQueryState xioListItemQueryState, bool? xiLibraryOnly ) {
      ListItemQueryState resultListItemQueryState = new ListItemQueryState();
      if ( !string.IsNullOrEmpty( m_ConnectionString ) ) {
        try {
          ListItem[] listItems = DatabaseContentBrowser.GetAllListItemsFromContentDatabase( xioListItemQueryState, m_ConnectionString, xiLibraryOnly );
          // When Result is Canceled, ResultFileName keeps its incoming value and the items are not
          // serialized, although the trace below still counts them.
          if ( xioListItemQueryState.Result != TaskResult.Canceled ) {
            xioListItemQueryState.ResultFileName = DomainHelper.SerializeObject<ListItem[]>( listItems );
          }
          // Returning the caller's object keeps any changes the browser made to it alongside
          // ResultFileName. If an exception is caught, the fresh default state is what remains
          // here.
          resultListItemQueryState = xioListItemQueryState;
                       
          Singleton<Logger>.Instance.LogTrace( string.Format( "Retrieved {0} List Items.", ( listItems != null ) ? listItems.Length : 0 ) );
        }
        catch ( KeyNotFoundException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( FormatException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( ArgumentException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
        }
        catch ( Microsoft.SharePoint.SPException ex ) {
          DomainHelper.ThrowFaultException( ex );
        }
        catch ( Exception ex ) {
          DomainHelper.ThrowFaultException( ex );
        }
      }

      return resultListItemQueryState;
    }

    /// <summary>
    /// Takes its TaskRequest array in serialized form and returns origin info serialized as well.
    /// Deserializing inside the try means malformed input goes through the same fault mapping as a
    /// failed query.
    /// </summary>
    public string GetListItemOriginParentInfo(string  xiTaskRequests ) {
      string itemsOriginInfo = string.Empty;
      if ( !string.IsNullOrEmpty( m_ConnectionString ) ) {
        try {
          TaskRequest[] taskRequests = DomainHelper.DeserializeObject<TaskRequest[]>( xiTaskRequests );
          OriginParentInfo[] itemOriginInfo = DatabaseContentBrowser.GetListItemOriginParentInfo( m_ConnectionString, taskRequests );
          itemsOriginInfo = DomainHelper.SerializeObject<OriginParentInfo[]>( itemOriginInfo );
          // The trace reports found against requested counts, for example "Retrieved 3 of 5" when
          // the browser returns three entries for five requests.
          Singleton<Logger>.Instance.LogTrace( string.Format( "Retrieved {0} of {1} List Items' Origin Parent Info.",
            ( itemOriginInfo != null ) ? itemOriginInfo.Length : 0, taskRequests.Length ) );
        }
        catch ( KeyNotFoundException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( FormatException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( ArgumentException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
        }
        catch ( Microsoft.SharePoint.SPException ex ) {
          DomainHelper.ThrowFaultException( ex );
        }
        catch ( Exception ex ) {
          DomainHelper.ThrowFaultException( ex );
        }
      }

      return itemsOriginInfo;
    }

    /// <summary>
    /// Same shape as GetAllListItems, for folders only: the state is updated in place and returned,
    /// and serialization is skipped when the query was canceled.
    /// </summary>
    public ListItemQueryState GetAllFolders( ListItemQueryState xioListItemQueryState ) {
      ListItemQueryState resultListItemQueryState = new ListItemQueryState();
      if ( !string.IsNullOrEmpty( m_ConnectionString ) ) {
        try {
          ListItem[] folders = DatabaseContentBrowser.GetAllFolders( xioListItemQueryState, m_ConnectionString );
          if ( xioListItemQueryState.Result != TaskResult.Canceled ) {
            xioListItemQueryState.ResultFileName = DomainHelper.SerializeObject<ListItem[]>( folders );
          }
          resultListItemQueryState = xioListItemQueryState;

          Singleton<Logger>.Instance.LogTrace( string.Format( "Retrieved {0} Folders.", ( folders != null ) ? folders.Length : 0 ) );
        }
        catch ( KeyNotFoundException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( FormatException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( ArgumentException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
        }
        catch ( Microsoft.SharePoint.SPException ex ) {
          DomainHelper.ThrowFaultException( ex );
        }
        catch ( Exception ex ) {
          DomainHelper.ThrowFaultException( ex );
        }
      }

      return resultListItemQueryState;
    }

    /// <summary>
    /// Fetches the subfolders and items directly under folderId, with the same query-state and
    /// cancellation handling as GetAllListItems. folderId is not checked for Guid.Empty here.
    /// </summary>
    public ListItemQueryState GetFolderChildren( ListItemQueryState xioListItemQueryState, Guid folderId ) {
      ListItemQueryState resultListItemQueryState = new ListItemQueryState();
      if ( !string.IsNullOrEmpty( m_ConnectionString ) ) {
        try {
          ListItem[] subfolders = DatabaseContentBrowser.GetSubfoldersAndItemsFromContentDatabase( xioListItemQueryState, m_ConnectionString, folderId );
          if ( xioListItemQueryState.Result != TaskResult.Canceled ) {
            xioListItemQueryState.ResultFileName = DomainHelper.SerializeObject<ListItem[]>( subfolders );
          }
          resultListItemQueryState = xioListItemQueryState;

          Singleton<Logger>.Instance.LogTrace( string.Format( "Retrieved {0} Folders' sub-elements.", (subfolders != null) ? subfolders.Length : 0 ) );
        }
        catch ( KeyNotFoundException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( FormatException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
        }
        catch ( ArgumentException ex ) {
          DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
        }
        catch ( Microsoft.SharePoint.SPException ex ) {
          DomainHelper.ThrowFaultException( ex );
        }
        catch ( Exception ex ) {
          DomainHelper.ThrowFaultException( ex );
        }
      }

      return resultListItemQueryState;
    }

    #endregion Database Backup Content Methods

    #region SharePoint Instance Methods

    /// <summary>
    /// Lists candidate target web applications from the SharePoint instance. This method does not
    /// depend on SetConnectionString: no connection string is passed, and it has no
    /// KeyNotFoundException or FormatException clauses. It returns null when the browser call does
    /// not complete.
    /// </summary>
    public WebApplication[] GetTargetWebApplications() {
      WebApplication[] webApplications = null;
      try {
        webApplications = InstanceContentBrowser.GetTargetWebApplications();
      }
      catch ( ArgumentException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
      }
      catch ( Microsoft.SharePoint.SPException ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      catch ( Exception ex ) {
        DomainHelper.ThrowFaultException( ex );
      }

      return webApplications;
    }

    /// <summary>
    /// Candidate parent web sites for restoring a sub web site, read from the instance through
    /// InstanceContentBrowser.GetTargetWebSites and handled like GetTargetWebApplications.
    /// </summary>
    public WebSite[] GetTargetsForSubWebSite() {
      WebSite[] webSites = null;
      try {
        webSites = InstanceContentBrowser.GetTargetWebSites();
      }
      catch ( ArgumentException ex ) {
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ArgumentException_3, ex.ParamName, ex.Source, ex.Message ) );
      }
      catch ( Microsoft.SharePoint.SPException ex ) {
        DomainHelper.ThrowFaultException( ex );
      }
      catch ( Exception ex ) {
        DomainHelper.ThrowFaultException( ex );
      }

      return webSites;
    }

    /// <summary>
    /// Chooses candidate targets for one source list item, with isFolder selecting between the
    /// folder query and the item query. Both receive m_ConnectionString, which is not checked for
    /// empty here.
    /// </summary>
    public SharePointObject[] GetTargetsForListItem( Guid sourceListItemId, bool isFolder ) {
      SharePointObject[] currentTargets = null;
      try {
        currentTargets = (isFolder) ? InstanceContentBrowser.GetTargetsForFolder(m_ConnectionString, sourceListItemId) : InstanceContentBrowser.GetTargetsForListItem(m_ConnectionString, sourceListItemId);   
      }
      catch ( ArgumentException ex ) {
        // ArgumentException is reported as a malformed connection string rather than with its
        // parameter details. Only this clause and the catch-all exist, so SPException falls into
        // the catch-all.
        DomainHelper.ThrowFaultException( ex, string.Format( MessageResource.ConnectionStringWrongFormat_1, m_ConnectionString ) );
      }
      catch ( Exception ex ) {
        DomainHelper.ThrowFaultException( ex );
      }

      return currentTargets;
    }

    #endregion SharePoint Instance Methods

    #endregion ISharePointBrowser Methods
  }

  #endregion RecoveryService class Definition
}
