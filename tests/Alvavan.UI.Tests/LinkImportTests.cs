/*
 * Tests LinkFileReader, which collects links from a file's bytes with counts of duplicates and
 * linkless lines, and HashText, which pulls a checksum and its algorithm from pasted text.
 */
using System.Text;
using Alvavan.UI.Services;
using Xunit;

namespace Alvavan.UI.Tests;

public class LinkImportTests
{
    [Fact]
    public void Link_file_counts_links_duplicates_and_junk_lines()
    {
        // The fourth line differs from the first only in case, an explicit default port and a
        // fragment, and counts as a duplicate; the repeated b.iso is the second duplicate.
        var text = "\uFEFFhttps://example.com/a.zip\r\n"
                   + "\r\n"
                   + "just a note\n"
                   + "HTTPS://Example.com:443/a.zip#part2\n"
                   + "see https://example.com/b.iso and https://example.com/c.pdf.\n"
                   + "https://example.com/b.iso\n"
                   + "ftp://example.com/d.zip\n";

        var result = LinkFileReader.Read(Encoding.UTF8.GetBytes(text));

        // Links keep the order of their first appearance, and the full stop after c.pdf is not
        // taken into the link.
        Assert.Equal(new[] { "https://example.com/a.zip", "https://example.com/b.iso", "https://example.com/c.pdf" }, result.Links);
        Assert.Equal(2, result.Duplicates);
        // The note and the ftp line; the blank line counts as nothing.
        Assert.Equal(2, result.LinesWithoutLink);
        Assert.False(result.Truncated);
    }

    [Fact]
    public void Link_file_caps_links_and_refuses_more_than_one_mebibyte()
    {
        var lines = Enumerable.Range(0, LinkFileReader.MaxLinks + 2).Select(i => $"https://example.com/{i}.bin")
            .Append("https://example.com/501.bin");
        var result = LinkFileReader.Read(Encoding.UTF8.GetBytes(string.Join('\n', lines)));
        Assert.Equal(LinkFileReader.MaxLinks, result.Links.Count);
        Assert.True(result.Truncated);
        // A repeat of a link left out by the cap is still a duplicate.
        Assert.Equal(1, result.Duplicates);

        // One byte over MaxBytes throws, while exactly MaxBytes is read; those zero bytes hold no
        // link.
        Assert.Throws<ArgumentException>(() => LinkFileReader.Read(new byte[LinkFileReader.MaxBytes + 1]));
        Assert.Empty(LinkFileReader.Read(new byte[LinkFileReader.MaxBytes]).Links);
    }

    /// <summary>
    /// The algorithm follows from the digit count alone: 32 gives md5, 40 sha1 and 64 sha256. A
    /// label is optional, upper case is lowered, and a trailing file name is ignored.
    /// </summary>
    [Theory]
    [InlineData("md5 d41d8cd98f00b204e9800998ecf8427e", "md5", "d41d8cd98f00b204e9800998ecf8427e")]
    [InlineData("SHA1: DA39A3EE5E6B4B0D3255BFEF95601890AFD80709", "sha1", "da39a3ee5e6b4b0d3255bfef95601890afd80709")]
    [InlineData("e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855  file.iso", "sha256", "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855")]
    public void Hash_text_names_the_algorithm_by_length(string pasted, string algorithm, string hex)
        => Assert.Equal((algorithm, hex), HashText.Extract(pasted));

    /// <summary>
    /// One digit short, or joined to a letter in front, both give null.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("not a hash")]
    [InlineData("d41d8cd98f00b204e9800998ecf8427")] // 31 digits
    [InlineData("xd41d8cd98f00b204e9800998ecf8427e")] // glued to a word
    public void Hash_text_without_a_checksum_gives_null(string pasted)
        => Assert.Null(HashText.Extract(pasted));
}
