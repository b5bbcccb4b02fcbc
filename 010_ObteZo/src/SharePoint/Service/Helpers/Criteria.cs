using System;
using System.Collections.Generic;
using System.Linq;
using ObteZo.SharePoint.Linq;

namespace ObteZo.SharePoint.Service.Helpers
{
    /// <summary>
    /// A single-field CAML condition; the factories give a condition on a field id (as "{guid}"),
    /// a field type (Text, Lookup ...) and a value.
    /// </summary>
    public abstract class Criteria : Expression
    {
        public static Criteria Eq(string fieldId, string fieldType, string value)
        {
            return new ConditionCriteria(fieldId, fieldType, value, CriteriaType.Eq);
        }

        public static Criteria Contains(string fieldId, string fieldType, string value)
        {
            return new ConditionCriteria(fieldId, fieldType, value, CriteriaType.Contains);
        }

        public static Criteria BeginsWith(string fieldId, string fieldType, string value)
        {
            return new ConditionCriteria(fieldId, fieldType, value, CriteriaType.BeginsWith);
        }

        /// <summary>
        /// Adds an attribute to the Value element; a criteria without a value has none to add to.
        /// </summary>
        public virtual Criteria AddValueAttribute(string name, string value)
        {
            throw new NotSupportedException(string.Format("{0} has no value.", GetType().Name));
        }

        /// <summary>
        /// The value compared against; null for a criteria without a value.
        /// </summary>
        public virtual string Value
        {
            get { return null; }
            set { throw new NotSupportedException(string.Format("{0} has no value.", GetType().Name)); }
        }
    }

    /// <summary>
    /// A criteria on one field without a value (IsNull, IsNotNull); ConditionCriteria adds the value.
    /// </summary>
    public class SimpleCriteria : Criteria
    {
        protected string m_FieldId;
        protected CriteriaType m_CriteriaType;
        protected Dictionary<string, string> m_FieldRefAttributes;

        public SimpleCriteria(string fieldId, CriteriaType criteriaType)
        {
            m_FieldId = fieldId;
            m_CriteriaType = criteriaType;
            m_FieldRefAttributes = new Dictionary<string, string>();
        }

        /// <summary>
        /// The CAML element name; the CriteriaType names are the CAML ones.
        /// </summary>
        protected string GetCriteriaSymbol()
        {
            return m_CriteriaType.ToString();
        }

        /// <summary>
        /// The attributes as name='value' pairs separated by spaces.
        /// </summary>
        protected static string GetAttributes(Dictionary<string, string> attributes)
        {
            return string.Join(" ", attributes.Select(a => string.Format("{0}='{1}'", a.Key, a.Value)));
        }

        protected internal override string GetCamlInternal()
        {
            return string.Format("<{0}><FieldRef ID='{1}' {2}/></{0}>", GetCriteriaSymbol(), m_FieldId, GetAttributes(m_FieldRefAttributes));
        }
    }
}
