/*
 * Checks every language table from UiStrings.For against the English one. The required string and
 * string-array properties are read by reflection, each flattened to an array of values. One test
 * requires every member to be set, each array to be as long as English's, and no two tables to be
 * near copies. The other requires each translated format string to use exactly English's
 * placeholder indices and to format without error when given that many arguments.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Alvavan.UI.Services;
using Alvavan.UI.ViewModels;
using Xunit;

namespace Alvavan.UI.Tests;

/// <summary>The five tables UiStrings.For hands out, checked member by member against English.</summary>
public class UiStringsTests
{
    /// <summary>
    /// Only properties marked with RequiredMemberAttribute, which C# puts on `required` members,
    /// are compared, so a table that leaves one unset fails to compile before it can fail here.
    /// </summary>
    private static readonly PropertyInfo[] Members = typeof(UiStrings)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.IsDefined(typeof(RequiredMemberAttribute)))
        .ToArray();

    private static readonly UiLang[] Others = Enum.GetValues<UiLang>().Where(l => l != UiLang.En).ToArray();

    private static IEnumerable<(UiLang Lang, string Member, string[] Values)> Values(UiLang lang)
    {
        var table = UiStrings.For(lang);
        // A plain string becomes a one-element array, so single strings and lists go through the
        // same checks.
        return Members.Select(p => (lang, p.Name, p.GetValue(table) is string[] many ? many : new[] { (string)p.GetValue(table)! }));
    }

    /// <summary>The argument indices a format string takes; "{{" is a literal brace.</summary>
    private static int[] Placeholders(string text) =>
        Regex.Matches(text.Replace("{{", ""), @"\{([0-9]+)[^{}]*\}")
            .Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).Distinct().Order().ToArray();

    [Fact]
    public void Every_table_sets_every_member_and_none_is_a_copy_of_another()
    {
        Assert.NotEmpty(Members);
        var en = Values(UiLang.En).ToDictionary(v => v.Member, v => v.Values);
        var all = Enum.GetValues<UiLang>().ToDictionary(l => l, l => Values(l).ToDictionary(v => v.Member, v => v.Values));

        var empty = all.SelectMany(t => t.Value.Where(m => m.Value.Any(string.IsNullOrWhiteSpace)).Select(m => $"{t.Key}.{m.Key}"));
        Assert.Empty(empty);
        // Arrays must match English in length, so a translated list such as the day labels keeps
        // its count.
        var misshapen = all.SelectMany(t => t.Value.Where(m => m.Value.Length != en[m.Key].Length).Select(m => $"{t.Key}.{m.Key}"));
        Assert.Empty(misshapen);
        Assert.Equal(7, en[nameof(UiStrings.ScDayLabels)].Length);

        // A few members rightly read the same in two languages ("AI", the brand, bare formats);
        // a table that is mostly another's was copied, not written.
        foreach (var a in all)
        {
            // Comparing enum values visits each unordered pair of languages once.
            foreach (var b in all.Where(b => b.Key > a.Key))
            {
                var same = a.Value.Count(m => m.Value.SequenceEqual(b.Value[m.Key]));
                // The limit uses integer division: with 200 members, fewer than 10 may be
                // identical.
                Assert.True(same < Members.Length / 20, $"{a.Key} and {b.Key} share {same} of {Members.Length} members");
            }
        }
    }

    [Fact]
    public void Every_format_string_takes_the_arguments_its_callers_pass_in_every_table()
    {
        var en = Values(UiLang.En).ToDictionary(v => v.Member, v => Placeholders(v.Values[0]));
        var formats = en.Where(m => m.Value.Length > 0).ToArray();
        Assert.NotEmpty(formats);

        // Array members are joined first, so their placeholders are counted across all entries,
        // for example ["{0} of", "{1}"] gives [0, 1].
        var mismatched = Others.SelectMany(Values)
            .Where(v => !Placeholders(string.Concat(v.Values)).SequenceEqual(en[v.Member]))
            .Select(v => $"{v.Lang}.{v.Member}");
        Assert.Empty(mismatched);

        foreach (var lang in Enum.GetValues<UiLang>())
        {
            var table = UiStrings.For(lang);
            foreach (var (member, indices) in formats)
            {
                // The callers pass exactly as many arguments as English's highest index plus one.
                var args = Enumerable.Range(0, indices[^1] + 1).Select(i => (object)$"<{i}>").ToArray();
                var text = string.Format(CultureInfo.InvariantCulture, (string)typeof(UiStrings).GetProperty(member)!.GetValue(table)!, args);
                Assert.All(args, a => Assert.Contains((string)a, text));
            }
        }
    }
}
