/*
 * Holds one serializable SharePoint object record, such as a web application, site collection, web
 * site, list or list item, and tracks changes to its fields. Each property setter compares the new
 * value with the stored field and returns early when they are equal; otherwise it stores the value
 * and passes a lambda to the expression overload of RaisePropertyChanged, which turns it into a
 * name and raises PropertyChanged through the string overload. Parent and Children link instances
 * into a tree. ToString prints an indented, multi-line summary of the identity and location
 * fields.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Diagnostics;
using System.Text;
using ObteZo.SharePoint.Contract.Core;

namespace ObteZo.SharePoint.Contract.Data
{
	/// <summary>
	/// DataContractSerializer accepts only declared or listed types, so these KnownType entries let
	/// instances of these types travel where SharePointObject is declared, including through Parent
	/// and Children.
	/// </summary>
	[Serializable]
	[DataContract]
	[KnownType(typeof (List))]
	[KnownType(typeof (WebSite))]
	[KnownType(typeof (ListItem))]
	[KnownType(typeof (SiteCollection))]
	[KnownType(typeof (WebApplication))]
	public class SharePointObject : INotifyPropertyChanged
    {
        private Guid m_Id;
        [DataMember]
        public Guid Id
        {
            get { return m_Id; }
            set 
            {
				// Guid equality compares values, so assigning the same id again raises no event.
				if (value == m_Id)
					return;

                m_Id = value;
                RaisePropertyChanged(() => Id);
            }
        }

        private Guid m_RootObjectId;
        [DataMember]
        public Guid RootObjectId
        {
            get { return m_RootObjectId; }
            set
            {
                if (value == m_RootObjectId)
                    return;

                m_RootObjectId = value;
                RaisePropertyChanged(() => RootObjectId);
            }
        }

		private string m_Title;
		[DataMember]
		public string Title     
		{
			get { return m_Title; }
			set
			{		
				// String == compares contents ordinally; null and empty count as different, so
				// switching between them raises an event.
				if (value == m_Title)
					return;

				m_Title = value;
				RaisePropertyChanged(() => Title);
			}
		}

		private string m_Description;
		[DataMember]
		public string Description
		{
			get { return m_Description; }
			set
			{		
				if (value == m_Description)
					return;

				m_Description = value;
				RaisePropertyChanged(() => Description);
			}
		}

		private string m_WebApplicationName;
		[DataMember]
		public string WebApplicationName
		{
			get { return m_WebApplicationName;}
			set 
			{ 
				if (value == m_WebApplicationName)
					return;

				m_WebApplicationName = value;
				RaisePropertyChanged(() => WebApplicationName);
			}
		}

		private string m_SiteCollectionUrl;
		[DataMember]
		public string SiteCollectionUrl
		{
			get { return m_SiteCollectionUrl;}
			set 
			{ 
				if (value == m_SiteCollectionUrl)
					return;

				m_SiteCollectionUrl = value;
				RaisePropertyChanged(() => SiteCollectionUrl);
			}
		}

		private Guid m_SiteCollectionId;
		[DataMember]
		public Guid SiteCollectionId
		{
			get { return m_SiteCollectionId;}
			set 
			{ 
				if (value == m_SiteCollectionId)
					return;

				m_SiteCollectionId = value;
				RaisePropertyChanged(() => SiteCollectionId);
			}
		}

		private Guid m_ParentWebId;
		[DataMember]
		public Guid ParentWebId
		{
			get { return m_ParentWebId;}
			set 
			{ 
				if (value == m_ParentWebId)
					return;

				m_ParentWebId = value;
				RaisePropertyChanged(() => ParentWebId);
			}
		}

		private Guid m_RootFolderId;
		[DataMember]
		public Guid RootFolderId
		{
			get { return m_RootFolderId;}
			set 
			{ 
				if (value == m_RootFolderId)
					return;

				m_RootFolderId = value;
				RaisePropertyChanged(() => RootFolderId);
			}
		}

		private Guid m_ListId;
		[DataMember]
		public Guid ListId
		{
			get { return m_ListId;}
			set 
			{ 
				if (value == m_ListId)
					return;

				m_ListId = value;
				RaisePropertyChanged(() => ListId);
			}
		}

		private string m_Url;
		[DataMember]
		public string Url
		{
			get { return m_Url; }
			set
			{
				if (value == m_Url)
					return;

				m_Url = value;
				RaisePropertyChanged(()=>Url);
			}
		}

        private string m_RelativeUrl;
        [DataMember]
        public string RelativeUrl
        {
            get { return m_RelativeUrl; }
            set
            {
                if (value == m_RelativeUrl)
                    return;

                m_RelativeUrl = value;
                RaisePropertyChanged(() => RelativeUrl);
           }
	   }

		private string m_CreatedBy;
		[DataMember]
		public string CreatedBy
		{
			get { return m_CreatedBy; }
			set
			{
				if (value == m_CreatedBy)
					return;
				
				m_CreatedBy = value;
				RaisePropertyChanged(() => CreatedBy);
			}
		}

		private DateTime m_Created;
		[DataMember]
		public DateTime Created
		{
			get { return m_Created; }
			set
			{ 
				// DateTime == compares ticks only, so a value that differs only in Kind is treated
				// as unchanged and not stored.
				if (value == m_Created)
					return;

				m_Created = value;
				RaisePropertyChanged(() => Created);
			}
		}

		private SharePointObject m_Parent;
		[DataMember] 
		public SharePointObject Parent
		{
			get { return m_Parent; }
			set 
			{ 
				// SharePointObject defines no == operator, so this is a reference comparison. A
				// different instance with identical data still replaces the parent and raises the
				// event.
				if (value == m_Parent)
					return;

				m_Parent = value;
				RaisePropertyChanged(() => Parent);
			}
		}

		private bool m_IsRootWebSite;
	    [DataMember]
		public bool IsRootWebSite
		{
			get { return m_IsRootWebSite; }
			set
			{ 
				if (value == m_IsRootWebSite)
					return;

				m_IsRootWebSite = value;
				RaisePropertyChanged(() => IsRootWebSite);
			}
		}

		private bool m_IsCheckedOut;
        [DataMember]
        public bool IsCheckedOut
		{
			get { return m_IsCheckedOut; }
			set
			{ 
				if (value == m_IsCheckedOut)
					return;

				m_IsCheckedOut = value;
				RaisePropertyChanged(() => IsCheckedOut);
			}
		}


		private SharePointObject[] m_Children;
		[DataMember]
		public SharePointObject[] Children
		{
			get 
			{
				return m_Children;
			}
			set 
			{
				// Only replacing the array counts as a change. Setting elements inside the
				// existing array raises no event.
				if (value == m_Children)
					return;

				m_Children = value;
				RaisePropertyChanged(() => Children);
			}
		}

		/// <summary>
		/// This flag is stored separately and is never derived from Children, so it can be true
		/// while Children is null, for example before the children are loaded.
		/// </summary>
		private bool m_HasChildren;
		[DataMember]
		public bool HasChildren
		{
			get 
			{
				return m_HasChildren;
			}
			set
			{
				if (value == m_HasChildren)
					return;
				
				m_HasChildren = value;
				RaisePropertyChanged(() => HasChildren);
			}
		}

		private bool m_IsFolder;
		[DataMember]
		public bool IsFolder
		{
			get { return m_IsFolder; }
			set 
			{ 
				if(m_IsFolder != value)
				{
					m_IsFolder = value;
					RaisePropertyChanged(() => IsFolder);
				}
			}
		}


        /// <summary>
        /// DataContractSerializer skips constructors and field initializers, so this true default
        /// applies only to instances built with new. A deserialized object takes the value from the
        /// payload, or false if the member is absent.
        /// </summary>
        private bool m_IsRestorable = true;
        [DataMember]
        public bool IsRestorable
        {
            get { return m_IsRestorable; }
            set
            {
                if (m_IsRestorable != value)
                {
                    m_IsRestorable = value;
                    RaisePropertyChanged(() => IsRestorable);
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
			// Copying the delegate to a local means that a handler removed on another thread
			// between the check and the call cannot cause a null reference.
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
			// A null array throws, while an empty array raises no events.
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
			// For a lambda such as () => Title, the name is taken from the expression and passed
			// to the single-string overload. A name is never written out by hand, so renaming a
			// property keeps the event name in step.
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
			// All expressions must share the same T. Properties of different types need separate
			// calls.
			if (propertyExpressions == null)
				throw new ArgumentNullException("propertyExpressions");

			// Each expression raises its own event, in array order.
			foreach (var item in propertyExpressions)
				RaisePropertyChanged<T>(item);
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
			// Calls to this method are dropped from builds where DEBUG is not defined.
			// TypeDescriptor returns null for a name that matches no property of this instance,
			// and Debug.Fail then reports the bad name.
			if (TypeDescriptor.GetProperties(this)[propertyName] == null)
			{
				string msg = "Invalid property name: " + propertyName;
				Debug.Fail(msg);
			}
		}
		#endregion

		/// <summary>
		/// The output has one line per field, each indented four spaces and padded so the values
		/// line up.
		/// </summary>
		public override string ToString()
		{
			var sb = new StringBuilder();

			// Id is upper-cased here, but SiteCollectionId below uses the default lower-case Guid
			// format.
			sb.AppendFormat("    Id:               {0}{1}", Id.ToString().ToUpper(), Environment.NewLine);
			// With no parent, the line shows Guid.Empty upper-cased, which is all zeros, the same
			// as a parent whose Id is itself empty.
			sb.AppendFormat("    ParentId:         {0}{1}", Parent != null ? Parent.Id.ToString().ToUpper() : Guid.Empty.ToString().ToUpper(), Environment.NewLine);
			// The ternaries print null and empty text as an empty string, so no value is ever
			// missing from the format.
			sb.AppendFormat("    Title:            {0}{1}", string.IsNullOrEmpty(Title) ? string.Empty : Title, Environment.NewLine);
			sb.AppendFormat("    Description:      {0}{1}", string.IsNullOrEmpty(Description) ? string.Empty : Description, Environment.NewLine);
			sb.AppendFormat("    WebApplication:   {0}{1}", string.IsNullOrEmpty(WebApplicationName) ? string.Empty : WebApplicationName, Environment.NewLine);
			sb.AppendFormat("    Url:              {0}{1}", string.IsNullOrEmpty(Url) ? string.Empty : Url, Environment.NewLine);
			sb.AppendFormat("    SiteCollectionUrl:{0}{1}", string.IsNullOrEmpty(SiteCollectionUrl) ? string.Empty : SiteCollectionUrl, Environment.NewLine);
			sb.AppendFormat("    SiteCollectionId: {0}{1}", SiteCollectionId, Environment.NewLine);
			sb.AppendFormat("    RelativeUrl:      {0}{1}", string.IsNullOrEmpty(RelativeUrl) ? string.Empty : RelativeUrl, Environment.NewLine);
			sb.AppendFormat("    CreatedBy:        {0}{1}", string.IsNullOrEmpty(CreatedBy) ? string.Empty : CreatedBy, Environment.NewLine);
			// Only the date is printed, in the current culture's short format, and the time of day
			// is dropped.
			sb.AppendFormat("    Created:          {0}{1}", Created.ToShortDateString(), Environment.NewLine);
			// The count comes from the array and the bracketed value from the separate flag. Three
			// children with the flag set print "3(True)", and a null array with the flag set
			// prints "0(True)".
			sb.AppendFormat("    HasChildren:      {0}({1}){2}", Children == null ? 0 : Children.Length, HasChildren.ToString(), Environment.NewLine);
						
			return sb.ToString();
		}
	}
}
