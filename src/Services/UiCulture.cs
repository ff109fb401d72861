using System.Globalization;

namespace Alvavan.UI.Services;

/// <summary>The interface languages, in the order the language toggle cycles through them.</summary>
public enum UiLang
{
    Fa,
    En,
    Ar,
    De,
    Tr,
}

/// <summary>
/// What the layout and the number formatting need to know about one interface language.
/// </summary>
/// <param name="Lang">The language.</param>
/// <param name="Code">Its two-letter code, the form stored in <see cref="UiSettings.Language"/>.</param>
/// <param name="MenuLabel">Its name in its own script, as the language menu shows it.</param>
/// <param name="IsRtl">Laid out right to left.</param>
/// <param name="IsLatinScript">Written in the Latin alphabet.</param>
/// <param name="UsesPersianDigits">Numbers are shown with Persian digits.</param>
/// <param name="WeekStartsSaturday">The week starts on Saturday and the weekend is Thursday and Friday.</param>
public sealed record UiLanguageInfo(
    UiLang Lang,
    string Code,
    string MenuLabel,
    bool IsRtl,
    bool IsLatinScript,
    bool UsesPersianDigits,
    bool WeekStartsSaturday);

/// <summary>The table of interface languages.</summary>
public static class UiLanguages
{
    // Indexed by the enum value, so the order here is the enum's order.
    private static readonly UiLanguageInfo[] All =
    [
        new(UiLang.Fa, "fa", "فارسی", IsRtl: true, IsLatinScript: false, UsesPersianDigits: true, WeekStartsSaturday: true),
        new(UiLang.En, "en", "English", IsRtl: false, IsLatinScript: true, UsesPersianDigits: false, WeekStartsSaturday: false),
        // Arabic follows the Persian conventions the usage report also applies to it (Jalali
        // periods): Persian digits and a Saturday week start.
        new(UiLang.Ar, "ar", "العربية", IsRtl: true, IsLatinScript: false, UsesPersianDigits: true, WeekStartsSaturday: true),
        new(UiLang.De, "de", "Deutsch", IsRtl: false, IsLatinScript: true, UsesPersianDigits: false, WeekStartsSaturday: false),
        new(UiLang.Tr, "tr", "Türkçe", IsRtl: false, IsLatinScript: true, UsesPersianDigits: false, WeekStartsSaturday: false),
    ];

    public static UiLanguageInfo Info(UiLang lang) => All[(int)lang];

    /// <summary>The language after <paramref name="lang"/>; the last one wraps to the first.</summary>
    public static UiLanguageInfo Next(UiLang lang) => All[((int)lang + 1) % All.Length];
}

/// <summary>
/// The process-wide interface language. Formatting code that has no view model at hand (digits,
/// dates, durations) reads it, and windows that outlive a language switch listen to
/// <see cref="LanguageChanged"/>.
/// </summary>
public static class UiCulture
{
    private static UiLang _lang = UiLang.Fa;

    /// <summary>Raised after <see cref="Lang"/> changes to another language.</summary>
    public static event Action? LanguageChanged;

    /// <summary>The active language. Setting the same language again raises nothing.</summary>
    public static UiLang Lang
    {
        get => _lang;
        set
        {
            if (_lang == value) return;
            _lang = value;
            LanguageChanged?.Invoke();
        }
    }

    public static bool IsRtl => UiLanguages.Info(_lang).IsRtl;

    public static bool IsPersian => _lang == UiLang.Fa;

    /// <summary>The ASCII digits of <paramref name="text"/> in the active language's digit set.</summary>
    public static string Digits(string text) =>
        PersianDigits.Localize(text, UiLanguages.Info(_lang).UsesPersianDigits);

    /// <summary>
    /// A value (a number with its unit, a path) kept left to right inside right-to-left text: a
    /// left-to-right mark on each side stops the unit from being moved before the number.
    /// </summary>
    public static string LtrValue(string text) => "\u200E" + text + "\u200E";

    public static string Code(UiLang lang) => UiLanguages.Info(lang).Code;

    /// <summary>
    /// A language code or alias (the forms <c>--lang</c> accepts, see
    /// <see cref="StartupOptions.NormalizeLanguage"/>); anything else is Persian, the default of
    /// <see cref="UiSettings.Language"/>.
    /// </summary>
    public static UiLang Parse(string code) => StartupOptions.NormalizeLanguage(code) switch
    {
        "en" => UiLang.En,
        "ar" => UiLang.Ar,
        "de" => UiLang.De,
        "tr" => UiLang.Tr,
        _ => UiLang.Fa,
    };

    /// <summary>
    /// The interface language matching the operating system's UI culture; the program's default,
    /// Persian, when the system language is none of the five.
    /// </summary>
    public static UiLang DetectSystemLanguage() => Parse(CultureInfo.CurrentUICulture.Name);
}
