/*
 * Shows the results of validating restore targets and lets the user pick managed paths and names
 * before confirming the restore. The constructor keeps the results as an array. On Loaded they are
 * split into bound collections: rows missing a managed path, target URLs that already exist, and
 * results (with their URLs) that exist with the same id. The flag properties are then set from
 * whether each collection has items. Validity is recomputed from the managed-path rows on every
 * text change, and Loaded runs that check once. The name boxes swap a placeholder text in and out
 * on focus.
 */
namespace ObteZo.ModuleRecovery.Views.Restore
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    using ObteZo.ClientInfrastructure.Extentions.Collections;
    using ObteZo.CommonControls.Resources;
    using ObteZo.Framework;
    using ObteZo.SharePoint.Contract.Data;

    /// <summary>
    /// Interaction logic for ValidateSiteCollectionTargetDialog.xaml
    /// </summary>
    public partial class ValidateSiteCollectionTargetDialog : Window
    {
        /// <summary>
        /// Held as an array so Window_Loaded can query it several times without enumerating the
        /// caller's sequence again.
        /// </summary>
        private readonly ObteZo.SharePoint.Contract.Data.ValidateTargetResult[] m_ValidateTargetResults;

        /// <summary>
        /// True when at least one row needs a managed path; Window_Loaded sets it from whether Data
        /// has rows.
        /// </summary>
        public static readonly DependencyProperty IsManagedPathMissedProperty = DependencyProperty.Register("IsManagedPathMissed", typeof(bool), typeof(ValidateSiteCollectionTargetDialog),
            new UIPropertyMetadata(false));

        /// <summary>
        /// True when any target URL already exists; set from OverwrittenData on Loaded.
        /// </summary>
        public static readonly DependencyProperty IsOverwrittenConflictProperty = DependencyProperty.Register("IsOverwrittenConflict", typeof(bool), typeof(ValidateSiteCollectionTargetDialog),
            new UIPropertyMetadata(false));

        /// <summary>
        /// True when any result exists with the same id; set from ExistingSiteCollectionsUrls on
        /// Loaded.
        /// </summary>
        public static readonly DependencyProperty IsCopyExistProperty = DependencyProperty.Register("IsCopyExist", typeof(bool), typeof(ValidateSiteCollectionTargetDialog),
            new UIPropertyMetadata(false));

        /// <summary>
        /// Set on Loaded and on every edit: false while a row has no managed path, or a wildcard
        /// path with no site name.
        /// </summary>
        public static readonly DependencyProperty IsValidProperty = DependencyProperty.Register("IsValid", typeof(bool), typeof(ValidateSiteCollectionTargetDialog),
            new UIPropertyMetadata(true));

        /// <summary>
        /// Set only when some result misses its managed path and has a non-null but empty list of
        /// available paths; a null list leaves it false.
        /// </summary>
        public static readonly DependencyProperty IsNoManagedPathsProperty = DependencyProperty.Register("IsNoManagedPaths", typeof(bool), typeof(ValidateSiteCollectionTargetDialog),
            new UIPropertyMetadata(false));

        #region .ctor

        /// <summary>
        /// validateTargetResults must not be null, since ToArray would throw on it; Owner is set so
        /// the dialog belongs to the calling window.
        /// </summary>
        public ValidateSiteCollectionTargetDialog(Window owner, IEnumerable<ObteZo.SharePoint.Contract.Data.ValidateTargetResult> validateTargetResults)
        {
            InitializeComponent();

            this.Owner = owner;

            // An array argument is kept as is rather than copied, so later changes the caller
            // makes to it are seen on Loaded; any other sequence is materialized once.
            this.m_ValidateTargetResults = validateTargetResults as ObteZo.SharePoint.Contract.Data.ValidateTargetResult[] ?? validateTargetResults.ToArray();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Rows whose managed path is missing; their SelectedManagedPath and TargetName are what
        /// the validity check reads.
        /// </summary>
        public ObservableCollectionRange<ObteZo.SharePoint.Contract.Data.ValidateTargetResult> Data
        {
            get
            {
                return this.m_Data;
            }
        }

        /// <summary>
        /// Target URLs of results whose target already exists, in input order.
        /// </summary>
        public ObservableCollectionRange<string> OverwrittenData
        {
            get
            {
                return this.m_OverwrittenData;
            }
        }

        /// <summary>
        /// ExistingIdUrl of each result that exists with the same id, parallel to
        /// ExistingSiteCollectionsData.
        /// </summary>
        public ObservableCollectionRange<string> ExistingSiteCollectionsUrls
        {
            get
            {
                return this.m_ExistingSiteCollectionsUrls;
            }
        }

        /// <summary>
        /// The results behind ExistingSiteCollectionsUrls.
        /// </summary>
        public ObservableCollectionRange<ObteZo.SharePoint.Contract.Data.ValidateTargetResult> ExistingSiteCollectionsData
        {
            get
            {
                return this.m_ExistingSiteCollectionsData;
            }
        }

        public bool IsManagedPathMissed
        {
            get
            {
                return (bool)this.GetValue(IsManagedPathMissedProperty);
            }
            set
            {
                this.SetValue(IsManagedPathMissedProperty, value);
            }
        }

        public bool IsOverwrittenConflict
        {
            get
            {
                return (bool)this.GetValue(IsOverwrittenConflictProperty);
            }
            set
            {
                this.SetValue(IsOverwrittenConflictProperty, value);
            }
        }

        public bool IsCopyExist
        {
            get
            {
                return (bool)this.GetValue(IsCopyExistProperty);
            }
            set
            {
                this.SetValue(IsCopyExistProperty, value);
            }
        }

        public bool IsValid
        {
            get
            {
                return (bool)this.GetValue(IsValidProperty);
            }
            set
            {
                this.SetValue(IsValidProperty, value);
            }
        }

        public bool IsNoManagedPaths
        {
            get
            {
                return (bool)this.GetValue(IsNoManagedPathsProperty);
            }
            set
            {
                this.SetValue(IsNoManagedPathsProperty, value);
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Backing collections created once with the dialog and filled in Window_Loaded; the
        /// properties above expose them for binding.
        /// </summary>
        private readonly ObservableCollectionRange<string> m_OverwrittenData = new ObservableCollectionRange<string>();
        private readonly ObservableCollectionRange<ObteZo.SharePoint.Contract.Data.ValidateTargetResult> m_Data = new ObservableCollectionRange<ObteZo.SharePoint.Contract.Data.ValidateTargetResult>();
        private readonly ObservableCollectionRange<string> m_ExistingSiteCollectionsUrls = new ObservableCollectionRange<string>();
        private readonly ObservableCollectionRange<ObteZo.SharePoint.Contract.Data.ValidateTargetResult> m_ExistingSiteCollectionsData = new ObservableCollectionRange<ObteZo.SharePoint.Contract.Data.ValidateTargetResult>();
        
        /// <summary>
        /// Fills the collections and flags from the stored results, then runs the validity check so
        /// IsValid matches the initial rows before any edit.
        /// </summary>
        private void Window_Loaded(Object xiSender, RoutedEventArgs xiEventArgs)
        {
            this.Icon = UI.RetrieveImageSource(UI.kLogoIcon, this.Icon);

            // If there are no managed paths available - show error
            if (this.m_ValidateTargetResults.Any(r => (r.AvailableManagedPathes != null) && r.AvailableManagedPathes.Count() == 0 && r.IsManagedPathMissed))
            {
                // Example: a result with IsManagedPathMissed true and AvailableManagedPathes empty
                // sets this; the same result with a null list does not.
                IsNoManagedPaths = true;
            }
            // Example: of three results where only the second misses its path, Data gets one row
            // and IsManagedPathMissed becomes true below.
            this.Data.AddRange(this.m_ValidateTargetResults.Where(t => t.IsManagedPathMissed));

            this.OverwrittenData.AddRange(this.m_ValidateTargetResults.Where(t => t.IsTargetExist).Select(t => t.TargetUrl));
            this.ExistingSiteCollectionsUrls.AddRange(this.m_ValidateTargetResults.Where(t => t.IsExistWithSameId).Select(t => t.ExistingIdUrl));
            this.ExistingSiteCollectionsData.AddRange(this.m_ValidateTargetResults.Where(t => t.IsExistWithSameId));

            // The flags are set after all collections are filled, since each one reads from one of
            // them.
            this.IsManagedPathMissed = this.Data.Any();
            this.IsOverwrittenConflict = this.OverwrittenData.Any();
            this.IsCopyExist = this.ExistingSiteCollectionsUrls.Any();
            // The Loaded arguments are passed through; the check ignores sender and arguments.
            this.TextBox_TextChanged(this, xiEventArgs);
        }

        /// <summary>
        /// Setting DialogResult to true returns true to a ShowDialog caller and closes the window.
        /// </summary>
        private void ButtonRestore_Click(Object xiSender, RoutedEventArgs xiEventArgs)
        {
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Only rows in Data count. Example: a row with a wildcard-inclusion path whose name is
        /// still the placeholder makes IsValid false; a row with a non-wildcard path passes
        /// whatever its name holds.
        /// </summary>
        private void TextBox_TextChanged(Object xiSender, RoutedEventArgs xiEventArgs)
        {
            // Every row needs a path, and a name where the chosen path is a wildcard inclusion; the
            // placeholder text is no name.
            this.IsValid = !this.Data.Any(r => r.SelectedManagedPath == null || (r.SelectedManagedPath.IsWildcardInclusion &&
                (string.IsNullOrWhiteSpace(r.TargetName) || r.TargetName == Messages.EnterSiteCollectionNameText)));
        }

        /// <summary>
        /// The sender is expected to be a TextBox. Any text containing the placeholder is cleared,
        /// so typing starts from an empty box.
        /// </summary>
        private void TextBox_GotFocus(Object xiSender, RoutedEventArgs xiEventArgs)
        {
            var textBox = xiSender as TextBox;
            if (textBox.Text.Contains(Messages.EnterSiteCollectionNameText))
            {
                textBox.Text = string.Empty;
            }
        }

        /// <summary>
        /// Restores the placeholder when the box is left empty; validation does not count it as a
        /// name.
        /// </summary>
        private void TextBox_LostFocus(Object xiSender, RoutedEventArgs xiEventArgs)
        {
            var textBox = xiSender as TextBox;
            // Only null or empty text gets the placeholder back; whitespace stays, and the
            // validity check still rejects it as a name.
            if (string.IsNullOrEmpty(textBox.Text))
            {
                textBox.Text = Messages.EnterSiteCollectionNameText;
            }
        }

        #endregion
    }
}
