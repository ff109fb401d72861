using System.Globalization;

namespace Alvavan.UI.Services;

/// <summary>
/// Dates in the interface language: numeric, in local time, on the Persian (Jalali) calendar for
/// the languages the usage report also reckons in Jalali (Persian and Arabic), Gregorian
/// otherwise, with that language's digits.
/// </summary>
public static class LocalizedDate
{
    private static readonly PersianCalendar Jalali = new();

    /// <summary>Date and time of a Unix-millisecond instant in the active language, e.g.
    /// "2025-03-14 09:05" or "۱۴۰۳/۱۲/۲۴ ۰۹:۰۵".</summary>
    public static string Format(long unixMs)
    {
        var local = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime().DateTime;
        return Localize(DatePart(local, UiCulture.Lang) + " " + local.ToString("HH:mm", CultureInfo.InvariantCulture), UiCulture.Lang);
    }

    /// <summary>The date alone in <paramref name="lang"/>; empty when there is no instant.</summary>
    public static string FormatDate(long? unixMs, UiLang lang)
    {
        if (unixMs is not { } ms) return "";
        var local = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().DateTime;
        return Localize(DatePart(local, lang), lang);
    }

    private static string DatePart(DateTime local, UiLang lang) => lang is UiLang.Fa or UiLang.Ar
        ? string.Create(CultureInfo.InvariantCulture,
            $"{Jalali.GetYear(local):0000}/{Jalali.GetMonth(local):00}/{Jalali.GetDayOfMonth(local):00}")
        : local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string Localize(string text, UiLang lang) =>
        PersianDigits.Localize(text, UiLanguages.Info(lang).UsesPersianDigits);
}

/// <summary>Remaining-time text for a download row.</summary>
public static class LocalizedDuration
{
    /// <summary>
    /// Time left at the current speed as "m:ss" or "h:mm:ss" in the active language's digits, or
    /// "—" when it can't be told: the download isn't running, its size is unknown or it has no
    /// speed.
    /// </summary>
    public static string Eta(string status, long downloaded, long? total, double speedBps)
    {
        if (status != "downloading" || total is not { } t || t <= downloaded || speedBps <= 0) return "—";
        // Rounded up, so the last second left never reads 0:00.
        var left = (long)Math.Ceiling((t - downloaded) / speedBps);
        var (h, m, sec) = (left / 3600, left % 3600 / 60, left % 60);
        var text = h > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{h}:{m:00}:{sec:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{m}:{sec:00}");
        return UiCulture.Digits(text);
    }
}
