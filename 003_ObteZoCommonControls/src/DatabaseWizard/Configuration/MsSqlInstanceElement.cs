using System.Configuration;

namespace ObteZo.CommonControls.DatabaseWizard.Configuration
{
    /// <summary>
    /// Represents a Sql Server instance.
    /// </summary>
    public class MsSqlInstanceElement : ConfigurationElement
    {
        /// <summary>
        /// Instance name.
        /// </summary>
        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        [StringValidator(InvalidCharacters = "~!#$%^", MinLength = 0, MaxLength = 512)]
        public string Name
        {
            // Required and used as the collection key. The validators reject ~!#$%^ and anything
            // over 512 characters.
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        /// <summary>
        /// Connection mode. Mixed or Windows.
        /// </summary>
        [ConfigurationProperty("mode", IsRequired = false, IsKey = true)]
        [StringValidator(InvalidCharacters = "~!#$%^", MinLength = 0, MaxLength = 512)]
        public string Mode
        {
            // Parsed case-insensitively into SmoAuthenticationMode on load. Empty or unknown text
            // falls back to Windows.
            get { return (string)this["mode"]; }
            set { this["mode"] = value; }
        }

        /// <summary>
        /// Username for non Windows connection mode.
        /// </summary>
        [ConfigurationProperty("userName", IsRequired = false, IsKey = true)]
        [StringValidator(InvalidCharacters = "~!#$%^", MinLength = 0, MaxLength = 512)]
        public string UserName
        {
            get { return (string)this["userName"]; }
            set { this["userName"] = value; }
        }
    }
}
