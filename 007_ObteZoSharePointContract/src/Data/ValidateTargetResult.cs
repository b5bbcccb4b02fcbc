/*
 * Carries the result of validating a target location for a source object. It holds the target URL,
 * whether the target already exists (also under the same id), whether a managed path is missing,
 * and the managed paths that can be chosen. Members marked DataMember travel across the data
 * contract. TargetName and HasErrors are not marked, so they exist only on the local instance,
 * where a user picks a managed path and enters a name. Selecting a path clears TargetName, and
 * both that setter and the TargetName setter recompute HasErrors. HasErrors turns true when a
 * wildcard path is selected with no name. The indexer reports the same condition, but only while
 * IsManagedPathMissed is set.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Linq.Expressions;
using ObteZo.SharePoint.Contract.Core;
using ObteZo.SharePoint.Resources;

namespace ObteZo.SharePoint.Contract.Data
{
    [DataContract]
    public class ValidateTargetResult : INotifyPropertyChanged, IDataErrorInfo
    {
        #region [ members ]

        private String m_TargetUrl;
        private Boolean m_IsTargetExist;
        private Boolean m_IsManagedPathMissed;
        /// <summary>
        /// Holds the paths offered for selection; SelectedManagedPath is not checked against this
        /// array.
        /// </summary>
        private ManagedPathInfo[] m_AvailableManagedPathes;
        private bool m_IsExistWithSameId;
        private string m_ExistingIdUrl;
        private string m_OriginalLocation;
	    private ManagedPathInfo m_SelectedManagedPath;
	    private String m_TargetName;
        private Guid m_SourceObjectId;
        private Boolean m_HasErrors;
        #endregion

		#region [ message members ]

        [DataMember]
        public Guid SourceObjectId
        {
            get { return m_SourceObjectId; }
            set
            {
                if (m_SourceObjectId != value)
                {
                    m_SourceObjectId = value;
                    RaisePropertyChanged(() => SourceObjectId);
                }
            }
        }

        [DataMember]
        public String OriginalLocation
        {
            get { return m_OriginalLocation; }
            set
            {
                if (m_OriginalLocation != value)
                {
                    m_OriginalLocation = value;
                    RaisePropertyChanged(() => OriginalLocation);
                }
            }
        }

        [DataMember]
        public String TargetUrl
        {
			get { return m_TargetUrl; }
			set
			{
				if (value == m_TargetUrl) return;

				m_TargetUrl = value;
				RaisePropertyChanged(() => TargetUrl);
			}
        }

        [DataMember]
        public Boolean IsTargetExist
        {
            get { return m_IsTargetExist; }
            set
            {
                if (m_IsTargetExist != value)
                {
                    m_IsTargetExist = value;
                    RaisePropertyChanged(() => IsTargetExist);
                }
            }
        }

        [DataMember]
        public Boolean IsManagedPathMissed
        {
            get { return m_IsManagedPathMissed; }
            set
            {
                if (value == m_IsManagedPathMissed) return;

                m_IsManagedPathMissed = value;
                RaisePropertyChanged(() => IsManagedPathMissed);
            }
        }

        [DataMember]
        public ManagedPathInfo[] AvailableManagedPathes
        {
            get { return m_AvailableManagedPathes; }
            set
            {
                // Arrays are compared by reference, not by contents, so assigning a new array with
                // the same items still raises PropertyChanged.
                if (value == m_AvailableManagedPathes) return;

                m_AvailableManagedPathes = value;
                RaisePropertyChanged(() => AvailableManagedPathes);
            }
        }

        [DataMember]
        public ManagedPathInfo SelectedManagedPath
        {
            get { return m_SelectedManagedPath; }
            set
            {
                if (value == m_SelectedManagedPath) return;

                m_SelectedManagedPath = value;

                // Clears any name entered for the previous path. If TargetName is already null,
                // its setter returns early and does not touch HasErrors, which is why HasErrors is
                // computed again on the next line.
                TargetName = null;
                // Example: selecting a wildcard path leaves TargetName null, so HasErrors becomes
                // true. Selecting a path that is not a wildcard, or null, sets HasErrors to false.
                HasErrors = value != null && value.IsWildcardInclusion && string.IsNullOrEmpty(TargetName);

                // This event is raised after the TargetName and HasErrors events that the
                // selection triggered.
                RaisePropertyChanged(() => SelectedManagedPath);
            }
        }

        /// <summary>
        /// Not a DataMember, so it is left out of serialization and stays null on a deserialized
        /// instance until it is set locally.
        /// </summary>
        public String TargetName
        {
            get { return m_TargetName; }
            set
            {
                if (value == m_TargetName) return;

                m_TargetName = value;

                // Example: under a wildcard path, typing "a" sets HasErrors to false, and clearing
                // the name back to empty sets it to true again. With no selection, or a path that
                // is not a wildcard, it stays false.
                HasErrors = SelectedManagedPath != null && SelectedManagedPath.IsWildcardInclusion && string.IsNullOrEmpty(value);

                RaisePropertyChanged(() => TargetName);
            }
        }

        /// <summary>
        /// The public setter lets other code set this flag directly. It is also overwritten
        /// whenever SelectedManagedPath or TargetName changes. Like TargetName, it is not
        /// serialized.
        /// </summary>
        public bool HasErrors
        {
            get { return m_HasErrors; }
            set
            {
                if (m_HasErrors == value) return;
                m_HasErrors = value;
                RaisePropertyChanged(() => HasErrors);
            }
        }


        [DataMember]
        public Boolean IsExistWithSameId
        {
            get { return m_IsExistWithSameId; }
            set
            {
                if (m_IsExistWithSameId != value)
                {
                    m_IsExistWithSameId = value;
                    RaisePropertyChanged(() => IsExistWithSameId);
                }
            }
        }

        [DataMember]
        public String ExistingIdUrl
        {
            get { return m_ExistingIdUrl; }
            set
            {
                if (value == m_ExistingIdUrl) return;

                m_ExistingIdUrl = value;
                RaisePropertyChanged(() => ExistingIdUrl);
            }
        }
        #endregion


		#region [ property change notification members ]
        
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            // Local copy of the delegate so that a handler removed after the null check is not
            // invoked as null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        protected void RaisePropertyChanged(params string[] propertyNames)
        {
            // A null array throws; an empty array raises nothing.
            if (propertyNames == null) { throw new ArgumentNullException("propertyNames"); }
            foreach (string propertyName in propertyNames) RaisePropertyChanged(propertyName);
        }

        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            string propertyName = PropertySupport.ExtractPropertyName(propertyExpression);
            RaisePropertyChanged(propertyName);
        }

        protected void RaisePropertyChanged<T>(params Expression<Func<T>>[] propertyExpressions)
        {
            if (propertyExpressions == null) throw new ArgumentNullException("propertyExpressions");
            foreach (var propertyExpression in propertyExpressions)
            {
                RaisePropertyChanged(propertyExpression);
            }
        }

        //It's only used for DEBUG mode, RELEASE mode will remove the method 
        [System.Diagnostics.Conditional("DEBUG"), System.Diagnostics.DebuggerStepThrough]
        public void VerifyPropertyName(String propertyName)
        {
            // Verify that the property name matches a real,  
            // public, instance property on this object. 
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                return;
            }
        }
        #endregion

        #region [ IDataErrorInfo ]

        public string this[string columnName]
        {
            get
            {
                string result = string.Empty;

                // All four conditions must hold: IsManagedPathMissed is true, the column is
                // "TargetName", a path is selected, and that path is a wildcard. For example, a
                // wildcard path with an empty name returns the resource message only while
                // IsManagedPathMissed is true, whereas HasErrors ignores that flag.
                if (IsManagedPathMissed && columnName.Equals("TargetName") && SelectedManagedPath != null && SelectedManagedPath.IsWildcardInclusion)
                {
                    result = string.IsNullOrEmpty(TargetName) ? MessageResource.ErrorSiteCollectionNameEmpty : string.Empty;
                }

                return result;
            }
        }

        public string Error
        {
            // Returns null, so no whole-object error is reported; validation happens per column
            // through the indexer.
            get { return null; }
        }

        #endregion
	}
}
