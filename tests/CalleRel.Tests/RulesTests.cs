using CalleRel.Ui;
using Xunit;

namespace CalleRel.Tests;

/// <summary>Composing (job 5) and display (job 7) rules.</summary>
public sealed class RulesTests
{
    [Fact]
    public void ParseHexReadsSeparatorsAndPrefixes()
    {
        Assert.Equal(new byte[] { 1, 3, 0x0A, 0xFF, 0x10 }, MainForm.ParseHex("01 03,0x0A-ff:\r\n0X10;"));
        Assert.Empty(MainForm.ParseHex(" ,- "));
    }

    [Fact]
    public void ParseHexRejectsBadCharactersAndOddCounts()
    {
        Assert.Contains("非法字符：G", Assert.Throws<FormatException>(() => MainForm.ParseHex("01 0G")).Message);
        Assert.Contains("奇数", Assert.Throws<FormatException>(() => MainForm.ParseHex("01 0")).Message);
    }

    [Fact]
    public void EscapeOfTurnsEscapesIntoBytes()
    {
        Assert.Equal(new byte[] { 13, 10, 9, 0, 92, 0x41, (byte)'a' }, MainForm.EscapeOf(@"\r\n\t\0\\\x41a", 0));
        Assert.Equal("\\q \\x4 \\xZZ \\", System.Text.Encoding.UTF8.GetString(MainForm.EscapeOf(@"\q \x4 \xZZ \", 0)));
    }

    [Fact]
    public void HexBlockBreaksAfter32Bytes()
    {
        var data = Enumerable.Range(0, 33).Select(i => (byte)i).ToArray();
        var lines = MainForm.HexBlock(data).Split('\n');
        Assert.Equal(2, lines.Length);
        Assert.StartsWith("00 01", lines[0]);
        Assert.EndsWith("1F ", lines[0]);
        Assert.Equal("20", lines[1]);
    }

    [Fact]
    public void AsciiOfDropsCarriageReturnsAndMarksControls()
    {
        Assert.Equal("a\nb\tc·中", MainForm.AsciiOf(System.Text.Encoding.UTF8.GetBytes("a\r\nb\tc\x01中")));
    }
}
