/*
 * Supplies localized text for a key from XAML. On a dependency property it returns a one-way
 * binding to the element's inherited WindowLanguage.Screen value, so the text changes when an
 * ancestor's language changes; KeyConverter turns that language into text through UiText.Get. Any
 * other target gets a single lookup.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using SybeRa.Core;

namespace SybeRa
{
    [MarkupExtensionReturnType(typeof(object))]
    public sealed class TextExtension : MarkupExtension
    {
        public TextExtension(string key)
        {
            Key = key;
        }

        public string Key { get; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var target = serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
            // A target that is not a DependencyObject, such as a shared template object, gets the
            // extension itself back so WPF evaluates it again once it is applied to a real
            // element.
            if (target != null && target.TargetObject is not DependencyObject)
                return this;

            // A plain CLR property or a missing target cannot hold a binding, so it gets the text
            // once.
            if (target?.TargetObject is not DependencyObject || target.TargetProperty is not DependencyProperty)
                return UiText.Get(Key);

            var binding = new Binding
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.Self),
                Path = new PropertyPath("(0)", WindowLanguage.ScreenProperty),
                Converter = new KeyConverter(Key, UiText.CurrentLanguage),
                Mode = BindingMode.OneWay
            };

            return binding.ProvideValue(serviceProvider);
        }

        private sealed class KeyConverter : IValueConverter
        {
            private readonly string _key;
            private readonly Core.Language _fallback;

            public KeyConverter(string key, Core.Language fallback)
            {
                _key = key;
                _fallback = fallback;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // For example, with Screen unset the value is null, so the captured fallback
                // language picks the text.
                return UiText.Get(_key, value is Core.Language language ? language : _fallback);
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return Binding.DoNothing;
            }
        }
    }

    public static class WindowLanguage
    {
        public static readonly DependencyProperty ScreenProperty =
            DependencyProperty.RegisterAttached(
                "Screen",
                typeof(Core.Language?),
                typeof(WindowLanguage),
                new FrameworkPropertyMetadata(default(Core.Language?), FrameworkPropertyMetadataOptions.Inherits));

        public static Core.Language? GetScreen(DependencyObject element)
        {
            return (Core.Language?)element.GetValue(ScreenProperty);
        }

        public static void SetScreen(DependencyObject element, Core.Language? value)
        {
            element.SetValue(ScreenProperty, value);
        }
    }
}
