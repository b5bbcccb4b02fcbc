/*
 * Adds nothing to its base type except its own data contract name.
 */
using System.Runtime.Serialization;

namespace ObteZo.SharePoint.Contract.Data
{
    [DataContract]
    public class WebApplication : SharePointObject
    {
    }
}
