/*
 * Describes a SQL Server instance and the credentials used to reach it, as a plain settable record
 * whose text form hides the password.
 */
using System;
using System.Text;

namespace ObteZo.Framework
{
    public sealed class SqlInstance
    {
        /// <summary>
        /// Every string starts empty rather than null, both flags start false, and authentication
        /// defaults to Windows authentication.
        /// </summary>
        public SqlInstance()
        {
            this.Name = string.Empty;
            this.Server = string.Empty;
            this.Instance = string.Empty;
            this.IsClustered = false;
            this.Version = string.Empty;
            this.IsLocal = false;
            this.IsDefault = false;
            this.ConnectionString = string.Empty;
            this.UserName = string.Empty;
            this.Password = string.Empty;
            this.AuthenticationMode = SmoAuthenticationMode.WindowsAuthentication;
        }

        public string Name { get; set; }

        public string Server { get; set; }

        public string Instance { get; set; }

        public bool IsClustered { get; set; }

        public string Version { get; set; }

        public bool IsLocal { get; set; }

        public bool IsDefault { get; set; }

        public string ConnectionString { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public SmoAuthenticationMode AuthenticationMode { get; set; }

        /// <summary>
        /// Builds Key:value pairs joined by semicolons, with none after the last; IsDefault is not
        /// included.
        /// </summary>
        public override string ToString()
        {
            StringBuilder retVal = new StringBuilder();

            retVal.AppendFormat("Name:{0};", this.Name);
            retVal.AppendFormat("Server:{0};", this.Server);
            retVal.AppendFormat("Instance:{0};", this.Instance);
            retVal.AppendFormat("IsClustered:{0};", this.IsClustered);
            retVal.AppendFormat("Version:{0};", this.Version);
            retVal.AppendFormat("IsLocal:{0};", this.IsLocal);
            // The connection string is written exactly as stored.
            retVal.AppendFormat("ConnectionString:{0};", this.ConnectionString);
            retVal.AppendFormat("UserName:{0};", this.UserName);
            // The password is always written as five asterisks, whatever its value or length, so
            // an empty password looks the same as a set one.
            retVal.AppendFormat("Password:{0};", "*****");
            retVal.AppendFormat("AuthenticationMode:{0}", this.AuthenticationMode);

            return retVal.ToString();
        }
    }
}
