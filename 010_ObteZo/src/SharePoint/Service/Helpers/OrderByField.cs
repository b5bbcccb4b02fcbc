/*
 * Holds a field ID and sort direction and renders them as a CAML FieldRef element for ordering.
 */
using System;
using Microsoft.SharePoint;

namespace ObteZo.SharePoint.Service.Helpers
{
    class OrderByField
    {
        private readonly string m_FieldId;
        private readonly bool m_Ascending;

        public OrderByField(String fieldId, bool ascending)
        {
            m_FieldId = fieldId;
            m_Ascending = ascending;
        }

        public override string ToString()
        {
            // Ascending fields omit the Ascending attribute; descending ones set it to False.
            return String.Format(m_Ascending ? "<FieldRef ID='{0}' />" : "<FieldRef ID='{0}' Ascending='False' />", m_FieldId);
        }

    }
}
