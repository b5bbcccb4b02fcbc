/*
 * Drives a document search screen whose search box shows placeholder text, made of
 * MessageResource.FindDocument followed by the selected search-by option, whenever the box is
 * empty. The focus handlers swap that placeholder in and out, and the load command or LoadData
 * starts an asynchronous list-item query through DataService while a busy window offers
 * cancellation. Results come back through AsyncCallBackMethod, which replaces FullData, reapplies
 * the filter and sets CanLoadMoreData for paging. ListItemQueryState is shared across these calls
 * and carries the criteria, a per-query correlation id and the query result. LoadDocuments treats
 * a keyword equal to the placeholder as no criteria, so the placeholder must be built the same way
 * everywhere.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using ObteZo.ClientInfrastructure.Models;
using ObteZo.ClientInfrastructure.Properties;
using ObteZo.SharePoint.Contract.Exceptions;
using ObteZo.SharePoint.Resources;

using Microsoft.Practices.Prism.Commands;

namespace ObteZo.ModuleRecovery.ViewModel.SourceViewModel
{
    public class DocumentViewModel : Shim.ViewModelBaseShim<SharePoint.Contract.Data.ListItem>
    {
        #region Private fields
        /// <summary>
        /// Text bound to the search box; holds either the placeholder or the user's criteria.
        /// </summary>
        private string m_SearchKeyword;
        /// <summary>
        /// The three search-by choices, taken from MessageResource so they match the localized
        /// placeholder suffix.
        /// </summary>
        private ObservableCollection<string> m_SearchByOptions = new ObservableCollection<string>
                                                                      {
                                                                          MessageResource.Name, 
                                                                          MessageResource.Author,
                                                                          MessageResource.ModifiedDate
                                                                      };
        /// <summary>
        /// Starts as null, so the placeholder is just the FindDocument prefix until an option is
        /// chosen.
        /// </summary>
        private string m_SelectedSearchByOption;
        #endregion
        
        #region Constructors
        public DocumentViewModel()
        {
            // Setup is skipped in the designer, so LoadDataCommand stays null there.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                // SelectedSearchByOption is still null here, and concatenating null adds nothing,
                // so the keyword starts as the bare FindDocument prefix.
                SearchKeyword = MessageResource.FindDocument + SelectedSearchByOption;
                LoadDataCommand = new DelegateCommand<string>(ExecuteLoadDataCommand);
            }
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Search keyword
        /// </summary>
        public string SearchKeyword
        {
            get { return m_SearchKeyword; }
            set
            {
                if (m_SearchKeyword != value)
                {
                    m_SearchKeyword = value;
                    RaisePropertyChanged(() => SearchKeyword);
                }
            }
        }

        /// <summary>
        /// Type of seach
        /// </summary>
        public ObservableCollection<string> SearchByOptions
        {
            get { return m_SearchByOptions; }
            set
            {
                if (m_SearchByOptions != value)
                {
                    m_SearchByOptions = value;
                    RaisePropertyChanged(() => SearchByOptions);
                }
            }
        }

        public string SelectedSearchByOption
        {
            get { return m_SelectedSearchByOption; }
            set
            {
                if (m_SelectedSearchByOption != value)
                {
                    m_SelectedSearchByOption = value;
                    // Changing the option discards whatever was typed and shows the placeholder
                    // for the new option, so the placeholder check in LoadDocuments keeps
                    // matching.
                    SearchKeyword = MessageResource.FindDocument + value;
                    RaisePropertyChanged(() => SelectedSearchByOption);
                }
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Puts the placeholder back, grey and italic, when the box is left empty or holds only
        /// whitespace.
        /// </summary>
        public void OnTextBoxLostFocus(object sender, RoutedEventArgs xiEventArgs)
        {
            var textBox = (TextBox)sender;
            
            if (String.IsNullOrWhiteSpace(textBox.Text))
            {
                textBox.Foreground = Brushes.Gray;
                textBox.FontStyle = FontStyles.Italic;
                SearchKeyword = MessageResource.FindDocument + SelectedSearchByOption;
            }
            
        }

        /// <summary>
        /// Any text that begins with the current placeholder is treated as the placeholder and
        /// cleared, with normal styling restored for typing.
        /// </summary>
        public void OnTextBoxGotFocus(object sender, RoutedEventArgs xiEventArgs)
        {
            var textBox = (TextBox)sender;
            if (textBox.Text.StartsWith(MessageResource.FindDocument + SelectedSearchByOption))
            {
                textBox.Foreground = Brushes.Black;
                textBox.FontStyle = FontStyles.Normal;
                SearchKeyword = string.Empty;
            }
        }
        #endregion

        #region Commands

        public ICommand LoadDataCommand
        {
            get { return m_LoadDataCommand; }
            set
            {
                if (m_LoadDataCommand != value)
                {
                    m_LoadDataCommand = value;
                    RaisePropertyChanged(() => LoadDataCommand);
                }
            }
        }
        private ICommand m_LoadDataCommand;

        #endregion

        #region Command Execution

        /// <summary>
        /// Starts a fresh search: paging is switched off, earlier rows and query state are dropped,
        /// then the command parameter is used as the criteria.
        /// </summary>
        private void ExecuteLoadDataCommand(string xiSearchCriteria)
        {
            CanLoadMoreData = false;
            Data.Clear();
            ListItemQueryState.Reset();
            // Clamps the configured page size to at least 1 and below Int32.MaxValue, so a setting
            // of 0 or -5 becomes 1.
            PageSize = Math.Min(Math.Max(1, Settings.Default.PageSize), Int32.MaxValue - 1);
            LoadDocuments(xiSearchCriteria);
        }
        #endregion
        
        #region Private methods

        private void LoadDocuments(string xiSearchCriteria)
        {
            // The text is trimmed before comparing, so the placeholder with stray spaces still
            // counts as no criteria and an empty string is sent.
            if (xiSearchCriteria.Trim().CompareTo(MessageResource.FindDocument + SelectedSearchByOption) == 0)
            {
                xiSearchCriteria = string.Empty;
            }
            ListItemQueryState.SearchCriteria = xiSearchCriteria;
            // A new id per query lets CancelOperation below target only this request.
            ListItemQueryState.CorrelatedId = Guid.NewGuid();
            
            IsLibraryOrDocumentView = true;
            // The error handler closes the busy window and shows the SharePoint fault detail
            // message when the error is a FaultException<SharePointExceptionData>, otherwise the
            // exception's own message.
            IObserver<SharePoint.Contract.Data.ListItem[]> observer = Observer.Create<SharePoint.Contract.Data.ListItem[]>(AsyncCallBackMethod, ex =>
            {
                DialogService.HideBusyCancelWindow();
                string message = ex.Message;
                if (ex is FaultException<SharePointExceptionData>)
                {
                    message = ((FaultException<SharePointExceptionData>)ex).Detail.Message;
                }
                DialogService.ShowErrorDialog(message, MessageResource.OperationErrorCaption);
            });

            var queryData = DataService.GetListItemsAsync(ListItemQueryState, IsLibraryOrDocumentView);

            // The subscription is made before the busy window opens, so the query is already
            // running while it shows; both observer callbacks hide it.
            m_LoadDataSubscription = queryData.SubscribeSafe(observer);

            bool? result = DialogService.ShowBusyCancelWindow(MessageResource.SearchInProgress);
            // Only an explicit false counts as a cancel; null or true leave the query to finish.
            if (result != null &&
                result.Value == false)
            {
                // Disposing the subscription stops further notifications to the observer, and the
                // correlated id asks the service to stop the server-side work.
                m_LoadDataSubscription.Dispose();
                DataService.CancelOperation(ListItemQueryState.CorrelatedId);
                CanLoadMoreData = false;
            }
            
        }

        /// <summary>
        /// When no further page is pending, everything is reset and the placeholder is restored, so
        /// the query runs with empty criteria. Otherwise Data and ListItemQueryState are kept and
        /// the current SearchKeyword is sent again.
        /// </summary>
        public override void LoadData(SharePoint.Contract.Data.SharePointObject xiParent = null)
        {
            if (!CanLoadMoreData)
            {
                Data.Clear();
                ListItemQueryState.Reset();
                PageSize = Math.Min(Math.Max(1, Settings.Default.PageSize), Int32.MaxValue - 1);
                SearchKeyword = MessageResource.FindDocument + SelectedSearchByOption;
            }
            LoadDocuments(SearchKeyword);
        }

        /// <summary>
        /// A null result leaves the shown data untouched; otherwise FullData is replaced as a whole
        /// and refiltered with no parent.
        /// </summary>
        private void AsyncCallBackMethod(SharePoint.Contract.Data.ListItem[] result)
        {
            DialogService.HideBusyCancelWindow();
            if (result != null)
            {
                FullData.Clear();
                FullData.AddRange(result);
                ApplyFilterByParent(null);
                // MoreData means more items remain. They are paged in only when paging
                // is enabled; otherwise the user is told that not all items loaded.
                CanLoadMoreData = ListItemQueryState.Result == SharePoint.Contract.Data.TaskResult.MoreData && Settings.Default.IsPagingEnabled;
                if (ListItemQueryState.Result == SharePoint.Contract.Data.TaskResult.MoreData && !Settings.Default.IsPagingEnabled)
                {
                    DialogService.ShowInformationDialog(string.Format(MessageResource.NotAllItemsLoaded, Settings.Default.PageSize));
                }
            }
        }

        #endregion


    }
}
