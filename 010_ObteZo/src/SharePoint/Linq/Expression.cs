using System.Linq;
using ObteZo.SharePoint.Service.Helpers;

namespace ObteZo.SharePoint.Linq
{
    /// <summary>
    /// A CAML condition. "a + b" joins two conditions with Or, "a * b" with And; a null side
    /// leaves the other one as it is.
    /// </summary>
    public abstract class Expression
    {
        /// <summary>
        /// The condition as the Query of an SPQuery: the CAML wrapped in a Where element.
        /// </summary>
        public string GetCamlQuery()
        {
            return string.Format("<Where>{0}</Where>", GetCamlInternal());
        }

        protected internal abstract string GetCamlInternal();

        public static Expression operator +(Expression left, Expression right)
        {
            return left == null ? right : right == null ? left : new Or(new[] { left, right });
        }

        public static Expression operator *(Expression left, Expression right)
        {
            return left == null ? right : right == null ? left : new And(new[] { left, right });
        }
    }
}
