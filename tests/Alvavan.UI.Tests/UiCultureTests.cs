/*
 * Tests the process-wide UI language (parsing, switching, text direction and native digits) and
 * the Formatting helpers for sizes, speeds, ellipsis, categories and badges. Also tests the
 * badge-brush and status-label converters. Tests that change global state restore it in finally
 * blocks.
 */
using Alvavan.UI.Services;
using Alvavan.UI.ViewModels;
using Avalonia.Media;
using Xunit;

namespace Alvavan.UI.Tests;

/// <summary>UiCulture.Lang and the category lists of Formatting are process-wide: the tests that
/// change them run one at a time in this collection.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class UiCultureCollection
{
    /// <summary>
    /// Every test class that touches the shared culture or category lists names this collection in
    /// its Collection attribute.
    /// </summary>
    public const string Name = "UiCulture";
}

[Collection(UiCultureCollection.Name)]
public class UiCultureTests
{
    [Fact]
    public void Switching_language_changes_code_direction_and_digits_once()
    {
        var raised = 0;
        void OnChanged() => raised++;
        UiCulture.Lang = UiLang.En;
        UiCulture.LanguageChanged += OnChanged;
        try
        {
            // " Farsi " is trimmed and read as an alias of Fa. Setting Fa again on the next line
            // raises no event, so the count stays at 1.
            UiCulture.Lang = UiCulture.Parse(" Farsi ");
            UiCulture.Lang = UiLang.Fa;
            Assert.Equal(1, raised);
            Assert.Equal("fa", UiCulture.Code(UiCulture.Lang));
            Assert.True(UiCulture.IsRtl);
            Assert.Equal("۱۲.۵ MB", UiCulture.Digits("12.5 MB"));
            // With these arguments the expected text is one minute five seconds, written in
            // Persian digits.
            Assert.Equal("۱:۰۵", LocalizedDuration.Eta("downloading", 0, 65, 1));

            // The language after Fa is En, which raises the second event and turns direction and
            // digits back.
            UiCulture.Lang = UiLanguages.Next(UiLang.Fa).Lang;
            Assert.Equal(2, raised);
            Assert.Equal("en", UiCulture.Code(UiCulture.Lang));
            Assert.False(UiCulture.IsRtl);
            Assert.Equal("12.5 MB", UiCulture.Digits("12.5 MB"));
        }
        finally
        {
            UiCulture.LanguageChanged -= OnChanged;
            // The test leaves the language at Fa for the other tests in the collection.
            UiCulture.Lang = UiLang.Fa;
        }
    }

    /// <summary>
    /// The cases are a region-tagged code, a native name, a three-letter code, and an unknown name
    /// that falls back to Fa.
    /// </summary>
    [Theory]
    [InlineData("DE-at", UiLang.De)]
    [InlineData("türkçe", UiLang.Tr)]
    [InlineData("ara", UiLang.Ar)]
    [InlineData("klingon", UiLang.Fa)]
    public void Parse_takes_the_aliases_of_lang_and_falls_back_to_persian(string code, UiLang expected)
        => Assert.Equal(expected, UiCulture.Parse(code));

    [Fact]
    public void Language_toggle_wraps_from_the_last_to_the_first()
        => Assert.Equal(UiLang.Fa, UiLanguages.Next(UiLang.Tr).Lang);

    [Fact]
    public void Sizes_and_speeds_use_binary_units_with_one_decimal()
    {
        // Null becomes a dash, and byte counts show no decimal. 1,536 bytes is 1.5 KB, and whole
        // gigabytes keep ".0". A negative speed shows as 0 B/s.
        Assert.Equal("—", Formatting.Bytes(null));
        Assert.Equal("512 B", Formatting.Bytes(512));
        Assert.Equal("1.5 KB", Formatting.Bytes(1536));
        Assert.Equal("29.0 GB", Formatting.Bytes(29L * 1024 * 1024 * 1024));
        Assert.Equal("0 B/s", Formatting.Speed(-3));
        Assert.Equal("1.5 MB/s", Formatting.Speed(1.5 * 1024 * 1024));
    }

    [Fact]
    public void Middle_ellipsis_keeps_the_tail_within_the_limit()
    {
        Assert.Equal("short.mkv", Formatting.MiddleEllipsis("short.mkv", 20, 8));
        // Trace: the result is 20 characters long. The last 8, "080p.mkv", are kept, plus one "…"
        // and the first 11, "The.Long.Se".
        var cut = Formatting.MiddleEllipsis("The.Long.Series.Name.S01E07.1080p.mkv", 20, 8);
        Assert.Equal(20, cut.Length);
        Assert.Equal("The.Long.Se…080p.mkv", cut);
    }

    [Fact]
    public void Category_follows_the_overridden_lists_and_badges_take_its_colour()
    {
        try
        {
            // The override list is split on whitespace and tolerates a leading dot, and matching
            // ignores case. RAR is absent from it, so it is no longer compressed. The null lists
            // leave the other categories at their defaults.
            Formatting.SetCategoryOverrides(" .iso  zip", null, null, null);
            Assert.Equal("compressed", Formatting.Category("disk.ISO"));
            Assert.Equal("general", Formatting.Category("a.rar"));
            Assert.Equal("video", Formatting.Category("clip.mkv"));
            // The default list is still reported unchanged while an override is active.
            Assert.Equal("ZIP RAR 7Z TAR GZ TGZ BZ2 XZ ZST ISO", Formatting.DefaultCategoryExtensions("compressed"));
        }
        finally
        {
            Formatting.SetCategoryOverrides(null, null, null, null);
        }

        // Brushes are expected to be shared per category: MP4 and MKV get the same instance, and
        // an unknown badge gets FILE's.
        var badge = ExtBadgeBrushConverter.Instance;
        IBrush? Brush(string b) => badge.Convert(b, typeof(IBrush), null, System.Globalization.CultureInfo.InvariantCulture) as IBrush;
        // The long extension is shortened to a four-letter badge.
        Assert.Equal("APPI", Formatting.ExtBadge("tool.AppImage"));
        Assert.Same(Brush("MP4"), Brush("MKV"));
        Assert.NotSame(Brush("MP4"), Brush("ZIP"));
        Assert.Same(Brush("FILE"), Brush("XYZ"));
    }

    [Fact]
    public void Status_label_converter_follows_the_table_and_passes_unknown_statuses_through()
    {
        // The converter takes the status and, optionally, a strings table, and returns the
        // localized label.
        string? Label(params object?[] values) => StatusLabelConverter.Instance.Convert(
            values, typeof(string), null, System.Globalization.CultureInfo.InvariantCulture) as string;
        Assert.Equal(UiStrings.De.Error, Label("failed", UiStrings.De));
        Assert.Equal(UiStrings.Fa.Completed, Label("completed", UiStrings.Fa));
        // A status the table does not know, or one with no table, comes back as the raw status
        // text.
        Assert.Equal("verifying", Label("verifying", UiStrings.En));
        Assert.Equal("paused", Label("paused"));
    }
}
