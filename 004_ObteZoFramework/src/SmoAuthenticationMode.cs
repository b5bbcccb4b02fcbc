/*
 * Lists two authentication choices valued 1 and 2, so the enum's default of 0 matches neither.
 */
using System.Data.SqlClient;
using ObteZo.Framework;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;

namespace ObteZo.Framework
{
    public enum SmoAuthenticationMode
    {
        WindowsAuthentication = 1,
        SqlServerAuthentication = 2,
    }
}
