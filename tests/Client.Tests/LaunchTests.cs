using Monarch.Server;
using static Client.Tests.Play;

namespace Client.Tests;

/// <summary>The launch flags, each set in child processes of its own.</summary>
public sealed class LaunchTests
{
    /// <summary>
    /// Arguments pass unchanged, so callers write the "--" between host flags and game flags
    /// themselves.
    /// </summary>
    static Child Host(string userDir, params string[] args) => new(userDir, "Host.dll", args);

    [Fact]
    public void J13_J20_the_end_shot_shows_the_end_screen_and_play_again_starts_afresh_and_every_shot_stages()
    {
        // Each shot is staged on day 60 (site: 420, at Max) of one seed's match, with these lines to
        // see; the end screen's Play again starts afresh.
        var shots = new Dictionary<string, string[]>
        {
            ["end"] = ["Victory", "Red (you)", "Winner", "Twin Fords · day 60 of 3,000"],
            ["hud"] = ["Green has fallen", "Conquered by Yellow.", "Monsters stir"],
            ["menu"] = ["Menu", "Day 60 · Twin Fords"],
            ["settings"] = ["Settings", "Music", "Effects"],
            ["target"] = ["targeting=Build selected=2 units ("],
            ["site"] = ["selected=", " units ("],
        };
        // Every child starts before any is awaited, so the six runs go at once; "site" plays 400
        // frames at speed 30, and "end" shows again after Play again.
        var runs = shots.Keys.ToDictionary(shot => shot, shot => shot switch
        {
            "end" => Child.Drive(NewDir(), "--frames 640 --show --press Play_again --frames 20 --show", "--shot", shot, "--seed", "2"),
            "site" => Child.Drive(NewDir(), "--frames 400 --show", "--shot", shot, "--seed", "2", "--speed", "30"),
            _ => Child.Drive(NewDir(), "--frames 640 --show", "--shot", shot, "--seed", "2"),
        });
        foreach (var (shot, run) in runs)
        {
            using var _ = run;
            var (code, shown) = run.Exit(120);
            Assert.True(code == 0, shown);
            // The text between the first and second SHOWN holds the first show's labels and its
            // STATE line, so the targeting checks find their text there too.
            Assert.All(shots[shot], line => Assert.Contains(line, shown.Split("SHOWN")[1]));
        }
        // After the second SHOWN comes what was printed after Play again and 20 more frames; a day
        // of 0 to 2 and over=False mean a fresh match.
        var again = runs["end"].Out.Split("SHOWN")[2];
        Assert.Matches(@"day=[0-2] over=False", again);
        Assert.DoesNotContain("Victory", again);
    }

    [Fact]
    public void J18_watch_on_four_isles_starts_a_watched_match()
    {
        using var run = Child.Drive(NewDir(), "--frames 300 --show", "--watch", "--map", "four-isles");
        var (code, shown) = run.Exit();
        Assert.True(code == 0 && shown.Contains("Watching the computer play"), shown);
        Assert.Matches(@"STATE map=four-isles me=-1 day=[1-9]\d* over=False", shown);
    }

    [Fact]
    public void J19_the_ui_smoke_run_passes_and_exits_0()
    {
        using var run = Host(NewDir(), "--fixed-fps", "60", "--", "--ui-test");
        var (code, shown) = run.Exit(120);
        Assert.True(code == 0 && shown.Contains("UI DONE: all passed") && !shown.Contains("UI FAIL"), shown);
    }

    [Fact]
    public void J16_J18_two_online_games_play_in_step_and_a_killed_one_comes_back_to_its_seat()
    {
        using var server = GameServer.Start(0);
        string dir = NewDir(), code = Path.Combine(dir, "code"), bobDir = NewDir();
        string[] Flags(string name, int seconds, params string[] more) =>
            ["--", "--online", "--server", server.Url, "--name", name, .. more, "--orders", "--play-seconds", $"{seconds}"];
        // In real time: the server's clock is.
        using var ann = Host(NewDir(), Flags("Ann", 8, "--create", "--public", "--code-out", code, "--start-when", "2"));
        string[] bobFlags = Flags("Bob", 8, "--join-code", "@" + code, "--ready");
        // Leaving this block disposes bob, killing its process tree 1.5 seconds after it reported
        // its seat.
        using (var bob = Host(bobDir, bobFlags))
        {
            bob.WaitFor("NET Bob: game starting, I am kingdom 1");
            Thread.Sleep(1500);
        }
        // Started again under the same name, with its token kept in user://identity.cfg.
        using var back = Host(bobDir, bobFlags);
        // Each must end by itself, or Exit fails after 60 seconds.
        var (annCode, annOut) = ann.Exit();
        var (backCode, backOut) = back.Exit();
        Assert.True(annCode == 0 && annOut.Contains("NET Ann: RESULT me=0 ") && annOut.Contains("desyncs=0 humans=HH"), annOut);
        Assert.True(backCode == 0 && backOut.Contains("NET Bob: RESULT me=1 ") && backOut.Contains("desyncs=0"), backOut);
    }
}
