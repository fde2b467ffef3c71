using System;
using System.Globalization;
using System.Windows.Data;
using SybeRa.Core;

namespace SybeRa;

public sealed class ScreenTextConverter : IValueConverter
{
	/// <summary>
	/// Captured once at construction, so bound text keeps the screen's language even if the current
	/// language changes later.
	/// </summary>
	private readonly Language _language = UiText.CurrentLanguage;

	public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
	{
		using var _ = UiText.Use(_language);
		// Values of any other type show as empty text.
		return value switch {
			SolarRange range => range.Label,
			GeocodeResult result => result.Display,
			PhotoSetSummary summary => summary.Display,
			ShadowMonthDay day => day.ToString(),
			_ => ""
		};
	}

	/// <summary>
	/// Display-only, so edits never write back to the source.
	/// </summary>
	public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
		Binding.DoNothing;
}
