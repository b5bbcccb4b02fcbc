/*
 * Holds one version of a file as a serializable data contract: when and by whom it was created,
 * its label, ids, URL, size, level and whether it is the current version. ToString renders each
 * field on its own indented line.
 */
using System;
using System.Runtime.Serialization;

namespace ObteZo.SharePoint.Contract.Data
{
    [Serializable]
    [DataContract]
    public class FileVersion
    {
        [DataMember]
        public DateTime Created { get; set; }

        [DataMember]
        public string CreatedBy { get; set; }

        [DataMember]
        public string VersionLabel { get; set; }

        [DataMember]
        public string CanonicalId { get; set; }

        [DataMember]
        public string Url { get; set; }

        [DataMember]
        public bool IsCurrentVersion { get; set; }

        [DataMember]
        public long Size { get; set; }

        [DataMember]
        public string Level { get; set; }

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            // Starts with object.ToString, the full type name, and the first field line follows it
            // directly without a line break.
            sb.Append(base.ToString());

            // Date and time use the current culture's short patterns, so the text varies by
            // locale; null string fields below print as empty.
            sb.AppendFormat("        Created:          {0}{1}", Created.ToShortDateString() + " " + Created.ToShortTimeString(), Environment.NewLine);
            sb.AppendFormat("        CreatedBy:        {0}{1}", CreatedBy, Environment.NewLine);
            sb.AppendFormat("        VersionLabel:     {0}{1}", VersionLabel, Environment.NewLine);
            sb.AppendFormat("        CanonicalId:      {0}{1}", CanonicalId, Environment.NewLine);
            sb.AppendFormat("        Url:              {0}{1}", Url, Environment.NewLine);
            sb.AppendFormat("        IsCurrentVersion: {0}{1}", IsCurrentVersion, Environment.NewLine);
            sb.AppendFormat("        Size:             {0}{1}", Size, Environment.NewLine);
            sb.AppendFormat("        Level:            {0}{1}", Level, Environment.NewLine);

            return sb.ToString();
        }
    }
}
