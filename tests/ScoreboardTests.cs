using UnityEngine;
using Xunit;

/// <summary>The name prompt and the scoreboard, against the example's stand-in score server.</summary>
public class ScoreboardTests
{
    /// <summary>Runs a new race of that many seconds to the goal as the given player.</summary>
    private static string RunAs(Host host, int uid, string name, string seconds)
    {
        PlayerPrefs.SetInt("uid", uid);
        PlayerPrefs.SetString("name", name);
        host.Run("reset");
        host.Run("move 0 1");
        host.Run($"wait {seconds}");
        return host.Run("goal");
    }

    /// <summary>A started run in which another player already holds the name ABC.</summary>
    private static Host NameHeldByAnother(out int uid)
    {
        var host = GameTests.Fresh();
        uid = PlayerPrefs.GetInt("uid");
        host.Run("start");
        host.Run("wait 1.1");
        RunAs(host, uid + 1, "ABC", "1.1");
        return host;
    }

    [Fact]
    public void TheNamePromptTakesThreeLettersThenSubmits()
    {
        using var host = GameTests.Fresh();
        host.Run("start");
        host.Run("wait 1.1");
        host.Run("goal");
        host.Run("type ab");
        Assert.StartsWith("Panels: NamePanel\n", host.Run("enter"));
        Assert.StartsWith("Panels: NamePanel\n", host.Run("reset"));
        host.Run("type abc");
        Assert.StartsWith("Panels: ScorePanel, Loading\n", host.Run("enter"));
        Assert.Equal("ABC", PlayerPrefs.GetString("name"));
        Assert.Contains("[Times] 1. ABC: 0:01.1", host.Run("wait 0.02"));
    }

    [Fact]
    public void AFifthBestRunShowsTheTopThreeAGapAndYou()
    {
        using var host = GameTests.Fresh();
        var uid = PlayerPrefs.GetInt("uid");
        host.Run("start");
        host.Run("wait 1.1");
        foreach (var other in new[] { "AAA", "BBB", "CCC", "DDD" })
        {
            RunAs(host, uid + other[0], other, "1.1");
        }
        Assert.StartsWith("Panels: ScorePanel, Loading\n", RunAs(host, uid, "ABC", "2"));
        var speed = host.Player.topSpeed * 3.6f;
        var screen = host.Run("wait 0.02");
        Assert.Matches(@"\[Times\] 1\. \w+: 0:01\.1\d\d\n    2\. \w+: .*\n    3\. \w+: .*\n    \.\.\.\n    5\. ABC: 0:02\.0\d\d <- YOU\n", screen);
        Assert.Contains($"[Speeds] 1. ABC: {speed:0.00} km/h <- YOU\n    2. ", screen);
        // The same install may post again under its name, and its best time counts.
        RunAs(host, uid, "ABC", "1");
        Assert.Contains("[Times] 1. ABC: 0:01.0", host.Run("wait 0.02"));
    }

    [Fact]
    public void RefusedNamesReopenThePromptAndAnUnreachableServerShowsTheError()
    {
        using var host = NameHeldByAnother(out var uid);
        RunAs(host, uid, "ABC", "1.1");
        Assert.StartsWith("Panels: NamePanel\n[Hint] Name is already taken!\n", host.Run("wait 0.02"));
        host.Run("type a1b");
        host.Run("enter");
        Assert.StartsWith("Panels: NamePanel\n[Hint] Invalid name!\n", host.Run("wait 0.02"));
        host.Dispose();
        host.Run("type xyz");
        host.Run("enter");
        Assert.StartsWith("Panels: ScorePanel\n[Error] Cannot connect to destination host\n", host.Run("wait 0.02"));
    }

    [Fact]
    public void ResetStopsAPendingSubmission()
    {
        using var host = NameHeldByAnother(out var uid);
        // A refusal would reopen the name prompt in the new run, were the submission not stopped.
        Assert.StartsWith("Panels: ScorePanel, Loading\n", RunAs(host, uid, "ABC", "1.1"));
        Assert.StartsWith("Panels: \n", host.Run("reset"));
        Assert.StartsWith("Panels: \n", host.Run("wait 1"));
    }
}
