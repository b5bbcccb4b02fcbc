/*
 * Validation rule for a binding group that fails when the selected managed path is a wildcard
 * inclusion and the target name is empty or whitespace, and passes in every other case.
 */
using System.Windows.Controls;
using System.Windows.Data;
using ObteZo.SharePoint.Contract.Data;

namespace ObteZo.ModuleRecovery.Model
{
    class PathNameNotNullRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            var bindingGroup = value as BindingGroup;
            // The group's first item is expected to be a ValidateTargetResult, and the rule checks
            // both of its fields together.
            var validationItems = bindingGroup.Items[0] as ValidateTargetResult;

            if (validationItems.SelectedManagedPath.IsWildcardInclusion && string.IsNullOrWhiteSpace(validationItems.TargetName))
            {
                return new ValidationResult(false, "Site Collection can not be null for wildcard prefix.");
            }
            return ValidationResult.ValidResult;
        }
    }
}
