/*
 * Generic base class for the browse grids over site collections, web sites, lists and list items.
 * LoadData asks DataService for objects of type TObject, stores the raw result in FullData, and
 * copies either all of it or the part under the chosen parent into the bound Data collection. A
 * busy window is shown after subscribing and is hidden by the observer on success or on error; for
 * list items this window can be cancelled. ListItemQueryState carries the paging state and the
 * correlation id that cancellation uses. CanLoadMoreData decides whether a load starts fresh or
 * appends the next page. Navigation history and grid selection live in the shared
 * ApplicationDataContext.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using ObteZo.ClientInfrastructure.Core;
using ObteZo.SharePoint.Contract.Data;
using ObteZo.SharePoint.Contract.Exceptions;
using Microsoft.Practices.Prism.Commands;
using Telerik.Windows.Controls;
using ObteZo.ClientInfrastructure.Extentions.Collections;
using ObteZo.ClientInfrastructure.Models;
using ObteZo.ClientInfrastructure.Properties;
using ObteZo.SharePoint.Resources;
using System.Reactive;
using System.Reactive.Linq;
using System.ServiceModel;

using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ObteZo.ModuleRecovery.ViewModel.Shim
{
    /// <summary>
    /// The load and filter paths compare typeof(TObject) exactly, so each branch applies only to
    /// that precise type.
    /// </summary>
    public abstract class ViewModelBaseShim<TObject> : ViewModelBase where TObject : SharePointObject, new()
    {
        private ObservableCollectionRange<TObject> m_Data;
        private ICommand m_DrillDownCommand;
        private ICommand m_NavigateHistoryCommand;
        private ICommand m_LoadMoreDataCommand;
        private ListItemQueryState m_ListItemQueryState;
        private bool? m_IsLibraryOrDocumentView;
        /// <summary>
        /// Set by derived views. When true, list items are fetched as folders or folder children,
        /// and ApplyFilterByParent shows them without parent filtering.
        /// </summary>
        protected bool IsFolderView;
        /// <summary>
        /// Kept so that a cancelled list-item search can dispose it; each LoadData call replaces
        /// it.
        /// </summary>
        protected IDisposable m_LoadDataSubscription;

        /// <summary>
        /// Holds the unfiltered result of the latest load, from which Data is rebuilt.
        /// </summary>
        public List<TObject> FullData { get; private set; }

        public ObservableCollectionRange<TObject> Data
        {
            get { return m_Data; }
            private set
            {
                if (m_Data != value)
                {
                    m_Data = value;
                    RaisePropertyChanged(() => Data);
                }
            }
        }

        public ListItemQueryState ListItemQueryState
        {
            get { return m_ListItemQueryState; }
            private set
            {
                if (m_ListItemQueryState != value)
                {
                    m_ListItemQueryState = value;
                    RaisePropertyChanged(() => ListItemQueryState);
                }
            }
        }

        /// <summary>
        /// True if we are browsing document libraries, otherwise, false. Null when we are at web site or site collection
        /// </summary>
        public bool? IsLibraryOrDocumentView
        {
            get { return m_IsLibraryOrDocumentView; }
            set
            {
                if (m_IsLibraryOrDocumentView != value)
                {
                    m_IsLibraryOrDocumentView = value;
                    RaisePropertyChanged(() => IsLibraryOrDocumentView);
                }
            }
        }

        public int PageSize
        {
            get
            {
                return ListItemQueryState.PageSize;
            }
            set
            {
                if (ListItemQueryState.PageSize != value)
                {
                    // Clamped to the range 1 to int.MaxValue-1: for example, 0 or -5 becomes 1,
                    // and int.MaxValue becomes int.MaxValue-1.
                    ListItemQueryState.PageSize = Math.Min(Math.Max(1, value), int.MaxValue - 1);
                    RaisePropertyChanged(() => PageSize);
                }
            }
        }

        public ObservableCollectionRange<NavigationInfo> NavigationHistory
        {
            get { return ApplicationDataContext.Instance.NavigationHistory; }
        }

        protected ViewModelBaseShim()
        {
            // This runs only outside the designer; at design time the collections, query state and
            // commands stay null.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                FullData = new List<TObject>();
                Data = new ObservableCollectionRange<TObject>();

                //List Item Query parameters
                ListItemQueryState = new ListItemQueryState();
                ListItemQueryState.PageSize = Math.Min(Math.Max(1, Settings.Default.PageSize), int.MaxValue - 1);
                PageSize = ListItemQueryState.PageSize;

                DrillDownCommand = new DelegateCommand<SharePointObject>(ExecuteDrillDownCommand);
                NavigateHistoryCommand = new DelegateCommand<NavigationInfo>(ExecuteNavigateHistoryCommand, CanExecuteNavigateHistoryCommand);
                LoadMoreDataCommand = new DelegateCommand(ExecuteLoadMoreDataCommand);
            }
        }

        public ICommand DrillDownCommand
        {
            get { return m_DrillDownCommand; }
            set
            {
                if (m_DrillDownCommand != value)
                {
                    m_DrillDownCommand = value;
                    RaisePropertyChanged(() => DrillDownCommand);
                }
            }
        }

        protected virtual void ExecuteDrillDownCommand(SharePointObject rowItem)
        {
            ApplicationDataContext.Instance.CurrentParent = rowItem;
        }

        public ICommand NavigateHistoryCommand
        {
            get { return m_NavigateHistoryCommand; }
            set
            {
                if (m_NavigateHistoryCommand != value)
                {
                    m_NavigateHistoryCommand = value;
                    RaisePropertyChanged(() => NavigateHistoryCommand);
                }
            }
        }

        private void ExecuteNavigateHistoryCommand(NavigationInfo historyItem)
        {
            // The entry's parent is restored before navigating, so the target view loads under
            // that object.
            Parent = historyItem.ParentObject;
            ShowViewByUrlCommand.Execute(historyItem.NavigationUrl);
        }

        private bool CanExecuteNavigateHistoryCommand(NavigationInfo historyItem)
        {
            // The newest history entry is the current location, so only earlier entries can be
            // navigated to.
            return NavigationHistory.Last() != historyItem;
        }

        public ICommand LoadMoreDataCommand
        {
            get { return m_LoadMoreDataCommand; }
            set
            {
                if (m_LoadMoreDataCommand != value)
                {
                    m_LoadMoreDataCommand = value;
                    RaisePropertyChanged(() => LoadMoreDataCommand);
                }
            }
        }

        private void ExecuteLoadMoreDataCommand()
        {
            // Reloads under the current parent. When CanLoadMoreData is true, LoadData keeps the
            // query state and ApplyFilterByParent appends to Data instead of clearing it.
            LoadData(Parent);
        }

        public void OnSelectedObjectsChanged(object sender, SelectionChangeEventArgs args)
        {
            // Mirrors grid selection into the shared SourceObjects: added rows are appended,
            // removed rows are removed one by one, and entries that are not SharePointObject are
            // ignored.
            IEnumerable<SharePointObject> selectedItems = args.AddedItems.OfType<SharePointObject>();
            IEnumerable<SharePointObject> deselectedItems = args.RemovedItems.OfType<SharePointObject>();

            ObservableCollectionRange<SharePointObject> sourceItems = ApplicationDataContext.Instance.SourceObjects;
            sourceItems.AddRange(selectedItems);

            foreach (SharePointObject deselectedItem in deselectedItems)
            {
                sourceItems.Remove(deselectedItem);
            }
        }

        /// <summary>
        /// First re-evaluates the history command, because the entry that counts as current may
        /// have changed.
        /// </summary>
        public override void LoadData(SharePointObject xiParent = null)
        {
            ((DelegateCommand<NavigationInfo>)NavigateHistoryCommand).RaiseCanExecuteChanged();

            // A fresh load clears the paging state and reloads the page size from settings; a Load
            // More keeps both, so the query state carries over to the next request.
            if (!CanLoadMoreData)
            {
                //If we are getting new data instead of 'Load More' reset some fields
                ListItemQueryState.Reset();
                PageSize = Math.Min(Math.Max(1, Settings.Default.PageSize), int.MaxValue - 1);
            }

            // Each request gets a new id, which the cancel path below passes to
            // DataService.CancelOperation.
            ListItemQueryState.CorrelatedId = Guid.NewGuid();

            // Lists and non-folder list items take the shared library/document flag set by the
            // previous view, for example null after drilling down from a web site.
            if (typeof(TObject) == typeof(List) ||
                (typeof(TObject) == typeof(ListItem)) && !IsFolderView)
            {
                IsLibraryOrDocumentView = ApplicationDataContext.Instance.IsLibraryOrDocumentView;
            }
            
            // Both callbacks hide the same kind of busy window that is shown below: the
            // cancellable one for list items and the plain one otherwise.
            var observer = Observer.Create<TObject[]>(
                result =>
                {
                    if (typeof(TObject) == typeof(ListItem))
                    {
                        DialogService.HideBusyCancelWindow();
                    }
                    else
                    {
                        DialogService.HideBusyWindow();
                    }

                    // A null result leaves FullData and Data unchanged.
                    if (result != null)
                    {
                        FullData.Clear();
                        FullData.AddRange(result);
                        ApplyFilterByParent(xiParent);

                        // Paging continues only when the service reports MoreData and paging is
                        // enabled; with paging disabled, an information dialog formatted with the
                        // configured page size is shown instead.
                        if (typeof(TObject) == typeof(ListItem))
                        {
                            //The status MoreData signifies there are more items we could not fetch due to our maxium item threshold
                            CanLoadMoreData = ListItemQueryState.Result == TaskResult.MoreData && Settings.Default.IsPagingEnabled;

                            if (ListItemQueryState.Result == TaskResult.MoreData && !Settings.Default.IsPagingEnabled)
                            {
                                DialogService.ShowInformationDialog(String.Format(MessageResource.NotAllItemsLoaded, Settings.Default.PageSize));
                            }

                        }
                    }
                },
            ex =>
            {
                if (typeof(TObject) == typeof(ListItem))
                {
                    DialogService.HideBusyCancelWindow();
                }
                else
                {
                    DialogService.HideBusyWindow();
                }

                string message = ex.Message;

                // SharePoint faults carry their message in Detail, and that message replaces the
                // generic exception text.
                if (ex is FaultException<SharePointExceptionData>)
                {
                    message = (ex as FaultException<SharePointExceptionData>).Detail.Message;
                }

                DialogService.ShowErrorDialog(message, MessageResource.OperationErrorCaption);
            });

            // Subscribing before the busy window is shown lets the callbacks close it;
            // SubscribeSafe routes exceptions thrown during subscription to the error callback.
            m_LoadDataSubscription = GetSharePointObject(xiParent).SubscribeSafe(observer);

            if (typeof(TObject) == typeof(ListItem))
            {
                // A false result means the user cancelled: the subscription is disposed, the
                // service operation with this request's id is cancelled, and paging stops.
                bool? result = DialogService.ShowBusyCancelWindow(MessageResource.SearchInProgress);

                if (result == false)
                {
                    m_LoadDataSubscription.Dispose();
                    DataService.CancelOperation(ListItemQueryState.CorrelatedId);

                    CanLoadMoreData = false;
                }
            }
            else
            {
                DialogService.ShowBusyWindow("");
            }
        }

        /// <summary>
        /// Chooses the service call by TObject. Web sites and lists use the shared current parent
        /// rather than xiParent, and any other type returns null.
        /// </summary>
        private IObservable<TObject[]> GetSharePointObject(SharePointObject xiParent = null)
        {
            IObservable<TObject[]> data = null;

            if (typeof(TObject) == typeof (SiteCollection))
            {
                data = DataService.GetSiteCollectionsAsync().Cast<TObject[]>();
            }
            else if (typeof (TObject) == typeof (WebSite))
            {
                data = DataService.GetWebSitesAsync(ApplicationDataContext.Instance.CurrentParent).Cast<TObject[]>();
            }
            else if (typeof (TObject) == typeof (List))
            {
                data = DataService.GetListsAsync(ApplicationDataContext.Instance.CurrentParent, IsLibraryOrDocumentView).Cast<TObject[]>();
            }
            else if (typeof (TObject) == typeof (ListItem))
            {
                // In folder view, no parent yields the top-level folders, a list item parent
                // yields that folder's children, and any other parent yields the children of its
                // root folder.
                if (IsFolderView && xiParent == null)
                {
                    data = DataService.GetFoldersAsync(ListItemQueryState).Cast<TObject[]>();
                }
                else if (IsFolderView && xiParent is ListItem)
                {
                    data = DataService.GetFolderChildrenAsync(ListItemQueryState, xiParent.Id).Cast<TObject[]>();
                }
                else if (IsFolderView)
                {
                    data = DataService.GetFolderChildrenAsync(ListItemQueryState, xiParent.RootFolderId).Cast<TObject[]>();
                }
                else
                {
                    data = DataService.GetListItemsAsync(ListItemQueryState, IsLibraryOrDocumentView).Cast<TObject[]>();
                }
            }

            return data;
        }

        protected void ApplyFilterByParent(SharePointObject xiParent)
        {
            try
            {
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                // On Load More the new page is appended to the rows already shown; otherwise the
                // grid starts empty.
                if (!CanLoadMoreData)
                {
                    Data.Clear();
                }
                
                // With no parent or in folder view, the whole result is shown unfiltered.
                if (xiParent == null || IsFolderView)
                {
                    Data.AddRange(FullData);
                }
                else
                {
                    IEnumerable<TObject> parentFilteredData = null;

                    // AsOrdered keeps FullData's order despite the parallel filter, and null
                    // entries are skipped. Web sites match by site collection id, lists by parent
                    // web id, and list items by their parent's id.
                    if (typeof(TObject) == typeof(WebSite))
                    {
                        parentFilteredData = FullData.AsParallel().AsOrdered().Where(item => item != null && item.SiteCollectionId == xiParent.Id);
                    }
                    else if (typeof(TObject) == typeof(List))
                    {
                        parentFilteredData = FullData.AsParallel().AsOrdered().Where(list => list != null && list.ParentWebId == xiParent.Id);
                    }
                    else if (typeof(TObject) == typeof(ListItem))
                    {
                        parentFilteredData = FullData.AsParallel().AsOrdered().Where(list => list != null && list.Parent.Id == xiParent.Id);
                    }

                    // Any other TObject, such as SiteCollection, leaves parentFilteredData null,
                    // so nothing is added.
                    if (parentFilteredData != null)
                    {
                        Data.AddRange(parentFilteredData);
                    }
                }
            }
            finally
            {
                // The finally block restores the default cursor even if filtering throws.
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }
        /// <summary>
        /// Returns a 16-pixel-high folder or page icon taken from the ClientInfrastructure assembly
        /// resources.
        /// </summary>
        protected BitmapImage GetImageSource(bool isFolder)
        {
            Uri imageUri = isFolder
                ? new Uri("pack://application:,,,/ObteZo.ClientInfrastructure;component/Images/ListItemIcons/folder.png", UriKind.Absolute)
                : new Uri("pack://application:,,,/ObteZo.ClientInfrastructure;component/Images/ListItemIcons/page.png", UriKind.Absolute);

            var imageSource = new BitmapImage();
            imageSource.BeginInit();
            imageSource.UriSource = imageUri;
            imageSource.DecodePixelHeight = 16;
            // OnLoad reads the whole image into memory at EndInit.
            imageSource.CacheOption = BitmapCacheOption.OnLoad;
            imageSource.EndInit();

            return imageSource;
        }
    }
}
