using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ObteZo.ClientInfrastructure.Enums;
using ObteZo.ClientInfrastructure.Interfaces;
using ObteZo.ClientInfrastructure.Models;
using ObteZo.SharePoint.Contract.Data;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Prism.ViewModel;
using Microsoft.Practices.ServiceLocation;

namespace ObteZo.ClientInfrastructure.Core
{
    /// <summary>
    /// Base of the client's view models: the application services from the service locator, and
    /// navigation between the source views shown in the workspace region. A view is found by its
    /// url ("/SiteCollectionView" is the view exported as "SiteCollectionView") and shown with the
    /// view model of the same name plus "Model", taken from the view's DataContext or created from
    /// ApplicationDataContext.RegisteredViewModels.
    /// </summary>
    public abstract class ViewModelBase : NotificationObject
    {
        /// <summary>
        /// The url that ShowViewByUrlCommand shows when it is given none.
        /// </summary>
        protected string m_DefaultViewUrl;

        private bool m_CanLoadMoreData;

        protected ViewModelBase()
        {
            ShowViewByUrlCommand = new DelegateCommand<string>(ExecuteShowViewByUrlCommand);
        }

        protected IEventAggregator EventAggregator
        {
            get { return ServiceLocator.Current.GetInstance<IEventAggregator>(); }
        }

        protected IDialogService DialogService
        {
            get { return ServiceLocator.Current.GetInstance<IDialogService>(); }
        }

        protected IDataService DataService
        {
            get { return ServiceLocator.Current.GetInstance<IDataService>(); }
        }

        protected IRegionManager RegionManager
        {
            get { return ServiceLocator.Current.GetInstance<IRegionManager>(); }
        }

        /// <summary>
        /// Shows the view of the url given as parameter under the current parent.
        /// </summary>
        public ICommand ShowViewByUrlCommand { get; private set; }

        /// <summary>
        /// The parent that the next view is loaded under (ApplicationDataContext.CurrentParent).
        /// </summary>
        public SharePointObject Parent
        {
            get { return ApplicationDataContext.Instance.CurrentParent; }
            set
            {
                if (ApplicationDataContext.Instance.CurrentParent != value)
                {
                    ApplicationDataContext.Instance.CurrentParent = value;
                    RaisePropertyChanged(() => Parent);
                }
            }
        }

        /// <summary>
        /// True while the last load stopped at a page limit and the next LoadData goes on from
        /// there.
        /// </summary>
        public bool CanLoadMoreData
        {
            get { return m_CanLoadMoreData; }
            set
            {
                if (m_CanLoadMoreData != value)
                {
                    m_CanLoadMoreData = value;
                    RaisePropertyChanged(() => CanLoadMoreData);
                }
            }
        }

        /// <summary>
        /// Loads the view model's data under the given parent; nothing by default.
        /// </summary>
        public virtual void LoadData(SharePointObject xiParent = null)
        {
        }

        /// <summary>
        /// Takes the source views (those with a ViewModelBase, as ShowViewByUrlCommand shows them)
        /// out of the workspace region, so what else is there shows again; the breadcrumb and the
        /// selection made in them go too.
        /// </summary>
        protected virtual void UnloadView()
        {
            IRegionManager regionManager = RegionManager;
            if (regionManager.Regions.ContainsRegionWithName(RegionNames.WorkspaceRegion))
            {
                IRegion region = regionManager.Regions[RegionNames.WorkspaceRegion];
                foreach (object view in region.Views.Where(xiView => xiView is FrameworkElement && ((FrameworkElement)xiView).DataContext is ViewModelBase).ToList())
                {
                    region.Remove(view);
                }
            }

            ApplicationDataContext.Instance.NavigationHistory.Clear();
            ApplicationDataContext.Instance.SourceObjects.Clear();
        }

        /// <summary>
        /// Starts browsing a newly attached database from its top level.
        /// </summary>
        protected virtual void ReloadData()
        {
            ApplicationDataContext.Instance.CurrentParent = null;
        }

        private void ExecuteShowViewByUrlCommand(string xiUrl)
        {
            string url = string.IsNullOrEmpty(xiUrl) ? m_DefaultViewUrl : xiUrl;
            string viewName = url.TrimStart('/');
            var view = (FrameworkElement)ServiceLocator.Current.GetInstance<object>(viewName);

            var viewModel = view.DataContext as ViewModelBase;
            if (viewModel == null || viewModel.GetType().Name != viewName + "Model")
            {
                Type viewModelType = ApplicationDataContext.Instance.RegisteredViewModels.Values
                    .SelectMany(xiTypes => xiTypes)
                    .First(xiType => xiType.Name == viewName + "Model");
                viewModel = (ViewModelBase)Activator.CreateInstance(viewModelType);
                view.DataContext = viewModel;
            }

            IRegion region = RegionManager.Regions[RegionNames.WorkspaceRegion];
            if (!region.Views.Contains(view))
            {
                region.Add(view);
            }
            region.Activate(view);

            SharePointObject parent = ApplicationDataContext.Instance.CurrentParent;
            AddToHistory(url, parent);

            // Showing a view always loads it from the start; only "load more" goes on paging.
            viewModel.CanLoadMoreData = false;
            viewModel.LoadData(parent);
        }

        /// <summary>
        /// A top-level view starts a new breadcrumb; a view shown again under the same parent cuts
        /// the breadcrumb back to it; any other is appended.
        /// </summary>
        private static void AddToHistory(string xiUrl, SharePointObject xiParent)
        {
            var history = ApplicationDataContext.Instance.NavigationHistory;
            if (xiParent == null)
            {
                history.Clear();
            }

            NavigationInfo existing = history.FirstOrDefault(xiInfo => xiInfo.NavigationUrl == xiUrl && xiInfo.ParentObject == xiParent);
            if (existing == null)
            {
                history.Add(new NavigationInfo { ParentObject = xiParent, NavigationUrl = xiUrl });
            }
            else
            {
                history.RemoveRange(history.Skip(history.IndexOf(existing) + 1).ToList());
            }
        }
    }
}
