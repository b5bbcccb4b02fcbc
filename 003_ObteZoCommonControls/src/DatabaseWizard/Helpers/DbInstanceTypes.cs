/*
 * Two kinds of SQL Server instance search: local or network.
 */
namespace ObteZo.CommonControls.DatabaseWizard.Helpers
{
    internal enum DbInstanceTypes
    {
        Local,
        Network
    }
}
