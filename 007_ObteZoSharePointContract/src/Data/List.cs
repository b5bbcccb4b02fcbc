/*
 * Describes a list as a data contract with change notification, and defines TaskResult, the
 * outcome code carried by query state. Each setter stores the value and calls RaisePropertyChanged
 * only when it differs from the stored one, so assigning the same value twice raises nothing.
 * ToString appends the list fields to the base text.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace ObteZo.SharePoint.Contract.Data
{
    [Serializable]
    [DataContract]
    public class List : SharePointObject
    {
        #region Constructors

        public List()
        {
        }

        #endregion
        #region Properties

        private string m_templateType;
        [DataMember]
        public string TemplateType
        {
            get { return m_templateType; }
            set
            {
                // String == compares by value, ordinally, so an equal but distinct string instance
                // counts as unchanged; null equals null.
                if (value == m_templateType) return;
                m_templateType = value;
                RaisePropertyChanged(() => TemplateType);
            }
        }

        private string m_baseType;
        [DataMember]
        public string BaseType
        {
            get { return m_baseType; }
            set
            {
                if (value == m_baseType) return;
                m_baseType = value;
                RaisePropertyChanged(() => BaseType);
            }
        }

        private bool m_isLibrary;
        [DataMember]
        public bool IsLibrary
        {
            get { return m_isLibrary; }
            set
            {
                // bool.Equals compares values, so only a flip between false and true notifies.
                if (value.Equals(m_isLibrary)) return;
                m_isLibrary = value;
                RaisePropertyChanged(() => IsLibrary);
            }
        }

        private string m_parentWebUrl;
        [DataMember]
        public string ParentWebUrl
        {
            get { return m_parentWebUrl; }
            set
            {
                if (value == m_parentWebUrl) return;
                m_parentWebUrl = value;
                RaisePropertyChanged(()=>ParentWebUrl);
            }
        }

        #endregion

        #region Overrides
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(base.ToString());
            // Null or empty text prints as an empty field; the padded labels keep the values
            // aligned in one column.
            sb.AppendFormat("    TemplateType: {0}{1}", string.IsNullOrEmpty(TemplateType) ? string.Empty : TemplateType, Environment.NewLine);
            sb.AppendFormat("    BaseType:     {0}{1}", string.IsNullOrEmpty(BaseType) ? string.Empty : BaseType, Environment.NewLine);
            sb.AppendFormat("    IsLibrary:    {0}{1}", IsLibrary.ToString(), Environment.NewLine);
            sb.AppendFormat("    ParentWebUrl: {0}{1}", string.IsNullOrEmpty(ParentWebUrl) ? string.Empty : ParentWebUrl, Environment.NewLine);
            // ParentWebId is rendered through ToString and upper-cased.
            sb.AppendFormat("    ParentWebId:  {0}{1}", ParentWebId.ToString().ToUpper(), Environment.NewLine);
            return sb.ToString();
        }
        #endregion
    }

    /// <summary>
    /// Serialized by name through EnumMember; Error is the first member, value 0, so it is what an
    /// unset TaskResult field holds.
    /// </summary>
    [DataContract]
    public enum TaskResult
    {
        [EnumMember]
        Error,
        [EnumMember]
        Completed,
        [EnumMember]
        MoreData,
        [EnumMember]
        CompletedWithWarnings,
        [EnumMember]
        Canceled,
        [EnumMember]
        SkipError
    }
}
