using LORVEVEL.Services;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LORVEVEL
{
    /// <summary>
    /// Shows a detail list cell as the Excel export does: a date in the saved DateFormat (as the
    /// open detail read it for its rows), blank for DateTime.MinValue; related-activity text
    /// through OutputService, with the ConverterParameter as its value title.
    /// </summary>
    public class DetailCellConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is DateTime date)
                return date != DateTime.MinValue ? date.ToString(((MainViewModel)Application.Current.MainWindow.DataContext).DetailMetricVM!.DateFormatString) : string.Empty;
            return OutputService.convertMessageToActivityValues((string)value!, (string)parameter!);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
