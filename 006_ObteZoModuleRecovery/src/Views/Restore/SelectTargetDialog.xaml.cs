/*
 * Dialog that lets the user pick a restore destination for one RestoreTaskInfo. On load it
 * disables the close button, sets the icon and fills Data with candidate targets fetched
 * synchronously from the data service, chosen by the task's object type. SelectedTarget is a
 * dependency property whose changes re-evaluate SelectTargetCommand, which can run only while a
 * target is selected. Running the command writes the target's Url into the task, sets DialogResult
 * to true and closes the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using ObteZo.ClientInfrastructure.Extentions.Collections;
using ObteZo.ClientInfrastructure.Interfaces;
using ObteZo.ClientInfrastructure.Models;
using ObteZo.Framework;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.ServiceLocation;
using ObteZo.SharePoint.Contract.Data;
using ObteZo.SharePoint.Resources;

// ReSharper disable CheckNamespace

namespace ObteZo.ModuleRecovery.Views.Restore
{
    /// <summary>
    /// Interaction logic for SelectTargetDialog.xaml
    /// </summary>
    public partial class SelectTargetDialog
    {
        private readonly RestoreTaskInfo m_RestoreTask;

        

        public static readonly DependencyProperty SelectedTargetProperty = DependencyProperty.Register("SelectedTarget", typeof(SharePointObject), typeof(SelectTargetDialog), new UIPropertyMetadata(null, SelectedTargetPropertyChanged));

        /// <summary>
        /// Created with the field, so Data is non-null even in design mode. It is filled once, by
        /// LoadData.
        /// </summary>
        private ObservableCollectionRange<SharePointObject> m_Data = new ObservableCollectionRange<SharePointObject>();

        public static readonly DependencyProperty SelectTargetCommandProperty =
            DependencyProperty.Register("SelectTargetCommand", typeof (ICommand), typeof (SelectTargetDialog), new UIPropertyMetadata((PropertyChangedCallback) null));

        /// <summary>
        /// In the designer the constructor stops after InitializeComponent, so no task, command or
        /// load handler is set up.
        /// </summary>
        public SelectTargetDialog(Window owner, RestoreTaskInfo restoreTask)
        {
            InitializeComponent();
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            Owner = owner;
            m_RestoreTask = restoreTask;
            // The can-execute check reads SelectedTarget, and the property's change callback
            // re-queries it.
            SelectTargetCommand = new DelegateCommand(ExecuteSelectTargetCommand, CanExecuteSelectTargetCommand);
            Loaded += (xiSender, xiEventArgs) =>
                          {
                              UI.DisableCloseButton(this);
                              Icon = UI.RetrieveImageSource(UI.kLogoIcon, Icon);
                              LoadData();
                          };
        }

        #region Public Properties

        public ObservableCollectionRange<SharePointObject> Data
        {
            get { return m_Data; }
            private set { m_Data = value; }
        }

        public SharePointObject SelectedTarget
        {
            get { return (SharePointObject) GetValue(SelectedTargetProperty); }
            set { SetValue(SelectedTargetProperty, value); }
        }

        /// <summary>
        /// Runs on every SelectedTarget change. It casts the command back to DelegateCommand and
        /// raises CanExecuteChanged, so the command's enabled state follows the selection.
        /// </summary>
        private static void SelectedTargetPropertyChanged(DependencyObject source,
                                   DependencyPropertyChangedEventArgs e)
        {
            var view = source as SelectTargetDialog;
            ((DelegateCommand) view.SelectTargetCommand).RaiseCanExecuteChanged();
        }

        public ICommand SelectTargetCommand
        {
            get { return (ICommand) GetValue(SelectTargetCommandProperty); }
            set { SetValue(SelectTargetCommandProperty, value); }
        }

        #endregion

        #region Private

        private void ExecuteSelectTargetCommand()
        {
            // The task object is the one the caller passed in, so the new TargetLocation is
            // visible to the caller without being copied back.
            m_RestoreTask.TargetLocation = SelectedTarget.Url;
            DialogResult = true;
            Close();
        }

        private bool CanExecuteSelectTargetCommand()
        {
            return SelectedTarget != null;
        }

        /// <summary>
        /// Site collections and root web sites get web application targets, other web sites get
        /// sub-site targets, and lists get list targets. List items that are not search documents
        /// get targets for that item id and folder flag. Anything else throws NotSupportedException
        /// with the object type in its message.
        /// </summary>
        private void LoadData()
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                IServiceLocator locator = ServiceLocator.Current;
                IDataService xiDataService = locator.GetInstance<IDataService>();
                if (m_RestoreTask.ObjectType == typeof (SiteCollection) || (m_RestoreTask.ObjectType == typeof (WebSite) && m_RestoreTask.IsRootWeb))
                {
                    WebApplication[] targetsForSiteCollection = xiDataService.GetTargetWebApplications();
                    Data.AddRange(targetsForSiteCollection);
                }
                else if (m_RestoreTask.ObjectType == typeof (WebSite))
                {
                    WebSite[] targetsForWebSite = xiDataService.GetTargetsForSubSite();
                    Data.AddRange(targetsForWebSite);
                }
                else if (m_RestoreTask.ObjectType == typeof (List))
                {
                    WebSite[] targetsForList = xiDataService.GetTargetsForList();
                    Data.AddRange(targetsForList);
                }
                else if (m_RestoreTask.ObjectType == typeof (ListItem) && !m_RestoreTask.IsSearchDocument)
                {
                    SharePointObject[] targetForListItem = xiDataService.GetTargetsForListItem(m_RestoreTask.ObjectId, m_RestoreTask.IsFolder);
                    Data.AddRange(targetForListItem);
                }
                else
                {
                    throw new NotSupportedException(String.Format(MessageResource.ErrorSourceObjectIsNotValid_1, m_RestoreTask.ObjectType));
                }
                // The close button is re-enabled only after a successful load; if a service call
                // or the type check throws, this line is not reached.
                UI.EnableCloseButton(this);
            }
            finally
            {
                // Clearing OverrideCursor restores the normal cursor whether the load succeeded or
                // threw.
                Mouse.OverrideCursor = null;
            }
        }


        #endregion
      
    }
}
