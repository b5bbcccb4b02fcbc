/*
 * Resets a Telerik RadGridView's filtering to a default state. It first clears every column's
 * filters and the grid-level filter descriptors. It then presets the two field-filter operators
 * that each typed column offers. Any exception raised along the way is swallowed, so a reset that
 * stops partway leaves the grid as far as it got.
 */
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using ObteZo.CommonControls;

namespace ObteZo.ModuleRecovery.Helpers
{
    public sealed class DomainHelper
    {
        public static void RestoreDefaultFilterOperations(RadGridView xiDataGridView)
        {
            try
            {
                foreach (var referenceColumn in xiDataGridView.Columns)
                {
                    // Suspending and resuming notifications around ClearFilters batches the
                    // removal into one change for listeners.
                    referenceColumn.ColumnFilterDescriptor.SuspendNotifications();
                    referenceColumn.ClearFilters();
                    referenceColumn.ColumnFilterDescriptor.ResumeNotifications();
                }
                xiDataGridView.FilterDescriptors.SuspendNotifications();
                xiDataGridView.FilterDescriptors.Clear();
                xiDataGridView.FilterDescriptors.ResumeNotifications();
                foreach (var referenceColumn in xiDataGridView.Columns)
                {
                    // Columns with no FilterMemberType are skipped. String columns get Contains
                    // then StartsWith, and every other type gets IsEqualTo then
                    // IsGreaterThanOrEqualTo.
                    if (referenceColumn.FilterMemberType != null)
                    {
                        if (referenceColumn.FilterMemberType == typeof(string))
                        {
                            referenceColumn.ColumnFilterDescriptor.FieldFilter.Filter1.Operator =
                                Telerik.Windows.Data.FilterOperator.Contains;
                            referenceColumn.ColumnFilterDescriptor.FieldFilter.Filter2.Operator =
                                Telerik.Windows.Data.FilterOperator.StartsWith;
                        }
                        else
                        {
                            referenceColumn.ColumnFilterDescriptor.FieldFilter.Filter1.Operator =
                                Telerik.Windows.Data.FilterOperator.IsEqualTo;
                            referenceColumn.ColumnFilterDescriptor.FieldFilter.Filter2.Operator =
                                Telerik.Windows.Data.FilterOperator.IsGreaterThanOrEqualTo;
                        }
                    }
                }
            }
            catch
            {}
        }
    }
}
