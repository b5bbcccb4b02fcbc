/*
 * The panel is driven by Prism events from the aggregator that the service locator returns.
 * ProgressStateChangedEvent shows or hides it, LastTaskStartedEvent sets IsLastTask, and
 * OperationCompletedEvent records JobCompleted and turns the button into Close. The button sends
 * events back: it publishes ProgressStateChangedEvent(false) once finished, or
 * OperationCancelledEvent(true) after a Yes in a confirmation box while cancelling is still
 * possible. CurrentTask, ProgressValue and TotalProgressValue are bindable values that this class
 * only stores and never computes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ObteZo.ClientInfrastructure.Events;
using ObteZo.CommonControls.Resources;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.ServiceLocation;

namespace ObteZo.CommonControls.ProgressControl
{
    /// <summary>
    /// Progress panel of a restore or save to disk operation: its tasks with their status, the task
    /// running, the total progress and a Cancel button that becomes Close once the operation is
    /// over. It shows itself on ProgressStateChangedEvent(true), and Close hides it again
    /// (ProgressStateChangedEvent(false)). The last one created is CurrentInstance.
    /// </summary>
    public partial class ProgressInfoControl : UserControl
    {
        /// <summary>
        /// Dependency properties back the wrappers below so that XAML bindings see each change;
        /// each default is the idle state: no task, zero progress, not finished.
        /// </summary>
        public static readonly DependencyProperty CurrentTaskProperty =
            DependencyProperty.Register("CurrentTask", typeof(string), typeof(ProgressInfoControl), new UIPropertyMetadata(string.Empty));

        public static readonly DependencyProperty IsLastTaskProperty =
            DependencyProperty.Register("IsLastTask", typeof(bool), typeof(ProgressInfoControl), new UIPropertyMetadata(false));

        public static readonly DependencyProperty JobCompletedProperty =
            DependencyProperty.Register("JobCompleted", typeof(bool), typeof(ProgressInfoControl), new UIPropertyMetadata(false));

        public static readonly DependencyProperty ProgressValueProperty =
            DependencyProperty.Register("ProgressValue", typeof(int), typeof(ProgressInfoControl), new UIPropertyMetadata(0));

        public static readonly DependencyProperty TotalProgressValueProperty =
            DependencyProperty.Register("TotalProgressValue", typeof(int), typeof(ProgressInfoControl), new UIPropertyMetadata(0));

        public static readonly DependencyProperty IsFinishedProperty =
            DependencyProperty.Register("IsFinished", typeof(bool), typeof(ProgressInfoControl), new UIPropertyMetadata(false));

        /// <summary>
        /// The default text is Cancel, which matches IsFinished being false, so a new panel offers
        /// cancelling until SetFinishedButtonStatus(true) is called.
        /// </summary>
        public static readonly DependencyProperty ButtonTextProperty =
            DependencyProperty.Register("ButtonText", typeof(string), typeof(ProgressInfoControl), new UIPropertyMetadata(Messages.ProgressInfoControlCancel));

        public ProgressInfoControl()
        {
            // Only this constructor sets TaskList, because its setter is private, so the
            // collection instance stays the same for the panel's lifetime.
            TaskList = new ObservableCollection<TaskInfoItem>();
            InitializeComponent();
            // This is set before the design-mode check, so every construction replaces it, a
            // designer instance included, and with several panels the one built last wins.
            CurrentInstance = this;

            // In design mode the panel stays visible and subscribes to nothing, so the designer
            // never calls the service locator.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            // The panel stays hidden until a ProgressStateChangedEvent(true) arrives.
            Visibility = Visibility.Collapsed;
            IEventAggregator eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>();
            eventAggregator.GetEvent<ProgressStateChangedEvent>().Subscribe(xiVisible => Visibility = xiVisible ? Visibility.Visible : Visibility.Collapsed);
            eventAggregator.GetEvent<LastTaskStartedEvent>().Subscribe(xiStarted => IsLastTask = xiStarted);
            // Completion switches the button to Close whatever the flag is, so a run reported as
            // false also ends with a Close button.
            eventAggregator.GetEvent<OperationCompletedEvent>().Subscribe(xiCompleted =>
            {
                JobCompleted = xiCompleted;
                SetFinishedButtonStatus(true);
            });
        }

        /// <summary>
        /// A static handle on the panel constructed most recently.
        /// </summary>
        public static ProgressInfoControl CurrentInstance { get; private set; }

        public ObservableCollection<TaskInfoItem> TaskList { get; private set; }

        public string CurrentTask
        {
            get { return (string)GetValue(CurrentTaskProperty); }
            set { SetValue(CurrentTaskProperty, value); }
        }

        /// <summary>
        /// Set once the last task has started: there is nothing left to cancel.
        /// </summary>
        public bool IsLastTask
        {
            get { return (bool)GetValue(IsLastTaskProperty); }
            set { SetValue(IsLastTaskProperty, value); }
        }

        public bool JobCompleted
        {
            get { return (bool)GetValue(JobCompletedProperty); }
            set { SetValue(JobCompletedProperty, value); }
        }

        public int ProgressValue
        {
            get { return (int)GetValue(ProgressValueProperty); }
            set { SetValue(ProgressValueProperty, value); }
        }

        /// <summary>
        /// Percent of the tasks done.
        /// </summary>
        public int TotalProgressValue
        {
            get { return (int)GetValue(TotalProgressValueProperty); }
            set { SetValue(TotalProgressValueProperty, value); }
        }

        /// <summary>
        /// True when the button closes the panel, false when it cancels the operation.
        /// </summary>
        public bool IsFinished
        {
            get { return (bool)GetValue(IsFinishedProperty); }
            private set { SetValue(IsFinishedProperty, value); }
        }

        public string ButtonText
        {
            get { return (string)GetValue(ButtonTextProperty); }
            private set { SetValue(ButtonTextProperty, value); }
        }

        /// <summary>
        /// Turns the button into Close (true) or Cancel (false).
        /// </summary>
        public void SetFinishedButtonStatus(bool xiIsFinished)
        {
            // IsFinished decides what OnButtonClick does and ButtonText only what the button says;
            // both have private setters and change together, only here.
            IsFinished = xiIsFinished;
            ButtonText = xiIsFinished ? Messages.ProgressInfoControlClose : Messages.ProgressInfoControlCancel;
        }

        private void OnButtonClick(object xiSender, RoutedEventArgs xiEventArgs)
        {
            IEventAggregator eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>();
            // Finished: the click only publishes the hide event, and this panel's own subscription
            // collapses it.
            if (IsFinished)
            {
                eventAggregator.GetEvent<ProgressStateChangedEvent>().Publish(false);
            }
            else if (!IsLastTask && MessageBox.Show(Application.Current.MainWindow, Messages.CancelOperationText, Messages.CancelOperationCaption,
                         MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // This is reached only before the last task starts and after a Yes; once
                // IsLastTask is true, Cancel does nothing and asks nothing. The button stays
                // Cancel until OperationCompletedEvent arrives.
                eventAggregator.GetEvent<OperationCancelledEvent>().Publish(true);
            }
        }
    }
}
