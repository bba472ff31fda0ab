/*
 * Tests for the presence handshake between players and the creator, run through the shared ModRun
 * harness. Each player publishes a versioned presence in Fusion metadata. A player named like the
 * developer publishes a challenge, and players who see it answer with a receipt. The creator
 * notice appears once per process and stays silent while the other mod's key is registered. The
 * last two tests call PresenceRules and CreatorNotice directly, with no lobby, to pin down the
 * version, name and timing rules.
 */
using Example;
using LabFusion.Network;
using LabFusion.Player;
using PhasePosePlayback;
using Xunit;

namespace Reacty.Tests;

public class PresenceTests : ModRun
{
    const string Presence = "Reacty.Presence", Challenge = "SimplePoses.OrrinChallenge", Receipt = "SimplePoses.OrrinReceipt";
    const string CreatorHere = "The creator of Reaction gifs, DranoNor, is in the server with you!";

    [Fact]
    public void APlayerIsToldTheCreatorIsHereAndAnswersTheChallenge()
    {
        var mine = NetworkInfo.Join("Tester").Metadata.Metadata;
        // A stale challenge from an earlier run is planted so the test can check that a
        // non-developer clears it from its own metadata.
        mine.TrySetMetadata(Challenge, "1|leftover");
        var creator = PlayerIDManager.Add(" lanBEzo").Metadata.Metadata;
        var challenge = "1|" + Guid.NewGuid().ToString("N");
        creator.TrySetMetadata(Challenge, challenge);
        // Nothing happens while SimplePoses is registered.
        CreatorNotice.Register(CreatorNotice.SimplePosesKey, true);
        // Host.Frames advances simulated time in seconds, so 1 here is one second of mod updates.
        Host.Frames(Mod, 1);
        Assert.Null(mine.GetMetadata(Presence));
        CreatorNotice.Register(CreatorNotice.SimplePosesKey, false);

        // A creator with an incompatible or missing presence goes unnoticed.
        creator.TrySetMetadata(Presence, "2|1.0.2");
        Host.Frames(Mod, 11);
        // Only the major part before the bar must match, so the creator's "2|" presence is ignored
        // while this player still publishes its own "1|" presence.
        Assert.Equal("1|1.0.2", mine.GetMetadata(Presence));
        Assert.Null(mine.GetMetadata(Challenge));
        Assert.Empty(Messages);
        creator.TryRemoveMetadata(Presence);
        Host.Frames(Mod, 1);
        Assert.Empty(Messages);

        // The other mod's presence key counts as well, and "1|2.0" passes because its major part
        // is 1.
        creator.TrySetMetadata("SimplePoses.Presence", "1|2.0");
        Host.Frames(Mod, 1);
        Assert.Equal(CreatorHere, Assert.Single(Messages));
        // The receipt echoes the creator's exact challenge string, which is how the creator
        // matches answers to its own run.
        Assert.Equal(challenge, mine.GetMetadata(Receipt));
        Host.Frames(Mod, 10);
        // Ten more seconds bring no second message, because the notice is shown only once.
        Assert.Single(Messages);

        Unload();
        Assert.Null(mine.GetMetadata(Presence));
        Assert.Null(mine.GetMetadata(Receipt));
        Assert.False(CreatorNotice.IsRegistered(CreatorNotice.ReactyKey));
    }

    [Fact]
    public void TheCreatorHearsWhoWasNotified()
    {
        var mine = NetworkInfo.Join("LanbeZo").Metadata.Metadata;
        var fan = PlayerIDManager.Add("fan", "fan-platform").Metadata.Metadata;
        fan.TrySetMetadata("Nickname", "<Fan>");
        // A 70-character name checks that names are cut to 64 characters in the creator's message.
        var named = PlayerIDManager.Add(new string('x', 70), "named-platform").Metadata.Metadata;
        foreach (var player in new[] { fan, named }) player.TrySetMetadata(Presence, "1|1.0.2");
        Host.Frames(Mod, 1);
        var challenge = mine.GetMetadata(Challenge);
        // The challenge is "1|" followed by a 32-digit lowercase hex GUID, written by the
        // developer-named player once it sees compatible players.
        Assert.Matches("^1\\|[0-9a-f]{32}$", challenge);

        fan.TrySetMetadata(Receipt, challenge);
        named.TrySetMetadata(Receipt, challenge);
        Host.Frames(Mod, 5);
        // The nickname wins over the platform name, and its angle brackets come out as
        // parentheses.
        Assert.Equal(["(Fan) has been notified of your presence!", new string('x', 64) + " has been notified of your presence!"], Messages);

        Unload();
        Assert.Null(mine.GetMetadata(Challenge));
        Assert.Null(mine.GetMetadata(Presence));
    }

    [Fact]
    public void PresenceRulesReadVersionsNamesAndReadiness()
    {
        Assert.True(PresenceRules.Compatible("1|1.0.2"));
        Assert.False(PresenceRules.Compatible("2|1.0.2"));
        Assert.False(PresenceRules.Compatible("1|soon"));
        Assert.False(PresenceRules.Compatible(null));
        Assert.True(PresenceRules.IsDeveloper(" LANBEZO "));
        Assert.False(PresenceRules.IsDeveloper("LanbeZo2"));

        var rules = new PresenceRules();
        Assert.False(rules.DeveloperDue(100, true, false));
        rules.Ready(0);
        rules.Ready(5);
        // The wait runs 10 s from the first Ready, and the second Ready at 5 does not restart it,
        // so 9.9 is too early and 10 is due.
        Assert.False(rules.DeveloperDue(9.9, true, false));
        Assert.True(rules.DeveloperDue(10, true, false));
        // The second flag must be true and the third false for the notice to be due, even after
        // the wait.
        Assert.False(rules.DeveloperDue(10, false, false));
        Assert.False(rules.DeveloperDue(10, true, true));
        // Loading restarts the wait.
        rules.Loading();
        rules.Ready(12);
        Assert.False(rules.DeveloperDue(21.9, true, false));
        // After Loading, Ready(12) starts a new 10 s wait, so 22 is the first due time.
        Assert.True(rules.DeveloperDue(22, true, false));
        rules.MarkDeveloperShown();
        Assert.False(rules.DeveloperDue(30, true, false));
    }

    [Fact]
    public void TheCreatorNoticeShowsOncePerProcess()
    {
        var shown = new List<string>();
        bool Accept(string message, float seconds) { shown.Add(message); return true; }
        CreatorNotice.Register(CreatorNotice.SimplePosesKey, true);
        Assert.False(CreatorNotice.TryShow("Reacty", Accept, "Reaction gifs"));
        CreatorNotice.Register(CreatorNotice.SimplePosesKey, false);
        // A callback that refuses the message does not count as shown, so the next accepted try
        // still succeeds.
        Assert.False(CreatorNotice.TryShow("Reacty", (_, _) => false, "Reaction gifs"));
        Assert.True(CreatorNotice.TryShow("Reacty", Accept, "Reaction gifs"));
        Assert.False(CreatorNotice.TryShow("Reacty", Accept, "Reaction gifs"));
        Assert.Equal([CreatorHere], shown);
    }
}
