/*
 * Keeps the configured SQL Server instance elements as a basic map, each written as an "instance"
 * element, and reads and writes them through the section class.
 */
using System.Configuration;
using ObteZo.Framework;
using ObteZo.Framework.Utility;

namespace ObteZo.CommonControls.DatabaseWizard.Configuration
{
    /// <summary>
    /// A collection of MS SQL server instances names
    /// </summary>
    [ConfigurationCollection(typeof(MsSqlInstanceElement), AddItemName = "instance", CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class MsSqlInstanceCollection : GenericConfigurationElementCollection<MsSqlInstanceElement>
    {
        protected override string ElementName
        {
            get
            {
                return "instance";
            }
        }

        protected override object GetElementKey(ConfigurationElement xiElement)
        {
            // The key is the instance name alone, so two entries with the same name map to one
            // key.
            return (xiElement as MsSqlInstanceElement).Name;
        }
    }
}
