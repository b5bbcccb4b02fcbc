namespace ObteZo.SharePoint.Contract.Core
{
    using System;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;

    using ObteZo.SharePoint.Resources;
    /// <summary>
    /// Utility class to facilitate extraction of property names using expression trees.
    /// </summary>
    public static class PropertySupport
    {
        /// <summary>
        /// Extracts the name of the property from the expression.
        /// </summary>
        /// <param name="propertyExpression">The expression.</param>
        /// <returns>The name of the property from the expression.</returns>
        /// <exception cref="ArgumentNullException">If propertyExpression is null</exception>
        /// <exception cref="ArgumentException">
        /// If propertyExpression refers to a method, rather than a property.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// If the expression is static (e.g. () => SomeProperty).
        /// </exception>
        public static string ExtractPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            // Validate and obtain the property info
            if (propertyExpression == null)
                throw new ArgumentNullException("propertyExpression");

            // Only a direct member access such as () => this.Name is accepted; a conversion
            // wrapped around the member fails here.
            var memberExpression = propertyExpression.Body as MemberExpression;
            if (memberExpression == null)
                throw new ArgumentException(ApplicationResources.PropertySupportNotMemberAccessExpressionException, "propertyExpression");

            // Fields are members too, so this rejects () => someField.
            var propertyInfo = memberExpression.Member as PropertyInfo;
            if (propertyInfo == null)
                throw new ArgumentException(ApplicationResources.PropertySupportExpressionNotPropertyException, "propertyExpression");

            // The non-public getter is included so properties with private getters are still
            // handled; a property with no getter at all would leave this null.
            var getMethod = propertyInfo.GetGetMethod(true);
            if (getMethod.IsStatic)
                throw new ArgumentException(ApplicationResources.PropertySupportStaticExpressionException, "propertyExpression");

            // Returns the short member name, which is what property change notifications expect.
            return memberExpression.Member.Name;
        }
    }
}
