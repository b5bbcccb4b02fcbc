/*
 * Describes a web site as a data contract with change notification: its template name and id, a
 * configuration number and a language id. Each setter updates its field and calls
 * RaisePropertyChanged only when the new value differs from the stored one. ToString extends the
 * base text with these values and IsRootWebSite but leaves out Configuration.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Text;

namespace ObteZo.SharePoint.Contract.Data
{
    [DataContract]
    public class WebSite : SharePointObject
    {
        #region Properties
        private string m_webtemplate;
        [DataMember]
        public string Webtemplate
        {
            get { return m_webtemplate; }
            set
            {
                if (value == m_webtemplate) return;
                m_webtemplate = value;
                RaisePropertyChanged(() => Webtemplate);
            }
        }

        private int m_webtemplateId;
        [DataMember]
        public int WebtemplateId
        {
            get { return m_webtemplateId; }
            set
            {
                // Equals on value types compares values, so reassigning the same id raises
                // nothing.
                if (value.Equals(m_webtemplateId)) return;
                m_webtemplateId = value;
                RaisePropertyChanged(() => WebtemplateId);
            }
        }

        private short m_configuration;
        [DataMember]
        public short Configuration
        {
            get { return m_configuration; }
            set
            {
                if (value.Equals(m_configuration)) return;
                m_configuration = value;
                RaisePropertyChanged(() => Configuration);
            }
        }

        private uint m_languageId;
        [DataMember]
        public uint LanguageId
        {
            get { return m_languageId; }
            set
            {
                if (value.Equals(m_languageId)) return;
                m_languageId = value;
                RaisePropertyChanged(() => LanguageId);
            }
        }

        #endregion

        #region Public methods
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(base.ToString());
            // Formatted with the invariant culture, so a value such as -1 prints as "-1" whatever
            // the locale; ToUpper does not change digits.
            sb.AppendFormat("    WebTemplateId:    {0}{1}", WebtemplateId.ToString(CultureInfo.InvariantCulture).ToUpper(), Environment.NewLine);
            // Null or empty template names print as an empty field.
            sb.AppendFormat("    WebTemplate:      {0}{1}", string.IsNullOrEmpty(Webtemplate) ? string.Empty : Webtemplate, Environment.NewLine);
            sb.AppendFormat("    IsRootWebSite:    {0}{1}", IsRootWebSite, Environment.NewLine);
            // Printed as a plain unsigned number, 0 when never set.
            sb.AppendFormat("    LanguageId:       {0}{1}", LanguageId, Environment.NewLine);
            return sb.ToString();
        }
        #endregion
    }
}
