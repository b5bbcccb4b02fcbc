using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObteZo.CommonControls.DatabaseWizard.Configuration;
using ObteZo.CommonControls.DatabaseWizard.Helpers;
using ObteZo.CommonControls.DatabaseWizard.Models;
using ObteZo.CommonControls.DatabaseWizard.Views;
using ObteZo.Framework;
using Microsoft.Practices.Prism.Commands;

namespace ObteZo.CommonControls.DatabaseWizard.ViewModels
{
    /// <summary>
    /// Wizard step that picks an SQL Server instance and login mode; one shared instance keeps its
    /// state between visits to the step.
    /// </summary>
    internal class ServerConnectionViewModel : WizardStepViewModel
    {
        private ICommand m_TestConnectionCommand; // ICommand that test connection to specific MS SQL instance
        private bool m_IsTestConnectionEnabled; // Indicator whether test connection is enabled
        private bool m_IsWindowsAuthentication; // Indicator whether Windows Authentication or SQL Server Authentication is enabled
        private bool m_IsManuallyEnteredInstance; // Indicator whether SQL instance is entered manually
        private bool m_IsTestSuccessful; // Indicator whether last test connection gave result
        private bool m_IsTestFailed; // Indicator whether last test connection failed
        private bool m_IsSearchBusy; // Indicator whether application is searching for local or network MS SQl instance
        private bool m_IsCancelled; // Indicator whether application was manually canceled
        private DbInstanceType m_SelectedSqlInstanceType; // DbInstanceType instance that describes network or local MS SQL instances
        private string m_SqlInstance = String.Empty; // String containing text entered manually by user in TextBox
        private string m_Username = String.Empty; // String containing username if SQL Server Authentication mode is enabled
        private string m_SelectedSqlInstance = String.Empty; // String containing selected SQL instance from ComboBox that contains instances
        private Passphrase m_Password = new Passphrase(); // Passphrase instance containing password if SQL Server Authentication mode is enabled

        // ObservableCollection that contains all MS SQL instance types supported by client
        public ObservableCollection<DbInstanceType> SqlInstanceTypes { get; set; }
        // ObservableCollection that is filled with instance of selected instance type
        public ObservableCollection<string> SqlInstances { get; set; }
        // IList that contains all existing SQL instances after retrieval
        private IList<SqlInstance> m_SqlInstances;

        // Private constructor due to singleton pattern
        private ServerConnectionViewModel()
            : base()
        {
            NextText = Resources.Messages.DatabaseWizardAttach;
            TestConnectionCommand = new DelegateCommand(ExecuteTestConnectionCommand);
            IsWindowsAuthentication = true;
            SqlInstanceTypes = new ObservableCollection<DbInstanceType>
            {
                new DbInstanceType(DbInstanceTypes.Local, Resources.Messages.MsSqlInstancesLocal),
                new DbInstanceType(DbInstanceTypes.Network, Resources.Messages.MsSqlInstancesNetwork)
            };
            // Local is the default type, so the first search looks for local instances.
            SelectedSqlInstanceType = SqlInstanceTypes.First();
            SqlInstances = new ObservableCollection<string>();
            // LoadSettings runs after the defaults above so a saved instance name and login mode
            // replace them.
            LoadSettings();
            // A saved instance name comes back through SqlInstance, so its presence switches the
            // step to the manually entered instance.
            IsManuallyEnteredInstance = SqlInstance.Length > 0;
        }

        /// <summary>
        /// Lazily created, thread-safe single instance.
        /// </summary>
        private static readonly Lazy<ServerConnectionViewModel> s_Current =
            new Lazy<ServerConnectionViewModel>(delegate { return new ServerConnectionViewModel(); }, true);

        /// <summary>
        /// Single shared instance.
        /// </summary>
        public static ServerConnectionViewModel Current
        {
            get { return s_Current.Value; }
        }

