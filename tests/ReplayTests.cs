/*
 * Checks ReplayInspector's classification of replays built by the Mpq helper, its error texts for
 * unreadable files, and MpqArchive's reading of multi-sector zlib and bzip2 files.
 */
using System.Text;
using Syrinor.Uploader.Core.Replay;

namespace Syrinor.Uploader.Tests;

public class ReplayTests
{
    /// <summary>Tracker events padded past two 4096-byte sectors.</summary>
    internal static string Events(string names) => new string('.', 5000) + names + new string('.', 5000);

    [Fact]
    public void BanAndPickNames_AreCountedOnceEach()
    {
        // The names are NUL-separated, and repeated ban and pick names count once, giving one ban
        // and two picks.
        var result = ReplayInspector.Inspect(Mpq.Replay(Events(
            "SYRINOR_Ban_Marine\0SYRINOR_Ban_Marine\0SYRINOR_Pick_Zealot\0SYRINOR_Pick_Stalker\0SYRINOR_Pick_Zealot")));

        Assert.Equal((ReplayKind.Syrinor, 1, 2), (result.Kind, result.Bans, result.Picks));
    }

    [Theory]
    [InlineData("SYRINOR_Upgrade_ConvenienceMode", ReplayKind.Syrinor)]
    [InlineData("SYRINOR_Other_Marine UnitBorn Marine", ReplayKind.NotSyrinor)]
    public void MarkerAlone_IsEnough(string names, ReplayKind expected)
    {
        // The upgrade name alone marks a SYRINOR replay. A name with the prefix that is neither a
        // ban, a pick nor that marker does not.
        var result = ReplayInspector.Inspect(Mpq.Replay(Events(names)));

        Assert.Equal((expected, 0, 0), (result.Kind, result.Bans, result.Picks));
    }

    /// <summary>
    /// Each case pairs the expected error text with a file: plain bytes, an archive without
    /// replay.tracker.events, and a hash table size of 12, which is not a power of two.
    /// </summary>
    public static TheoryData<string, byte[]> UnreadableFiles => new()
    {
        { "not an MPQ archive", Encoding.ASCII.GetBytes(new string('x', 100)) },
        { "no tracker events", Mpq.Build(16, ("replay.details", new byte[64], Mpq.Packing.Stored)) },
        { "bad MPQ hash table size", Mpq.Build(12, ("replay.tracker.events", new byte[64], Mpq.Packing.Stored)) },
    };

    [Theory]
    [MemberData(nameof(UnreadableFiles))]
    public void Unreadable_SaysWhy(string error, byte[] file)
    {
        var result = ReplayInspector.Inspect(file);

        Assert.Equal(ReplayKind.Unreadable, result.Kind);
        Assert.Equal(error, result.Error);
    }

    [Fact]
    public void MultiSectorFiles_ReadBack_FromZlibAndBzip2()
    {
        // This makes 15390 bytes of text, four 4096-byte sectors per file. B.EVENTS checks that
        // names match regardless of case, and an absent name gives null.
        var text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 1500).Select(i => $"event {i};")));
        var archive = MpqArchive.Open(Mpq.Build(16,
            ("a.events", text, Mpq.Packing.Zlib), ("b.events", text, Mpq.Packing.BZip2)));

        Assert.Equal(text, archive.ReadFile("a.events"));
        Assert.Equal(text, archive.ReadFile("B.EVENTS"));
        Assert.Null(archive.ReadFile("c.events"));
    }
}
