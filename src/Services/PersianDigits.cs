namespace Alvavan.UI.Services;

/// <summary>
/// Renders ASCII digits as their Persian (Eastern Arabic) counterparts (۰۱۲۳۴۵۶۷۸۹) for
/// the Persian locale, so numbers, sizes, speeds, and ETAs read as Persian text — including inside
/// the translated format strings the UI passes through here at the view layer. Non-digit characters
/// are left untouched, and input with no digits is returned as-is.
/// </summary>
public static class PersianDigits
{
    private const char PersianZero = '۰'; // U+06F0

    /// <summary>Maps the ASCII digits in <paramref name="text"/> to Persian digits when
    /// <paramref name="persian"/>; otherwise (or for empty/digit-free input) returns it unchanged.</summary>
    public static string Localize(string text, bool persian)
    {
        // A null text returns "" whichever way persian is set.
        if (!persian || string.IsNullOrEmpty(text))
            return text ?? "";

        // Most strings have no digits at all — avoid the copy in the common case.
        var hasAsciiDigit = false;
        foreach (var c in text)
        {
            if (c is >= '0' and <= '9') { hasAsciiDigit = true; break; }
        }
        // Returns the same instance, not a copy.
        if (!hasAsciiDigit)
            return text;

        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            // Offset from U+06F0: '3' becomes U+06F3. Only ASCII digits change; separators stay,
            // so "12.5" becomes "۱۲.۵".
            if (c is >= '0' and <= '9')
                chars[i] = (char)(PersianZero + (c - '0'));
        }
        return new string(chars);
    }
}
