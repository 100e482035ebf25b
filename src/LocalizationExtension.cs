/*
 * Resolves display text for a key: first from the packaged resource files through ReswLocalizer,
 * then from the built-in defaults in LocalizationUI, and finally the key itself.
 * TranslateExtension exposes the same lookup to XAML.
 */
using System.Linq;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;

namespace WelnoVik
{
    public static class TranslateExtensions
    {
        public static string Translate(this string key)
        {
            if (string.IsNullOrEmpty(key)) return key;
            // 1) packaged Strings/<lang>/Resources.resw
            if (ReswLocalizer.TryGet(key, out var text))
                return text;
            // 2) fallback: the hand-maintained provider.
            var p = LocalizationUI.GetAllTranslatables().FirstOrDefault(x => x.Key == key);
            // For example, ScorpioPlayer2027_Chapters with no resource entry yields Chapters.
            return p?.DisplayName ?? key;
        }

        public static string Translate(this ITranslatable t)
        {
            if (t == null) return "";
            var translated = t.Key.Translate();
            // An unchanged result means neither source had the key, so the object's own
            // DisplayName is used.
            if (translated != t.Key) return translated;
            return t.DisplayName ?? t.Key;
        }
    }

    [MarkupExtensionReturnType(ReturnType = typeof(string))]
    public sealed class TranslateExtension : MarkupExtension
    {
        public string Key { get; set; } = "";
        /// <summary>
        /// Evaluated when the XAML markup is loaded.
        /// </summary>
        protected override object ProvideValue() => TranslateExtensions.Translate(Key);
    }
}