        /// <summary>
        /// ICommand that test connection to specific MS SQL instance.
        /// </summary>
        public ICommand TestConnectionCommand
        {
            get { return m_TestConnectionCommand; }
            set
            {
                if (m_TestConnectionCommand != value)
                {
                    m_TestConnectionCommand = value;
                    RaisePropertyChanged(() => TestConnectionCommand);
                }
            }
        }
        /// <summary>
        /// Indicator whether test connection is enabled.
        /// </summary>
        public bool IsTestConnectionEnabled
        {
            get
            {
                return m_IsTestConnectionEnabled;
            }
            set
            {
                if (m_IsTestConnectionEnabled != value)
                {
                    m_IsTestConnectionEnabled = value;
                    RaisePropertyChanged(() => IsTestConnectionEnabled);
                }
            }
        }
        /// <summary>
        /// Indicator whether Windows Authentication or SQL Server Authentication is enabled.
        /// </summary>
        public bool IsWindowsAuthentication
        {
            get
            {
                return m_IsWindowsAuthentication;
            }
            set
            {
                if (m_IsWindowsAuthentication != value)
                {
                    m_IsWindowsAuthentication = value;
                    RaisePropertyChanged(() => IsWindowsAuthentication);
                    Validate();
                }
            }
        }
        /// <summary>
        /// Indicator whether last test connection gave result.
        /// </summary>
        public bool IsTestSuccessful
        {
            get
            {
                return m_IsTestSuccessful;
            }
            set
            {
                if (m_IsTestSuccessful != value)
                {
                    m_IsTestSuccessful = value;
                    RaisePropertyChanged(() => IsTestSuccessful);
                }
            }
        }
        /// <summary>
        /// Indicator whether last test connection failed.
        /// </summary>
        public bool IsTestFailed
        {
            get
            {
                return m_IsTestFailed;
            }
            set
            {
                if (m_IsTestFailed != value)
                {
                    m_IsTestFailed = value;
                    RaisePropertyChanged(() => IsTestFailed);
                }
            }
        }
        /// <summary>
        /// Indicator whether SQL instance is entered manually.
        /// </summary>
        public bool IsManuallyEnteredInstance
        {
            get
            {
                return m_IsManuallyEnteredInstance;
            }
            set
            {
                if (m_IsManuallyEnteredInstance != value)
                {
                    m_IsManuallyEnteredInstance = value;
                    RaisePropertyChanged(() => IsManuallyEnteredInstance);
                    Validate();
                }
            }
        }
        /// <summary>
        /// Indicator whether application is searching for local or network MS SQl instance.
        /// </summary>
        public bool IsSearchBusy
        {
            get
            {
                return m_IsSearchBusy;
            }
            set
            {
                if (m_IsSearchBusy != value)
                {
                    m_IsSearchBusy = value;
                    RaisePropertyChanged(() => IsSearchBusy);
                }
            }
        }
        /// <summary>
        /// String containing text entered manually by user in TextBox.
        /// </summary>
        public string SqlInstance
        {
            get
            {
                return m_SqlInstance;
            }
            set
            {
                if (m_SqlInstance != value)
                {
                    m_SqlInstance = value;
                    RaisePropertyChanged(() => SqlInstance);
                    Validate();
                }
            }
        }
        /// <summary>
        /// String containing username if SQL Server Authentication mode is enabled.
        /// </summary>
        public string Username
        {
            get
            {
                return m_Username;
            }
            set
            {
                if (m_Username != value)
                {
                    m_Username = value;
                    RaisePropertyChanged(() => Username);
                    Validate();
                }
            }
        }
        /// <summary>
        /// Passphrase instance containing password if SQL Server Authentication mode is enabled.
        /// </summary>
        public Passphrase Password
        {
            get
            {
                return m_Password;
            }
            set
            {
                if (m_Password != value)
                {
                    m_Password = value;
                    RaisePropertyChanged(() => Password);
                }
            }
        }
        /// <summary>
        /// DbInstanceType instance that describes network or local MS SQL instances.
        /// </summary>
        public DbInstanceType SelectedSqlInstanceType
        {
            get
            {
                return m_SelectedSqlInstanceType;
            }
            set
            {
                if (m_SelectedSqlInstanceType != value)
                {
                    m_SelectedSqlInstanceType = value;
                    RaisePropertyChanged(() => SelectedSqlInstanceType);
                }
            }
        }
        /// <summary>
        /// String containing selected SQL instance from ComboBox that contains instances.
        /// </summary>
        public string SelectedSqlInstance
        {
            get
            {
                return m_SelectedSqlInstance;
            }
            set
            {
                if (m_SelectedSqlInstance != value)
                {
                    m_SelectedSqlInstance = value;
                    RaisePropertyChanged(() => SelectedSqlInstance);
                    Validate();
                }
            }
        }

