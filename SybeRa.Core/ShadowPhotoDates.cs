namespace SybeRa.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>A photo's date, where it came from, and an optional imagery date.</summary>
public sealed record ShadowPhotoDate(
    DateTimeOffset? Timestamp,
    ShadowPhotoDateKind Kind,
    string? ImageryDate = null);

/// <summary>Pure ordering, parsing, and display formatting for imported photo dates.</summary>
public static class ShadowPhotoDates
{
    public static ShadowPhotoDate Resolve(PhotoInfo? info, DateTimeOffset? creationUtc, DateTimeOffset? lastWriteUtc)
    {
        // A stored fetch time always takes precedence over file times.
        if (info is not null && CanDisplayInJapan(info.FetchedAt))
            return new ShadowPhotoDate(info.FetchedAt.ToUniversalTime(), ShadowPhotoDateKind.Fetched,
                ValidImageryDate(info.ImageryDate));
        if (creationUtc is { } created && lastWriteUtc is { } written
            && created > FileTimeEpoch && written > FileTimeEpoch
            && CanDisplayInJapan(created) && CanDisplayInJapan(written))
        {
            // The earlier of creation and last write is used.
            var earlier = created < written ? created : written;
            return new ShadowPhotoDate(earlier.ToUniversalTime(), ShadowPhotoDateKind.File);
        }
        return new ShadowPhotoDate(null, ShadowPhotoDateKind.Unknown);
    }

    /// <summary>
    /// Showing the time at UTC+9, as DateLabel does, must not overflow DateTimeOffset.MaxValue.
    /// </summary>
    private static bool CanDisplayInJapan(DateTimeOffset timestamp) =>
        timestamp <= DateTimeOffset.MaxValue.AddHours(-9);

    public static string DateLabel(ShadowPhotoDate date) => date is { Timestamp: { } time, Kind: ShadowPhotoDateKind.Fetched or ShadowPhotoDateKind.File }
        ? UiText.Format(date.Kind == ShadowPhotoDateKind.Fetched ? "ShadowPhotoDates.Text001" : "ShadowPhotoDates.Text002", time
            .ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
        : UiText.Get("ShadowPhotoDates.Text003");

    public static string ImageryLabel(ShadowPhotoDate date) =>
        ValidImageryDate(date.ImageryDate) is { } imagery ? UiText.Format("ShadowPhotoDates.Text004", ImageryDates.Display(imagery)) : "";
    /// <summary>Validates one survey year, year-month, or date (a year may carry a fiscal-year suffix), or several joined by " / ".</summary>
    public static string? ValidImageryDate(string? value) =>
        !string.IsNullOrEmpty(value) && value.Split(" / ").All(ValidPart) ? value : null;

    private static bool ValidPart(string value)
    {
        var year = value.EndsWith("年度", StringComparison.Ordinal)
            ? value[..^2] : value;
        // Allows lengths of 4, 7 or 10 characters, and the 年度 suffix only on a bare year. For
        // example, "2020年度" passes but "2020-04年度" fails.
        if (year.Length is not (4 or 7 or 10) || year != value && year.Length != 4)
            return false;
        for (var i = 0; i < year.Length; i++)
        {
            var separator = i is 4 or 7;
            var valid = separator ? year[i] == '-' : year[i] is >= '0' and <= '9';
            if (!valid)
                return false;
        }
        // Year 0000 is rejected.
        if (int.Parse(year[..4], CultureInfo.InvariantCulture) == 0)
            return false;
        if (year.Length == 4)
            return true;
        if (year.Length == 7)
        {
            var month = int.Parse(year[5..], CultureInfo.InvariantCulture);
            return month is >= 1 and <= 12;
        }
        // A full date must exist in the calendar; for example, 2023-02-29 fails.
        return DateOnly.TryParseExact(year, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }

    /// <summary>Newest first; unknown photos stay stable at the end and never masquerade as current.</summary>
    public static IReadOnlyList<ShadowPhoto> NewestFirst(IEnumerable<ShadowPhoto> photos) =>
        photos.OrderByDescending(photo => photo.DateInfo.Timestamp)
              .ThenByDescending(photo => photo.Order)
              .ToArray();

    public static DateTimeOffset? LatestFetchedAt(IEnumerable<FetchedImage> photos)
    {
        var times = photos.Select(photo => photo.FetchedAt).ToArray();
        // A single missing fetch time makes the result null instead of the maximum of the rest.
        return times.Length == 0 || times.Any(time => time is null) ? null : times.Max()!.Value.ToUniversalTime();
    }

    /// <summary>
    /// The retrieval record to store beside an attached photograph: the source's fetch time, or the
    /// clock's time when the source has none, together with the source's imagery date.
    /// </summary>
    public static PhotoInfo ForAttachment(FetchedImage source, Func<DateTimeOffset> clock) =>
        new(source.FetchedAt?.ToUniversalTime() ?? clock().ToUniversalTime(), source.ImageryDate);

    private static readonly DateTimeOffset FileTimeEpoch = new(1601, 1, 1, 0, 0, 0, TimeSpan.Zero);
}
