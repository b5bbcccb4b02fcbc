/*
 * Shared state of the wizard window: the view being shown and a Closed event. Steps move the
 * wizard by assigning CurrentView. That setter notifies both CurrentView and CurrentViewModel,
 * which is derived from the view's DataContext. Close only raises Closed, so closing the window is
 * up to whoever subscribes. A single instance is created lazily and reached through Current.
 */
using System;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Practices.Prism.ViewModel;

namespace ObteZo.CommonControls.DatabaseWizard.ViewModels
{
    public class WizardWindowViewModel : NotificationObject
    {
        #region Public Properties

        /// <summary>
        ///     Gets or sets Wizard Window
        /// </summary>
        public Window WizardWindow { get; set; }

        #endregion

        #region Constructor

        private WizardWindowViewModel()
        {
        }

        #endregion

        #region Singleton Instance

        private static readonly Lazy<WizardWindowViewModel> s_Current =
            new Lazy<WizardWindowViewModel>(() => new WizardWindowViewModel());

        public static WizardWindowViewModel Current
        {
            get { return s_Current.Value; }
        }

        #endregion

        #region Vars & Props

        private UserControl m_CurrentView;

        public UserControl CurrentView
        {
            get { return m_CurrentView; }

            set
            {
                // Equals handles null on either side; assigning the view already shown does
                // nothing.
                if (!Equals(m_CurrentView, value))
                {
                    m_CurrentView = value;
                    RaisePropertyChanged(() => CurrentView);
                    // CurrentViewModel has no field of its own, so it must be announced whenever
                    // the view changes.
                    RaisePropertyChanged(() => CurrentViewModel);
                }
            }
        }

        public WizardStepViewModel CurrentViewModel
        {
            // Null when the view's DataContext is not a WizardStepViewModel.
            get { return CurrentView.DataContext as WizardStepViewModel; }
        }

        #endregion

        #region Events

        public event EventHandler Closed;
        #endregion

        #region Commands Methods

        public void Close()
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke.
            EventHandler handler = Closed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        #endregion
    }
}
