/*
 * Base for each wizard step: Back, Next and Cancel commands, plus their enabled, visible, default
 * and label settings and a CanClose flag. Each setter raises PropertyChanged only when the value
 * actually differs. The constructor binds each command to a virtual method. Back and Next do
 * nothing unless overridden, and Cancel asks the shared window view model to close. Defaults are
 * all buttons enabled and visible, Cancel not default, labels from Messages resources and CanClose
 * true. Subclass constructors override these, since they run after the field initializers.
 */
using System.Linq.Expressions;
using System.Windows.Input;
using ObteZo.ClientInfrastructure.Core;
using ObteZo.CommonControls.Resources;
using Microsoft.Practices.Prism.Commands;

namespace ObteZo.CommonControls.DatabaseWizard.ViewModels
{
    public abstract class WizardStepViewModel : ViewModelBase
    {
        #region Constructor

        protected WizardStepViewModel()
        {
            // DelegateCommand is built without a canExecute, so commands always report executable.
            // Greying out buttons goes through the IsXEnabled properties instead.
            BackCommand = new DelegateCommand(ExecuteBackCommand);
            NextCommand = new DelegateCommand(ExecuteNextCommand);
            CancelCommand = new DelegateCommand(ExecuteCancelCommand);
        }

        #endregion

        #region Properties

        private ICommand m_BackCommand;

        public ICommand BackCommand
        {
            get { return m_BackCommand; }
            set
            {
                // ICommand is compared by reference, so assigning the same command instance raises
                // no notification.
                if (m_BackCommand != value)
                {
                    m_BackCommand = value;
                    RaisePropertyChanged(() => BackCommand);
                }
            }
        }

        private ICommand m_NextCommand;

        public ICommand NextCommand
        {
            get { return m_NextCommand; }
            set
            {
                if (m_NextCommand != value)
                {
                    m_NextCommand = value;
                    RaisePropertyChanged(() => NextCommand);
                }
            }
        }

        private ICommand m_CancelCommand;

        public ICommand CancelCommand
        {
            get { return m_CancelCommand; }
            set
            {
                if (m_CancelCommand != value)
                {
                    m_CancelCommand = value;
                    RaisePropertyChanged(() => CancelCommand);
                }
            }
        }

        /// <summary>
        /// Starts true. A subclass that sets it false in its constructor wins, because base field
        /// initializers run first.
        /// </summary>
        private bool m_IsBackEnabled = true;

        public bool IsBackEnabled
        {
            get { return m_IsBackEnabled; }
            set
            {
                if (m_IsBackEnabled != value)
                {
                    m_IsBackEnabled = value;
                    RaisePropertyChanged(() => IsBackEnabled);
                }
            }
        }

        private bool m_IsNextEnabled = true;

        public bool IsNextEnabled
        {
            get { return m_IsNextEnabled; }
            set
            {
                if (m_IsNextEnabled != value)
                {
                    m_IsNextEnabled = value;
                    RaisePropertyChanged(() => IsNextEnabled);
                }
            }
        }

        private bool m_IsCancelEnabled = true;

        public bool IsCancelEnabled
        {
            get { return m_IsCancelEnabled; }
            set
            {
                if (m_IsCancelEnabled != value)
                {
                    m_IsCancelEnabled = value;
                    RaisePropertyChanged(() => IsCancelEnabled);
                }
            }
        }

        private bool m_IsBackVisible = true;

        public bool IsBackVisible
        {
            get { return m_IsBackVisible; }
            set
            {
                if (m_IsBackVisible != value)
                {
                    m_IsBackVisible = value;
                    RaisePropertyChanged(() => IsBackVisible);
                }
            }
        }

        private bool m_IsNextVisible = true;

        public bool IsNextVisible
        {
            get { return m_IsNextVisible; }
            set
            {
                if (m_IsNextVisible != value)
                {
                    m_IsNextVisible = value;
                    RaisePropertyChanged(() => IsNextVisible);
                }
            }
        }

        private bool m_IsCancelVisible = true;

        public bool IsCancelVisible
        {
            get { return m_IsCancelVisible; }
            set
            {
                if (m_IsCancelVisible != value)
                {
                    m_IsCancelVisible = value;
                    RaisePropertyChanged(() => IsCancelVisible);
                }
            }
        }

        /// <summary>
        /// The only button flag that defaults to false.
        /// </summary>
        private bool m_IsCancelDefault = false;

        public bool IsCancelDefault
        {
            get { return m_IsCancelDefault; }
            set
            {
                if (m_IsCancelDefault != value)
                {
                    m_IsCancelDefault = value;
                    RaisePropertyChanged(() => IsCancelDefault);
                }
            }
        }

        /// <summary>
        /// Read from resources once, when the step instance is created.
        /// </summary>
        private string m_BackText = Messages.DatabaseWizardBack;

        public string BackText
        {
            get { return m_BackText; }
            set
            {
                // String inequality compares contents, so assigning equal text raises no
                // notification.
                if (m_BackText != value)
                {
                    m_BackText = value;
                    RaisePropertyChanged(() => BackText);
                }
            }
        }

        private string m_NextText = Messages.DatabaseWizardNext;

        public string NextText
        {
            get { return m_NextText; }
            set
            {
                if (m_NextText != value)
                {
                    m_NextText = value;
                    RaisePropertyChanged(() => NextText);
                }
            }
        }

        private string m_CancelText = Messages.DatabaseWizardCancel;

        public string CancelText
        {
            get { return m_CancelText; }
            set
            {
                if (m_CancelText != value)
                {
                    m_CancelText = value;
                    RaisePropertyChanged(() => CancelText);
                }
            }
        }

        /// <summary>
        /// Only stored and notified here; ProgressViewModel sets it false while it works.
        /// </summary>
        private bool m_CanClose = true;

        /// <summary>
        /// Gets or sets whether we can close the Wizard.
        /// </summary>
        public bool CanClose
        {
            get { return m_CanClose; }
            set
            {
                if (m_CanClose != value)
                {
                    m_CanClose = value;
                    RaisePropertyChanged(() => CanClose);
                }
            }
        }
        #endregion

        #region Commands Methods

        /// <summary>
        /// Empty default: a step that does not override it has a Back button that does nothing.
        /// </summary>
        protected virtual void ExecuteBackCommand()
        {
        }

        protected virtual void ExecuteNextCommand()
        {
        }

        protected virtual void ExecuteCancelCommand()
        {
            // Raises WizardWindowViewModel.Closed. Closing the actual window is left to that
            // event's subscribers.
            WizardWindowViewModel.Current.Close();
        }

        #endregion
    }
}
