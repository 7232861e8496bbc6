using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace ExchangeOnlineUtilityWPFGUI.Converters;

/// <summary>
/// Converts a boolean value from a RadioButton into an enum value or vice versa.
/// </summary>
public class RadioButtonConverter : MarkupExtension, IValueConverter
{
    /// <param name="optionValue">This option's enum value.</param>
    public RadioButtonConverter(object optionValue)
    {
        OptionValue = optionValue;
    }

    public object OptionValue { get; }

    /// <summary>
    /// Checked when the bound value equals this option; a null value throws.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value.Equals(OptionValue);

    /// <summary>
    /// Unchecking returns DoNothing, so only the checked button writes its value back.
    /// </summary>
    public object ConvertBack(object isChecked, Type targetType, object parameter, CultureInfo culture) =>
        (bool)isChecked ? OptionValue : Binding.DoNothing;

    /// <summary>
    /// Returning itself lets XAML create the converter inline with its option value.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => this;
}