        /// <summary>
        /// CancellationTokenSource instance for controlling asynchronous processes.
        /// </summary>
        public CancellationTokenSource SqlInstancesCancellationToken { get; private set; }
        /// <summary>
        /// Indicator whether application was manually canceld.
        /// </summary>
        public bool IsCancelled
        {
            get
            {
                return m_IsCancelled;
            }
            set
            {
                // Stops a running instance search so its completion handler does not refill the
                // list after cancel.
                if (SqlInstancesCancellationToken != null)
                {
                    if (!SqlInstancesCancellationToken.IsCancellationRequested)
                    {
                        SqlInstancesCancellationToken.Cancel();
                    }
                }
                m_IsCancelled = value;
                // Clearing the busy flag lets Validate treat the selection as final again.
                IsSearchBusy = false;
                // Only the loading placeholder is removed; a finished list is kept for the next
                // visit.
                if (SqlInstances.Count > 0)
                {
                    if (SqlInstances.First().CompareTo(Resources.Messages.MsSqlInstanceLoading) == 0)
                    {
                        SqlInstances.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Event-handler for WizardWindow's ViewLoaded event
        /// </summary>
        public void OnViewLoaded()
        {
            // Test results and the password are reset on every visit, so a new password must be
            // typed before SQL login can continue.
            IsBackEnabled = true;
            IsTestSuccessful = false;
            IsTestFailed = false;
            Password = new Passphrase();
            // Only searches when the list is empty, so returning to the step keeps an earlier
            // result.
            ReloadSqlInstances();
            Validate();
        }
        /// <summary>
        /// Event-handler for PasswordBox's PasswordChanged event.
        /// </summary>
        /// <param name="sender">Object that called event-handler</param>
        /// <param name="e">RoutedEventArgs argument</param>
        public void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // Casting with as means a sender that is not a PasswordBox throws
            // NullReferenceException here.
            Password = new Passphrase((sender as PasswordBox).SecurePassword);
            Validate();
        }

        /// <summary>
        /// ICommand that test connection to specific MS SQL instance.
        /// </summary>
        private void ExecuteTestConnectionCommand()
        {
            try
            {
                // The test runs on the UI thread and blocks it, so the wait cursor is the only
                // feedback; finally restores it even if the test throws.
                Mouse.OverrideCursor = Cursors.Wait;
                // If ServerConnectionView is in Windows authentication mode and entered instance is selected
                if (IsWindowsAuthentication && IsManuallyEnteredInstance)
                {
                    IsTestSuccessful = Smo.Instance.TestConnectionWindows(SqlInstance);
                }
                // If ServerConnectionView is in Windows authentication mode and selected instance is selected
                else if (IsWindowsAuthentication)
                {
                    IsTestSuccessful = Smo.Instance.TestConnectionWindows(SelectedSqlInstance);
                }
                // If ServerConnectionView is NOT in Windows authentication mode and entered instance is selected
                else if (IsManuallyEnteredInstance)
                {
                    IsTestSuccessful = Smo.Instance.TestConnectionSql(SqlInstance, Username, Password.ToString());
                }
                // If ServerConnectionView is NOT in Windows authentication mode and selected instance is selected
                else
                {
                    IsTestSuccessful = Smo.Instance.TestConnectionSql(SelectedSqlInstance, Username, Password.ToString());
                }
                // Both flags are set so the view can show success, failure or, before any test,
                // neither.
                IsTestFailed = !IsTestSuccessful;
                if (IsTestSuccessful)
                {
                    // Settings are saved only after a working connection, so the config never
                    // holds a failing server.
                    SaveSettings();
                }
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
        /// <summary>
        /// Validate authentication mode based on stored authentication mode.
        /// </summary>
        public void Validate()
        {
            // Check if enabled instance type is network or local and if its search is complete and if its selected instance is existing
            if (((IsManuallyEnteredInstance == true) && (!String.IsNullOrEmpty(SqlInstance))) || ((IsManuallyEnteredInstance == false) && (IsSearchBusy == false) && (!String.IsNullOrEmpty(SelectedSqlInstance))))
            {
                // If authentication mode is set to Windows or SQL Server authentication with provided username and password
                if (IsWindowsAuthentication || (!String.IsNullOrEmpty(Username) && Password.ToString().Length > 0))
                {
                    // Next and Test Connection are always enabled or disabled together.
                    IsNextEnabled = true;
                    IsTestConnectionEnabled = true;
                }
                else
                {
                    IsNextEnabled = false;
                    IsTestConnectionEnabled = false;
                    return;
                }
            }
            else
            {
                IsNextEnabled = false;
                IsTestConnectionEnabled = false;
                return;
            }
        }
        /// <summary>
        /// Retrieves local or network MS SQL instances asynchronously based on enabled instance type (Local or Network).
        /// </summary>
        public void GetSqlInstances()
        {
            // Set indicator whether application is searching for local or network MS SQl instance to true and clear
            IsSearchBusy = true;
            // The placeholder is selected so the combo box shows it, and Validate keeps Next
            // disabled while IsSearchBusy is true.
            SqlInstances.Clear();
            SqlInstances.Add(Resources.Messages.MsSqlInstanceLoading);
            SelectedSqlInstance = SqlInstances.First();
            // IObserver for asynchronous processing
            var observer = Observer.Create<IList<SqlInstance>>(
                delegate(IList<SqlInstance> instances)
                {
                    // A null result keeps the previous list, which the completion handler then
                    // shows again.
                    if (instances != null)
                    {
                        m_SqlInstances = instances;
                    }
                },
                delegate(Exception ex)
                {
                    // On error the list is left empty, so the next visit of the step searches
                    // again; a typed instance can still be used.
                    SqlInstancesCancellationToken.Dispose();
                    SqlInstancesCancellationToken = null;
                    SqlInstances.Clear();
                    SelectedSqlInstance = null;
                    IsSearchBusy = false;
                    Validate();
                },
                delegate
                {
                    SqlInstancesCancellationToken.Dispose();
                    SqlInstancesCancellationToken = null;
                    // Runs on the dispatcher because of ObserveOnDispatcher, so the bound
                    // collection can be changed here.
                    SqlInstances.Clear();
                    foreach (SqlInstance sqlInstance in m_SqlInstances)
                    {
                        SqlInstances.Add(sqlInstance.Name);
                    }
                    // No instance found leaves nothing selected, not the loading placeholder.
                    SelectedSqlInstance = SqlInstances.FirstOrDefault();
                    IsSearchBusy = false;
                    Validate();
                }
            );
            // Check if cancellation token is not null and create new one after old one is disposed
            if (SqlInstancesCancellationToken != null)
            {
                // A search still running is cancelled before the new token source replaces it.
                if (!SqlInstancesCancellationToken.IsCancellationRequested)
                {
                    SqlInstancesCancellationToken.Cancel();
                }
            }
            SqlInstancesCancellationToken = new CancellationTokenSource();
            CancellationToken token = SqlInstancesCancellationToken.Token;
            // Registering the subscription's Dispose on the token means cancelling the token
            // unsubscribes the observer, so a stale search cannot update the list.
            token.Register(
                // Create function for asynchronous processing
                Observable.ToAsync<IList<SqlInstance>>(
                    delegate
                    {
                        IList<SqlInstance> instances;
                        // Check enabled selected instance type
                        if (SelectedSqlInstanceType.Type == DbInstanceTypes.Local)
                        {
                            instances = Smo.Instance.RetrieveSqlInstances(false);
                        }
                        else if (SelectedSqlInstanceType.Type == DbInstanceTypes.Network)
                        {
                            instances = Smo.Instance.RetrieveSqlInstances(true);
                        }
                        else
                        {
                            // Any other type gives an empty list, so the combo box ends up empty
                            // and Next stays disabled.
                            instances = new List<SqlInstance>();
                        }
                        return instances;
                    }
                )().ObserveOnDispatcher().SubscribeSafe(observer).Dispose
            );
        }
        /// <summary>
        /// Retrieves local or network MS SQL instances asynchronously based on enabled instance type (Local or Network) if List is not loaded.
        /// </summary>
        public void ReloadSqlInstances()
        {
            // An empty list means no search has run or the last one was cancelled.
            if (SqlInstances.Count == 0)
            {
                GetSqlInstances();
            }
        }
        /// <summary>
        /// Loads settings from application configuration file.
        /// </summary>
        private void LoadSettings()
        {
            SqlInstance instance;
            if (MsSqlServerSection.TryLoadConfiguration(out instance))
            {
                SqlInstance = instance.Name;
                // Only the user name is restored for SQL login; the password is never loaded.
                if (instance.AuthenticationMode == SmoAuthenticationMode.WindowsAuthentication)
                {
                    IsWindowsAuthentication = true;
                }
                else
                {
                    IsWindowsAuthentication = false;
                    Username = instance.UserName;
                }
            }
        }
        /// <summary>
        /// Saves settings into application configuration file.
        /// </summary>
        private void SaveSettings()
        {
            // The password is left out, so it is never written to the configuration file.
            SqlInstance instance = new SqlInstance();
            // If entered instance is enabled
            if (IsManuallyEnteredInstance)
            {
                instance.Name = SqlInstance;
            }
            else
            {
                instance.Name = SelectedSqlInstance;
            }
            // If Windows authentication is enabled
            if (IsWindowsAuthentication)
            {
                instance.AuthenticationMode = SmoAuthenticationMode.WindowsAuthentication;
            }
            else
            {
                instance.AuthenticationMode = SmoAuthenticationMode.SqlServerAuthentication;
                instance.UserName = Username;
            }
            MsSqlServerSection.SaveConfiguration(instance);
        }

        /// <summary>
        /// Override for BackCommand.
        /// </summary>
        protected override void ExecuteBackCommand()
        {
            // Going back creates a new files view; this step's state stays in the shared instance.
            WizardWindowViewModel.Current.CurrentView = new FilesSelectionView();
        }

        /// <summary>
        /// Override for NextCommand.
        /// </summary>
        protected override void ExecuteNextCommand()
        {
            // FIRST TEST THE CONNECTION
            TestConnectionCommand.Execute(null);
            // IF THE TEST CONNECTION IS SUCCESSFUL THEN ATTACH DATABASE
            if (IsTestSuccessful)
            {
                // Unlike the saved settings, this copy carries the password because the attach and
                // later connections need it.
                SqlInstance instance = new SqlInstance();
                // If entered instance is enabled
                if (IsManuallyEnteredInstance)
                {
                    instance.Name = SqlInstance;
                }
                else
                {
                    instance.Name = SelectedSqlInstance;
                }
                // If Windows authentication is enabled
                if (IsWindowsAuthentication)
                {
                    instance.AuthenticationMode = SmoAuthenticationMode.WindowsAuthentication;
                }
                else
                {
                    instance.AuthenticationMode = SmoAuthenticationMode.SqlServerAuthentication;
                    instance.UserName = Username;
                    instance.Password = Password.ToString();
                }
                // The chosen server is handed to the model before ProgressView is shown, which is
                // where the attach uses it.
                DatabaseWizardModel.CurrentSqlInstance = instance;
                WizardWindowViewModel.Current.CurrentView = new ProgressView();
            }
        }

        /// <summary>
        /// Override for CancelCommand.
        /// </summary>
        protected override void ExecuteCancelCommand()
        {
            // Cancels any running search before the base class handles the cancel.
            IsCancelled = true;
            base.ExecuteCancelCommand();
        }
    }
}
