namespace ObteZo.SharePoint.Resources
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Resources;
    
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [DebuggerNonUserCode]
    public class MessageResource {
        
        private static ResourceManager resourceMan;
        
        private static CultureInfo resourceCulture;
        
        internal MessageResource() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, используемый этим классом.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    ResourceManager temp = new ResourceManager("ObteZo.SharePoint.Resources.MessageResource", typeof(MessageResource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string AlienContentDatabase {
            get {
                return ResourceManager.GetString("AlienContentDatabase", resourceCulture);
            }
        }
        
        public static string ArgumentException_3 {
            get {
                return ResourceManager.GetString("ArgumentException_3", resourceCulture);
            }
        }
        
        public static string ArgumentNullException_1 {
            get {
                return ResourceManager.GetString("ArgumentNullException_1", resourceCulture);
            }
        }
        
        public static string Author {
            get {
                return ResourceManager.GetString("Author", resourceCulture);
            }
        }
        
        public static string ChangeSelectedRestoreDestinationQuestion {
            get {
                return ResourceManager.GetString("ChangeSelectedRestoreDestinationQuestion", resourceCulture);
            }
        }
        
        public static string ConnectionStringWrongFormat_1 {
            get {
                return ResourceManager.GetString("ConnectionStringWrongFormat_1", resourceCulture);
            }
        }
        
        public static string DataWillBeOverwritten {
            get {
                return ResourceManager.GetString("DataWillBeOverwritten", resourceCulture);
            }
        }
        
        public static string DocumentView {
            get {
                return ResourceManager.GetString("DocumentView", resourceCulture);
            }
        }
        
        public static string ErrorMessageFailureDueToBLOBStorage {
            get {
                return ResourceManager.GetString("ErrorMessageFailureDueToBLOBStorage", resourceCulture);
            }
        }
        
        public static string ErrorSiteCollectionNameEmpty {
            get {
                return ResourceManager.GetString("ErrorSiteCollectionNameEmpty", resourceCulture);
            }
        }
        
        public static string ErrorSourceObjectIsNotValid_1 {
            get {
                return ResourceManager.GetString("ErrorSourceObjectIsNotValid_1", resourceCulture);
            }
        }
        
        public static string ExceptionCanceledByUser {
            get {
                return ResourceManager.GetString("ExceptionCanceledByUser", resourceCulture);
            }
        }
        
        public static string ExceptionConnectionDropped {
            get {
                return ResourceManager.GetString("ExceptionConnectionDropped", resourceCulture);
            }
        }
        
        public static string ExistingSiteCollectionsOverwrittenWarning {
            get {
                return ResourceManager.GetString("ExistingSiteCollectionsOverwrittenWarning", resourceCulture);
            }
        }
        
        public static string FilesWillBeOverwritten {
            get {
                return ResourceManager.GetString("FilesWillBeOverwritten", resourceCulture);
            }
        }
        
        public static string FindByName {
            get {
                return ResourceManager.GetString("FindByName", resourceCulture);
            }
        }
        
        public static string FindDocument {
            get {
                return ResourceManager.GetString("FindDocument", resourceCulture);
            }
        }
        
        public static string FirstlItemsLoaded {
            get {
                return ResourceManager.GetString("FirstlItemsLoaded", resourceCulture);
            }
        }
        
        public static string FolderView {
            get {
                return ResourceManager.GetString("FolderView", resourceCulture);
            }
        }
        
        public static string InstanceAlreadyExistCaption {
            get {
                return ResourceManager.GetString("InstanceAlreadyExistCaption", resourceCulture);
            }
        }
        
        public static string InstanceAlreadyExistText {
            get {
                return ResourceManager.GetString("InstanceAlreadyExistText", resourceCulture);
            }
        }
        
        public static string InvalidContentDatabase_1 {
            get {
                return ResourceManager.GetString("InvalidContentDatabase_1", resourceCulture);
            }
        }
        
        public static string ListChildrenView {
            get {
                return ResourceManager.GetString("ListChildrenView", resourceCulture);
            }
        }
        
        public static string ListItemRestoreFileBlockedExtension {
            get {
                return ResourceManager.GetString("ListItemRestoreFileBlockedExtension", resourceCulture);
            }
        }
        
        public static string ListItemRestoreRestriction {
            get {
                return ResourceManager.GetString("ListItemRestoreRestriction", resourceCulture);
            }
        }
        
        public static string ListItemView {
            get {
                return ResourceManager.GetString("ListItemView", resourceCulture);
            }
        }
        
        public static string ListView {
            get {
                return ResourceManager.GetString("ListView", resourceCulture);
            }
        }
        
        public static string ModifiedDate {
            get {
                return ResourceManager.GetString("ModifiedDate", resourceCulture);
            }
        }
        
        public static string Name {
            get {
                return ResourceManager.GetString("Name", resourceCulture);
            }
        }
        
        public static string NoDocumentsFoud {
            get {
                return ResourceManager.GetString("NoDocumentsFoud", resourceCulture);
            }
        }
        
        public static string NotAllItemsLoaded {
            get {
                return ResourceManager.GetString("NotAllItemsLoaded", resourceCulture);
            }
        }
        
        public static string OperationErrorCaption {
            get {
                return ResourceManager.GetString("OperationErrorCaption", resourceCulture);
            }
        }
        
        public static string OperationErrorText {
            get {
                return ResourceManager.GetString("OperationErrorText", resourceCulture);
            }
        }
        
        public static string OperationSucceeded {
            get {
                return ResourceManager.GetString("OperationSucceeded", resourceCulture);
            }
        }
        
        public static string PermissionRequired {
            get {
                return ResourceManager.GetString("PermissionRequired", resourceCulture);
            }
        }
        
        public static string RecoveryServiceUnableToStartCaption {
            get {
                return ResourceManager.GetString("RecoveryServiceUnableToStartCaption", resourceCulture);
            }
        }
        
        public static string RecoveryServiceUnableToStartText {
            get {
                return ResourceManager.GetString("RecoveryServiceUnableToStartText", resourceCulture);
            }
        }
        
        public static string RootSiteRestoreRestriction {
            get {
                return ResourceManager.GetString("RootSiteRestoreRestriction", resourceCulture);
            }
        }
        
        public static string SearchInProgress {
            get {
                return ResourceManager.GetString("SearchInProgress", resourceCulture);
            }
        }
        
        public static string SearchMaxDocumentsLoaded_1 {
            get {
                return ResourceManager.GetString("SearchMaxDocumentsLoaded_1", resourceCulture);
            }
        }
        
        public static string SelectTargetFolder {
            get {
                return ResourceManager.GetString("SelectTargetFolder", resourceCulture);
            }
        }
        
        public static string SiteCollectionView {
            get {
                return ResourceManager.GetString("SiteCollectionView", resourceCulture);
            }
        }
        
        public static string TaskInProgress {
            get {
                return ResourceManager.GetString("TaskInProgress", resourceCulture);
            }
        }
        
        public static string UnableInitializeApplicationCaption {
            get {
                return ResourceManager.GetString("UnableInitializeApplicationCaption", resourceCulture);
            }
        }
        
        public static string UnableInitializeApplicationText {
            get {
                return ResourceManager.GetString("UnableInitializeApplicationText", resourceCulture);
            }
        }
        
        public static string UnableInitializeApplicationText_1 {
            get {
                return ResourceManager.GetString("UnableInitializeApplicationText_1", resourceCulture);
            }
        }
        
        public static string UnhandledExceptionCaption {
            get {
                return ResourceManager.GetString("UnhandledExceptionCaption", resourceCulture);
            }
        }
        
        public static string UnhandledExceptionText {
            get {
                return ResourceManager.GetString("UnhandledExceptionText", resourceCulture);
            }
        }
        
        public static string ValueMustNotBeNull {
            get {
                return ResourceManager.GetString("ValueMustNotBeNull", resourceCulture);
            }
        }
        
        public static string WebSiteView {
            get {
                return ResourceManager.GetString("WebSiteView", resourceCulture);
            }
        }
    }
}
