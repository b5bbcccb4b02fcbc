/*
 * Holds one progress task's number, name and status for data binding. Each setter returns early
 * when the value is unchanged, so property-changed fires only on a real change.
 */
using ObteZo.ClientInfrastructure.Models;

namespace ObteZo.CommonControls.ProgressControl
{
    public class TaskInfoItem : Microsoft.Practices.Prism.ViewModel.NotificationObject
    {
        private string m_taskName;
        private TaskStatus m_taskStatus;
        public int TaskNumber
        {
            get
            {
                return m_taskNumber;
            }

            set
            {
                if (value == m_taskNumber)
                    return;

                m_taskNumber = value;
                RaisePropertyChanged( () => TaskNumber );
            }
        }
        /// <summary>
        /// This is the backing field for TaskNumber, and it stays 0 until it is set.
        /// </summary>
        int m_taskNumber;

        public string TaskName
        {
            get
            {
                return m_taskName;
            }

            set
            {
                // Strings compare by value here, so assigning an equal string raises no
                // notification.
                if (value == m_taskName)
                    return;

                m_taskName = value;
                RaisePropertyChanged( () => TaskName );
            }
        }

        public TaskStatus TaskStatus
        {
            get
            {
                return m_taskStatus;
            }

            set
            {
                if (value == m_taskStatus)
                    return;

                m_taskStatus = value;
                RaisePropertyChanged( () => TaskStatus );
            }
        }
    }
}
