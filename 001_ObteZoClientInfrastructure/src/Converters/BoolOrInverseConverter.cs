/*
 * Multi-value binding converter that returns the negated OR of its inputs: false as soon as any
 * value is a boolean true, otherwise true.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace ObteZo.ClientInfrastructure.Converters
{
    public class BoolOrInverseConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            foreach (object value in values)
            {
                // Null and non-boolean values count as false, so they can never force a false
                // result.
                bool currValue = value as bool? ?? false;
                if (currValue == true)
                    return false;
            }
            // An empty values array also reaches here and yields true.
            return true;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        { throw new NotImplementedException("The method or operation is not implemented."); }
    }
}
