/*
 * Represents a comparison of one SharePoint field against a value and renders it as CAML. The
 * constructor keeps the field type and value beside the field ID and criteria type held by
 * SimpleCriteria, and starts an empty attribute set for the Value element. GetCamlInternal joins
 * these with the inherited FieldRef attributes into one element.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace ObteZo.SharePoint.Service.Helpers
{
    /// <summary>
    /// Represents a single-term criteria that has a value
    /// </summary>
    public class ConditionCriteria : SimpleCriteria
    {
        protected string m_FieldType;
        protected string m_Value;
        protected Dictionary<string, string> m_ValueAttributes;

        internal ConditionCriteria(string fieldId, string fieldType, string value, CriteriaType criteriaType) : base(fieldId, criteriaType)
        {
            m_FieldType = fieldType;
            m_Value = value;
            m_ValueAttributes = new Dictionary<string, string>();
        }
        
        /// <summary>
        /// The type of the field, e.g. Text, DateTime etc
        /// </summary>
        public string FieldType
        {
            get { return m_FieldType; }
        }

        /// <summary>
        /// The value being compared against
        /// </summary>
        public override string Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        #region protected overrides

        protected internal override string GetCamlInternal()
        {
            // GetCriteriaSymbol names the outer element, and slots 4 and 5 hold the attribute
            // strings; a Text field with value 5 gives <Value Type='Text' >5</Value>.
            string caml = String.Format(@"<{0}>
                               <FieldRef ID='{1}' {4}/>
                               <Value Type='{2}' {5}>{3}</Value>
                          </{0}>", GetCriteriaSymbol(),
                                  m_FieldId,
                                  m_FieldType,
                                  m_Value,
                                  GetAttributes(m_FieldRefAttributes),
                                  GetAttributes(m_ValueAttributes));
            return caml;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Dictionary.Add throws on a repeated attribute name; returning this lets calls be
        /// chained.
        /// </summary>
        public override Criteria AddValueAttribute(string name, string value)
        {
            m_ValueAttributes.Add(name, value);
            return this;
        }



        #endregion
    }
}
