using System.Collections.Generic;
using System.Linq;
using ObteZo.SharePoint.Linq;

namespace ObteZo.SharePoint.Service.Helpers
{
    /// <summary>
    /// Joins its expressions with the CAML element named by OpName. CAML takes two operands per
    /// element, so three or more are nested to the right: &lt;Or&gt;a&lt;Or&gt;b c&lt;/Or&gt;&lt;/Or&gt;.
    /// </summary>
    public abstract class Operator : Expression
    {
        protected readonly List<Expression> m_Expressions;

        protected Operator()
        {
            m_Expressions = new List<Expression>();
        }

        protected Operator(IEnumerable<Expression> expressions)
        {
            m_Expressions = expressions.Where(e => e != null).ToList();
        }

        protected abstract string OpName { get; }

        protected internal override string GetCamlInternal()
        {
            return Join(0);
        }

        private string Join(int index)
        {
            if (index == m_Expressions.Count - 1)
            {
                return m_Expressions[index].GetCamlInternal();
            }

            return string.Format("<{0}>{1}{2}</{0}>", OpName, m_Expressions[index].GetCamlInternal(), Join(index + 1));
        }
    }

    public class And : Operator
    {
        public And()
        {
        }

        public And(IEnumerable<Expression> expressions) : base(expressions)
        {
        }

        protected override string OpName
        {
            get { return "And"; }
        }
    }
}
