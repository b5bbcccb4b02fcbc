using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Diagnostics;
using ObteZo.SharePoint.Contract.Core;

namespace ObteZo.SharePoint.Contract.Data
{
	/// <summary>
	/// Only the three DataMember properties are serialized. PropertyChanged subscribers are not, so
	/// a deserialized request starts with none.
	/// </summary>
	[DataContract]
	public class ValidateTargetRequest : INotifyPropertyChanged
	{
		private string m_TargetUrl;
		[DataMember]
		public string TargetUrl
		{
			get { return m_TargetUrl; }
			set 
			{
				// Skipping equal values means listeners see no change event when a property is
				// assigned its current value. String == compares contents ordinally.
				if (value == m_TargetUrl)
					return;

				m_TargetUrl = value;
				RaisePropertyChanged(() => TargetUrl);
			}
		}

		private Guid m_SourceObjectId;
		[DataMember]
		public Guid SourceObjectId
		{
			get { return m_SourceObjectId; }
			set 
			{ 
				if(m_SourceObjectId!=value)
				{
					m_SourceObjectId = value;
					RaisePropertyChanged(() => SourceObjectId);
				}
			}
		}

		private Guid m_RootObjectId;
		[DataMember]
		public Guid RootObjectId
		{
			get { return m_RootObjectId; }
			set 
			{ 
				if(m_RootObjectId != value)
				{
					m_RootObjectId = value;
					RaisePropertyChanged(() => RootObjectId);
				}
			}
		}

		#region INotifyPropertyChanged Members
		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;
		#endregion

		#region Public helpers
		/// <summary>
		/// Raises the <see cref="INotifyPropertyChanged.PropertyChanged"/> event directly.
		/// </summary>
		/// <param name="propertyName">Name of the property.</param>
		protected void RaisePropertyChanged(string propertyName)
		{
			// Copying the delegate first means an unsubscribe on another thread between the null
			// check and the call cannot leave a null handler to invoke.
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Raises the <see cref="INotifyPropertyChanged.PropertyChanged"/>
		/// event for each property.
		/// </summary>
		/// <param name="propertyNames">The properties whose values is changed.</param>
		protected void RaisePropertyChanged(params string[] propertyNames)
		{
			// A null array throws, and an empty array raises nothing.
			if (propertyNames == null)
				throw new ArgumentNullException("propertyNames");

			foreach (string name in propertyNames)
				RaisePropertyChanged(name);
		}

		/// <summary>
		/// Raises the <see cref="PropertyChanged"/> event directly.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="propertyExpression">An expression identifying the property.</param>
		protected void RaisePropertyChanged<T>(System.Linq.Expressions.Expression<Func<T>> propertyExpression)
		{
			// The name is taken from the lambda, so renaming a property with refactoring tools
			// keeps the event name correct.
			string propertyName = PropertySupport.ExtractPropertyName(propertyExpression);
			RaisePropertyChanged(propertyName);
		}

		/// <summary>
		/// Raises the <see cref="PropertyChanged"/> event for each property.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="propertyExpressions">The property expressions.</param>
		protected void RaisePropertyChanged<T>(params System.Linq.Expressions.Expression<Func<T>>[] propertyExpressions)
		{
			if (propertyExpressions == null)
				throw new ArgumentNullException("propertyExpressions");

			foreach (var item in propertyExpressions)
				RaisePropertyChanged(item);
		}
		#endregion

		#region Debugging Aides
		/// <summary>
		/// Warns the developer if this object does not have
		/// a public property with the specified name. This 
		/// method does not exist in a Release build.
		/// </summary>
		[Conditional("DEBUG")]
		[DebuggerStepThrough]
		public void VerifyPropertyName(string propertyName)
		{
			// Verify that the property name exists.
			if (TypeDescriptor.GetProperties(this)[propertyName] == null)
			{
				string msg = "Invalid property name: " + propertyName;
				Debug.Fail(msg);
			}
		}
		#endregion
	}
}
