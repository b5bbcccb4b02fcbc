/*
 * Defines an Operator whose OpName is "Or", built either empty or from a sequence of expressions
 * handed to the base.
 */
using System.Collections.Generic;
using ObteZo.SharePoint.Linq;

namespace ObteZo.SharePoint.Service.Helpers
{
    public class Or : Operator
    {
        public Or()
        {
        }

        public Or(IEnumerable<Expression> expressions) : base(expressions)
        {
        }

        protected override string OpName
        {
            get { return "Or"; }
        }
 
    }
}
