/*
 * Holds one list item or document: its id, name, web site URLs, extension, size and versions, as a
 * serializable contract built on SharePointObject. Each property setter returns early when the new
 * value equals the stored one, so the base class's RaisePropertyChanged fires only on a real
 * change. ToString extends the base text with indented lines for the main fields, then each
 * version's own text.
 */
namespace ObteZo.SharePoint.Contract.Data
{
    using System;
    using System.Text;
    using System.Runtime.Serialization;
    using ObteZo.SharePoint.Contract.Core;

    /// <summary>
    /// The serializer works through the public properties marked below, not the backing fields, so
    /// incoming values pass through the setters.
    /// </summary>
    [DataContract]
    public class ListItem : SharePointObject
    {
        /// <summary>
        /// Backing fields, written only by the matching property setters after their equality
        /// check.
        /// </summary>
        private int m_ListItemId;
        private string m_Name;
        private string m_WebSiteFullUrl;
        private string m_WebSiteRelativeUrl;
        private string m_Extension;
        private bool m_IsDocument;
        private string m_DocumentName;
        private FileVersion[] m_Versions;
        private uint m_FileSize;

        #region [Public]
        [DataMember]
        public Int32 ListItemId
        {
            get
            {
                return m_ListItemId;
            }

            set
            {
                // An equal value leaves the field alone and raises no notification, so setting 5
                // twice in a row raises at most one change.
                if (value == m_ListItemId)
                {
                    return;
                }

                m_ListItemId = value;
                RaisePropertyChanged(() => ListItemId);
            }
        }

        /// <summary>
        /// Unsigned 32-bit, so the value ranges from 0 to 4,294,967,295 and cannot be negative.
        /// </summary>
        [DataMember]
        public UInt32 FileSize
        {
            get
            {
                return this.m_FileSize;
            }

            set
            {
                if (value == this.m_FileSize)
                {
                    return;
                }

                this.m_FileSize = value;
                this.RaisePropertyChanged(() => FileSize);
            }
        }

        [DataMember]
        public string Name
        {
            get
            {
                return m_Name;
            }

            set
            {
                // String == compares contents, so an equal string from another instance raises no
                // change, and null equals only null.
                if (value == m_Name)
                {
                    return;
                }

                m_Name = value;
                RaisePropertyChanged(() => Name);
            }
        }

        [DataMember]
        public string WebSiteFullUrl
        {
            get
            {
                return this.m_WebSiteFullUrl;
            }

            set
            {
                if (value == this.m_WebSiteFullUrl)
                {
                    return;
                }

                this.m_WebSiteFullUrl = value;
                this.RaisePropertyChanged(() => WebSiteFullUrl);
            }
        }

        [DataMember]
        public string WebSiteRelativeUrl
        {
            get
            {
                return this.m_WebSiteRelativeUrl;
            }

            set
            {
                if (this.m_WebSiteRelativeUrl == value)
                {
                    return;
                }

                this.m_WebSiteRelativeUrl = value;
                this.RaisePropertyChanged(() => WebSiteRelativeUrl);
            }
        }


        [DataMember]
        public bool IsDocument
        {
            get
            {
                return m_IsDocument;
            }

            set
            {
                if (value == m_IsDocument)
                {
                    return;
                }

                m_IsDocument = value;
                RaisePropertyChanged(() => IsDocument);
            }
        }

        [DataMember]
        public string DocumentName
        {
            get
            {
                return m_DocumentName;
            }

            set
            {
                if (m_DocumentName == value)
                {
                    return;
                }

                m_DocumentName = value;
                RaisePropertyChanged(() => DocumentName);
            }
        }

        [DataMember]
        public string Extension
        {
            get
            {
                return m_Extension;
            }

            set
            {
                if (value == m_Extension)
                {
                    return;
                }

                m_Extension = value;
                RaisePropertyChanged(() => Extension);
            }
        }

        [DataMember]
        public FileVersion[] Versions
        {
            get
            {
                return m_Versions;
            }

            set
            {
                // Arrays compare by reference: a new array holding the same versions still counts
                // as a change, while editing elements of the stored array raises nothing.
                if (m_Versions == value)
                {
                    return;
                }

                m_Versions = value;
                RaisePropertyChanged(() => Versions);
            }
        }
        #endregion
        #region [Overries]

        /// <summary>
        /// Starts from the base class text, then appends labelled, indented lines, each ended with
        /// Environment.NewLine.
        /// </summary>
        public override string ToString()
        {
            StringBuilder strResult = new StringBuilder();

            strResult.Append( base.ToString());
            strResult.AppendFormat("    ListItemId:       {0}{1}", this.ListItemId, Environment.NewLine);
            // A missing parent prints Guid.Empty in the same upper-case form as a real parent's
            // id, so this line always has a value.
            strResult.AppendFormat("    ParentListItemId: {0}{1}", this.Parent == null ? Guid.Empty.ToString().ToUpper() : this.Parent.Id.ToString().ToUpper(), Environment.NewLine);
            // Null and empty names both print as nothing after the label.
            strResult.AppendFormat("    Name:             {0}{1}", String.IsNullOrEmpty(this.Name) ? String.Empty : this.Name, Environment.NewLine);
            strResult.AppendFormat("    WebSiteFullUrl:   {0}{1}", String.IsNullOrEmpty(this.WebSiteFullUrl) ? String.Empty : this.WebSiteFullUrl, Environment.NewLine);

            strResult.AppendFormat("    IsDocument:       {0}{1}", this.IsDocument, Environment.NewLine);
            strResult.AppendFormat("    Extension:        {0}{1}", String.IsNullOrEmpty(this.Extension) ? String.Empty : this.Extension, Environment.NewLine);
            // A null version array prints a count of 0, like an empty one, and the loop below then
            // adds nothing.
            strResult.AppendFormat("    Versions:         {0}{1}", this.Versions != null ? this.Versions.Length : 0, Environment.NewLine);
  
            if (this.Versions != null)
            {
                foreach (FileVersion version in this.Versions)
                {
                    // Each version adds its own ToString text and a line break after the count
                    // line.
                    strResult.AppendFormat("{0}{1}", version.ToString(), Environment.NewLine);
                }
            }

            return strResult.ToString();
        }
        #endregion
    }
}
