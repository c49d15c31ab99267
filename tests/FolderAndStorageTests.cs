/*
 * Checks, against the temporary home and Documents folder of a TestHome, how replay folders are
 * discovered and resolved, and how UploadService adds and removes watched folders. It also checks
 * how the Ledger returns due entries, wakes the rest, persists and trims, and how Settings handles
 * a damaged file and picks the server URL. Each test gets its own TestHome, disposed after it.
 */
using Syrinor.Uploader.Core.Service;
using Syrinor.Uploader.Core.Storage;
using Syrinor.Uploader.Core.Watching;

namespace Syrinor.Uploader.Tests;

public class FolderAndStorageTests : IDisposable
{
    readonly TestHome _t = new();

    public void Dispose() => _t.Dispose();

    [Fact]
    public void Discover_FindsEveryAccountsMultiplayerFolder_ThenExtras_Once()
    {
        var eu = _t.Multiplayer("2", "2-S2-1-5");
        var us = _t.Multiplayer("1", "1-S2-1-7");
        var extra = Directory.CreateDirectory(Path.Combine(_t.Dir, "elsewhere")).FullName;

        // The extra folder passed as us in upper case must not be counted twice, and the missing
        // path must be dropped. That leaves three: the two account folders in either order, then
        // the extra one.
        var found = ReplayFolders.Discover([extra, us.ToUpperInvariant(), Path.Combine(_t.Dir, "missing")]);

        Assert.Equal(new[] { eu, us }.OrderBy(f => f), found.Take(2).OrderBy(f => f));
        Assert.Equal(extra, found.Last());
        Assert.Equal(3, found.Count);
    }

    [Theory]
    [InlineData("StarCraft II")]
    [InlineData("StarCraft II/Accounts/1")]
    [InlineData("StarCraft II/Accounts/1/2-S2-1-1")]
    [InlineData("StarCraft II/Accounts/1/2-S2-1-1/Replays/Multiplayer/")]
    public void Resolve_FromAnyLevel_FindsTheMultiplayerFolder(string picked)
    {
        // Whatever level of the StarCraft II tree is picked, down to the Multiplayer folder itself
        // with a trailing slash, Resolve is expected to give just that one folder.
        var multiplayer = _t.Multiplayer();

        Assert.Equal([multiplayer], ReplayFolders.Resolve(Path.Combine(_t.Documents, picked)));
    }

    [Fact]
    public void Resolve_AFolderOfReplays_IsItself_AndAnEmptyOneIsNothing()
    {
        var own = Path.GetDirectoryName(_t.Write("mine/a.SC2Replay", [1]))!;

        Assert.Equal([own], ReplayFolders.Resolve(own));
        // Here Documents holds no StarCraft II tree and no replays of its own, so it resolves to
        // nothing.
        Assert.Empty(ReplayFolders.Resolve(_t.Documents));
    }

    [Fact]
    public void AddFolder_ThenRemoveFolder()
    {
        var found = _t.Multiplayer();
        var own = Path.GetDirectoryName(_t.Write("mine/a.SC2Replay", [1]))!;
        using var svc = new UploadService(_t.Home);

        // The StarCraft II folder resolves to the already discovered Multiplayer folder, and the
        // home folder holds no replays. So only the own folder is added, once, and it is saved as
        // an extra folder while the discovered one stays among the automatic folders.
        Assert.Equal(AddFolderResult.AlreadyWatched, svc.AddFolder(Path.Combine(_t.Documents, "StarCraft II")));
        Assert.Equal(AddFolderResult.NoReplaysFound, svc.AddFolder(Path.Combine(_t.Dir, "home")));
        Assert.Equal(AddFolderResult.Added, svc.AddFolder(own));
        Assert.Equal(AddFolderResult.AlreadyWatched, svc.AddFolder(own));
        Assert.Equal([own], Settings.Load(_t.Home).ExtraReplayFolders);
        Assert.Equal([found], svc.AutoFolders);

        // Removal is expected to match the saved path regardless of case.
        svc.RemoveFolder(own.ToUpperInvariant());

        Assert.Empty(Settings.Load(_t.Home).ExtraReplayFolders);
    }

    [Fact]
    public void Ledger_GivesDueEntries_WakesTheRest_AndReloads()
    {
        var ledger = new Ledger(_t.Home);
        // There is one entry already due, one due in an hour and one finished. Only the due entry
        // is returned, WakePending makes the later one due too, and that change must survive a
        // reload from disk.
        ledger.Set("due", new LedgerEntry { State = EntryState.Pending, NextTryUtc = DateTime.UtcNow.AddSeconds(-1) });
        ledger.Set("later", new LedgerEntry { State = EntryState.Pending, NextTryUtc = DateTime.UtcNow.AddHours(1) });
        ledger.Set("done", new LedgerEntry { State = EntryState.Uploaded });

        Assert.Equal(["due"], ledger.Pending(DateTime.UtcNow).Select(p => p.Key));
        ledger.WakePending();
        var reloaded = new Ledger(_t.Home);
        Assert.Equal(["due", "later"], reloaded.Pending(DateTime.UtcNow).Select(p => p.Key).OrderBy(k => k));
        Assert.Equal(2, reloaded.CountPending());
    }

    [Fact]
    public void Ledger_PastFiveThousand_DropsOldestFinished_KeepsPending()
    {
        var old = DateTime.UtcNow.AddDays(-1);
        // This builds 5000 entries with ascending times: k0 to k9 pending, the rest NotSyrinor.
        // Adding one more passes the limit, and the expectation is that finished entries up to
        // k1010 go and k1011 stays, while all ten pending entries remain. If every newer entry
        // stays, that leaves 4000.
        var entries = Enumerable.Range(0, 5000).ToDictionary(i => $"k{i}", i => new LedgerEntry
        {
            State = i < 10 ? EntryState.Pending : EntryState.NotSyrinor,
            UpdatedUtc = old.AddSeconds(i),
        });
        // The entries are written directly as JSON in the ledger file's format instead of through
        // 5000 Set calls.
        File.WriteAllText(_t.Home.LedgerFile, System.Text.Json.JsonSerializer.Serialize(entries));
        var ledger = new Ledger(_t.Home);

        ledger.Set("new", new LedgerEntry { State = EntryState.Uploaded });

        var reloaded = new Ledger(_t.Home);
        Assert.Equal(10, reloaded.CountPending());
        Assert.Null(reloaded.Get("k1010"));
        Assert.NotNull(reloaded.Get("k1011"));
        Assert.NotNull(reloaded.Get("new"));
    }

    [Fact]
    public void Settings_CorruptFileGivesDefaults_AndServerUrlPrecedence()
    {
        // Unparsable JSON must give defaults rather than throw.
        File.WriteAllText(_t.Home.SettingsFile, "{ not json");
        var settings = Settings.Load(_t.Home);
        Assert.False(settings.Paused);
        Assert.Empty(settings.ExtraReplayFolders);
        Assert.Equal("", settings.EffectiveServerUrl);

        // A trailing slash is expected to be trimmed, and the SYRINOR_SERVER_URL variable takes
        // precedence over the configured URL. TestHome clears the variable again on dispose.
        settings.ServerUrl = "http://configured/";
        Assert.Equal("http://configured", settings.EffectiveServerUrl);
        Environment.SetEnvironmentVariable("SYRINOR_SERVER_URL", "http://environment/");
        Assert.Equal("http://environment", settings.EffectiveServerUrl);
    }
}
