// Stand-in for SharePoint Server's ContentIterator (not the real library): walks the items of a folder of the in-memory farm.
using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint;

namespace Microsoft.Office.Server.Utilities
{
    public class ContentIterator
    {
        public delegate void ItemProcessor(SPListItem item);

        /// <summary>Returns true to stop the walk with the exception.</summary>
        public delegate bool ItemProcessorErrorCallout(SPListItem item, Exception e);

        /// <summary>Set by a processor to end the walk after the current item.</summary>
        public bool Cancel { get; set; }

        public void ProcessItemsInFolder(SPList list, SPFolder folder, bool fIncludeFolders, bool fRecursive, ItemProcessor itemProcessor, ItemProcessorErrorCallout errorCallout)
        {
            XElement container = folder != null && folder.Exists ? folder.Element : list.Element;
            foreach (XElement element in StandIn.Items(container, fRecursive).Where(e => fIncludeFolders || e.Name != "Folder").OrderBy(e => StandIn.Int(e, "itemId")).ToList())
            {
                if (Cancel)
                    break;
                var item = new SPListItem(element);
                try
                {
                    itemProcessor(item);
                }
                catch (Exception e)
                {
                    if (errorCallout(item, e))
                        throw;
                }
            }
        }
    }
}
