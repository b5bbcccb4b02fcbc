/*
 * Turns the source objects in the shared application data context into save-to-disk tasks held in
 * the bindable Data collection, then copies those tasks back to the context on Apply. OnViewLoaded
 * builds one task per source object, with its versions sorted newest first and the newest
 * preselected. It keeps the window's close button disabled while it works. Apply replaces the
 * context's SaveToDiskTasks with whatever Data holds at that moment, so calling it before
 * OnViewLoaded leaves that list empty.
 */
#region --- Using Directives ---
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using System.Windows;
using ObteZo.ClientInfrastructure.Extentions.Collections;
using ObteZo.ClientInfrastructure.Models;
using ObteZo.Framework;
using ObteZo.ModuleRecovery.Model;
using ObteZo.SharePoint.Contract.Data;
using Microsoft.Practices.Prism.ViewModel;
#endregion

namespace ObteZo.ModuleRecovery.ViewModel.SaveToDisk
{
    public class SaveToDiskJobViewModel : NotificationObject
    {
        #region --- Private Fields ---
        private ObservableCollectionRange<SaveToDiskTaskInfo> m_Data;
        #endregion --- Private Fields ---

        #region --- Public Methods ---
        /// <summary>
        /// Starts with an empty collection so Data is never null for bindings, or for Apply before
        /// the view loads.
        /// </summary>
        public SaveToDiskJobViewModel()
        {
            Data = new ObservableCollectionRange<SaveToDiskTaskInfo>();
        }

        public ObservableCollectionRange<SaveToDiskTaskInfo> Data
        {
            get { return m_Data; }
            private set
            {
                // Skips the change notification when the same instance is assigned again.
                if (m_Data == value) return;
                m_Data = value;
                RaisePropertyChanged(() => Data);
            }
        }

        /// <summary>
        /// Handles the window's Loaded event; sender is taken as the Window whose close button is
        /// disabled during the build.
        /// </summary>
        public void OnViewLoaded(object sender, RoutedEventArgs e)
        {
            Window window = sender as Window;
            Framework.UI.DisableCloseButton(window);

            // Labels are ordered by parsing them with System.Version, so 1.10 ranks above 1.9
            // because the minor parts compare as numbers 10 and 9, which plain string order would
            // reverse. The query is materialised with ToList before any task joins Data.
            try
            {
                //
                // SaveToDiskTaskInfo
                // 
                ApplicationDataContext.Instance.SourceObjects.Select
                (
                    o => new SaveToDiskTaskInfo
                    {
                        DocumentName = (o as ListItem).DocumentName,
                        ObjectId = o.Id,
                        ListId = o.ListId,
                        ParentWebSiteId = o.ParentWebId,
                        Url = (o as ListItem).WebSiteRelativeUrl,
                        Versions = new ObservableCollection<DocumentVersion>
                            (
                            (o as ListItem).Versions.Select
                            (v => new DocumentVersion { Version = v.VersionLabel, Level = v.Level }).OrderByDescending
                                (
                                    dv => System.Version.Parse(dv.Version)
                                )
                            )
                    }).ToList().ForEach
                    (
                        t =>
                        {
                            // Preselects the newest version, which the descending sort places
                            // first.
                            t.Version = t.Versions.First();
                            Data.Add(t);
                        }
                     );
                // Called once after every task is added, rather than once per item.
                Data.Refresh();
            }
            finally
            {
                // Re-enabled also when building fails, for example when a version label does not
                // parse as a version.
                Framework.UI.EnableCloseButton(window);
            }
        }

        /// <summary>
        /// Clears before adding, so calling Apply twice leaves one copy of each task rather than
        /// duplicates.
        /// </summary>
        public void Apply()
        {
            ApplicationDataContext.Instance.SaveToDiskTasks.Clear();
            ApplicationDataContext.Instance.SaveToDiskTasks.AddRange(Data);
        }
        #endregion --- Public Methods ---
    }
}
