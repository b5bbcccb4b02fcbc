/*
 * Describes a managed path as a serializable data-contract object with a name and a
 * wildcard-inclusion flag, and reports its changes and validation errors to bound views. Each
 * setter stores a new value only when it differs from the current one. It then raises
 * PropertyChanged through the expression overload, which gets the property name from
 * PropertySupport.ExtractPropertyName and passes it to the string overload. The indexer checks
 * Name only for wildcard paths, so a path that is not a wildcard is never reported as invalid.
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
    public class ManagedPathInfo : INotifyPropertyChanged, IDataErrorInfo
    {
        #region [ members ]

        private String m_Name;

	    private Boolean m_IsWildcardInclusion;
	    #endregion

		#region [ message members ]

        [DataMember]
        public String Name
        {
			get { return m_Name; }
			set
			{
				// Equal values return early, so assigning the same name twice raises no second
				// PropertyChanged event.
				if (value == m_Name) return;

				m_Name = value;
				RaisePropertyChanged(() => Name);
			}
        }

        [DataMember]
        public Boolean IsWildcardInclusion
        {
            get { return m_IsWildcardInclusion; }
            set
            {
                if (m_IsWildcardInclusion != value)
                {
                    m_IsWildcardInclusion = value;
                    RaisePropertyChanged(() => IsWildcardInclusion);
                }
            }
        }
        #endregion


		#region [ property change notification members ]
        
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            // The delegate is copied to a local so that a handler removed between the null check
            // and the call cannot lead to invoking null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        protected void RaisePropertyChanged(params string[] propertyNames)
        {
            // A null array throws, while an empty array raises no events.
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

                // Example: with IsWildcardInclusion true and Name empty, asking for "Name" returns
                // the resource message. Any other column, or a path that is not a wildcard, yields
                // an empty string, which IDataErrorInfo reads as no error. columnName is only read
                // when the flag is true, so a null column name throws only in that case.
                if (IsWildcardInclusion && columnName.Equals("Name"))
                {
                    result = string.IsNullOrEmpty(Name) ? MessageResource.ErrorSiteCollectionNameEmpty : string.Empty;
                }

                return result;
            }
        }

        public string Error
        {
            // Returns null, so no object-level error is ever reported and all validation goes
            // through the indexer.
            get { return null; }
        }

        #endregion
	}
}
