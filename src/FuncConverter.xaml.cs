/*
 * Provides one XAML value converter whose behaviour is chosen by the ConverterParameter, looked up
 * by name in a static table of Visibility conversions. The parameter has the form Name or
 * Name_arg, and conversion runs one way only.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace WelnoVik
{
    public sealed class FuncConverter : IValueConverter
    {
        /// <summary>
        /// Names are matched case-sensitively; each entry receives the bound value and the text
        /// after the first underscore.
        /// </summary>
        private static readonly Dictionary<string, Func<object, string, object>> Converters =
            new(StringComparer.Ordinal)
            {
            ["BoolVisibilityConverter"]         = (v, p) => { var b = ToBool(v); if (p == "r") b = !b; return b ? Visibility.Visible : Visibility.Collapsed; },
            ["InvertedBoolVisibilityConverter"] = (v, _) => ToBool(v) ? Visibility.Collapsed : Visibility.Visible,
            ["StringVisibilityConverter"]       = (v, _) => string.IsNullOrEmpty(v?.ToString()) ? Visibility.Collapsed : Visibility.Visible,
            ["CountVisibilityConverter"]        = (v, _) => { int n=0; try{n=System.Convert.ToInt32(v);}catch{} return n>0 ? Visibility.Visible : Visibility.Collapsed; },
            };
        /// <summary>
        /// Null, or anything System.Convert can't turn into a bool, counts as false.
        /// </summary>
        private static bool ToBool(object v) { try { return v != null && System.Convert.ToBoolean(v); } catch { return false; } }

        public object Convert(object value, Type targetType, object parameter, string language)
        {
            string p = (parameter?.ToString() ?? "");
            int sep = p.IndexOf('_');
            // Splits at the first underscore: BoolVisibilityConverter_r gives the name
            // BoolVisibilityConverter and the argument r, which inverts the result.
            string name = sep < 0 ? p : p.Substring(0, sep);
            string rest = sep < 0 ? "" : p.Substring(sep + 1);
            // An unknown or missing name passes the value through unchanged.
            if (!Converters.TryGetValue(name, out var fn)) return value;
            return fn(value, rest);
        }

        /// <summary>
        /// Bindings that use this converter must be one-way, because ConvertBack always throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
    }
}
