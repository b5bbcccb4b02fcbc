/*
 * Shows a window listing database file associations so the user can pick one. The constructor
 * fills an observable collection from the given list and exposes it as Databases. SelectedDatabase
 * is a dependency property, so it can be the target of bindings. SelectionMade starts false and
 * becomes true only in the OK handler, so after the window closes a caller can tell an OK click
 * from any other way of closing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ObteZo.CommonControls.DatabaseWizard.Helpers;
using ObteZo.ClientInfrastructure.Extentions.Collections;
using ObteZo.Framework;


namespace ObteZo.CommonControls.DatabaseWizard.Dialogs
{
    /// <summary>
    ///     Interaction logic for DatabaseSelectionDialog.xaml
    /// </summary>
    public partial class DatabaseSelectionDialog : Window
    {
        /// <summary>
        /// Default metadata value is null, so SelectedDatabase stays null until something assigns
        /// it.
        /// </summary>
        public static readonly DependencyProperty SelectedDatabaseProperty =
            DependencyProperty.Register(
                "SelectedDatabase",
                typeof(DatabaseFilesAssociation),
                typeof(DatabaseSelectionDialog),
                new UIPropertyMetadata(null)
            );

        private ObservableCollectionRange<DatabaseFilesAssociation> m_DatabaseSelections = new ObservableCollectionRange<DatabaseFilesAssociation>();

        public DatabaseSelectionDialog(Window owner, List<DatabaseFilesAssociation> databases)
        {
            InitializeComponent();

            Owner = owner;
            m_DatabaseSelections.AddRange(databases);
            SelectionMade = false;

            // The icon is assigned on Loaded rather than in the constructor, and the current Icon
            // is passed along with the logo key.
            this.Loaded += (xiSender, xiEventArgs) => Icon = UI.RetrieveImageSource(UI.kLogoIcon, Icon);
        }

        public ObservableCollectionRange<DatabaseFilesAssociation> Databases
        {
            get { return m_DatabaseSelections; }
        }

        public DatabaseFilesAssociation SelectedDatabase
        {
            get { return (DatabaseFilesAssociation)GetValue(SelectedDatabaseProperty); }
            set { SetValue(SelectedDatabaseProperty, value); }
        }

        public Boolean SelectionMade { get; set; }

        private void OK_Button_Click(Object sender, RoutedEventArgs e)
        {
            // The flag is set before Close so that it is already true when closing handlers and
            // the caller read it.
            SelectionMade = true;
            Close();
        }
    }
}
