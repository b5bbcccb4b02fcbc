/*
 * Reads a DataRow column as text, keeping only what follows its last '#', so "1;#Name" yields
 * "Name".
 */
using System.Data;
using System.Linq;

namespace ObteZo.SharePoint.Contract.Extensions
{
    public static class DataRowExtension
    {
        public static string GetStringValue(this DataRow row, string columnName)
        {
            var stringValue = row[columnName].ToString().Split('#').Last();
            return stringValue;
        }
    }
}
