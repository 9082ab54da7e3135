/*
 * Drives a whole scene through a Host by its text commands and checks the returned screen text,
 * the player's Rigidbody velocity and saved PlayerPrefs. Tests get their Host from Fresh, which
 * wipes the preferences first, and dispose it through using. The persistence test builds its
 * second Host without wiping, so the first one's saved values carry over. Most asserts match
 * prefixes or fragments of the screen, leaving later digits unchecked.
 */
using UnityEngine;
using Xunit;

// The engine's state is static, as in Unity: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The gameplay jobs, typed into the example's scene as a player would.</summary>
public class GameTests
{
    /// <summary>A freshly loaded scene over empty preferences.</summary>
    internal static Host Fresh()
    {
        // Wiping and saving the preferences gives every Host made here defaults, such as the 0.5
        // sensitivity asserted below.
        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();
        return new Host();
    }

    private static Vector3 Velocity(Host host) => host.Player.GetComponent<Rigidbody>().linearVelocity;

    [Fact]
    public void StartingARunHidesTheMenuUnfreezesThePlayerAndStartsTheTimer()
    {
        using var host = Fresh();
        Assert.StartsWith("Panels: Menu", host.Screen());
        Assert.StartsWith("Panels: \n", host.Run("start"));
        host.Run("move 0 1");
        Assert.Contains("[Timer] 0:03.0", host.Run("wait 3"));
        Assert.True(Velocity(host).magnitude > 1);
    }

    [Fact]
    public void SettingsSwapPanelsAndSensitivityScalesTheLook()
    {
        using var host = Fresh();
        Assert.Equal(0.5f, host.Player.sensitivity);
        Assert.StartsWith("Panels: Menu, Settings\n", host.Run("settings"));
        host.Run("sensitivity 0.8");
        // A second settings command lists Controls where Settings was, and the slider value is
        // already saved by then.
        Assert.StartsWith("Panels: Menu, Controls\n", host.Run("settings"));
        Assert.Equal(0.8f, PlayerPrefs.GetFloat("sensitivity", 0));
        host.Run("start");
        // 10 * (0.8 + 0.5)^3
        Assert.Contains("Camera faces yaw 22.0,", host.Run("look 10 0"));
    }

    [Fact]
    public void ExitQuitsAndANewStartRestoresTheSavedSensitivity()
    {
        using (var host = Fresh())
        {
            host.Run("settings");
            host.Run("sensitivity 0.3");
            host.Run("exit");
            Assert.True(Engine.Quitting);
        }
        // Built without Fresh, this Host reads the 0.3 saved by the first and hands it to both
        // slider and player.
        using (var host = new Host())
        {
            Assert.Equal(0.3f, host.Sensitivity.value);
            Assert.Equal(0.3f, host.Player.sensitivity);
        }
    }

    [Fact]
    public void RunningAcceleratesEachWayAndBrakesADriftWhenLetGo()
    {
        using var host = Fresh();
        host.Run("move 0 1");
        // A move given before start leaves the player still; the move is issued again after
        // starting.
        host.Run("start");
        host.Run("wait 1");
        Assert.Equal(Vector3.zero, Velocity(host));
        host.Run("move 0 1");
        var screen = host.Run("wait 4");
        Assert.InRange(Velocity(host).z, 3, 7);
        Assert.Contains("Step", screen);
        host.Run("move 0 0");
        host.Run("wait 5");
        // Five seconds of braking leave 0.45 to 0.5 m/s, not zero.
        Assert.InRange(Velocity(host).magnitude, 0.45f, 0.5f);
        // Sideways pushes at half the rate and backward at its own.
        host.Run("move 1 0");
        host.Run("wait 1");
        Assert.InRange(Velocity(host).x, 0.4f, 0.5f);
        host.Run("move 0 -1");
        host.Run("wait 2");
        Assert.InRange(Velocity(host).z, -1.8f, -1.2f);
    }

    [Fact]
    public void AboveTheSpeedCapThePushStopsWithoutBraking()
    {
        using var host = Fresh();
        host.Run("start");
        // VelocityChange adds the 9 m/s straight to z, past the cap, so a second of forward input
        // must leave it at 9 to three decimals.
        host.Player.GetComponent<Rigidbody>().AddForce(new Vector3(0, 0, 9), ForceMode.VelocityChange);
        host.Run("move 0 1");
        host.Run("wait 1");
        Assert.Equal(9, Velocity(host).z, 3);
    }

    [Fact]
    public void LookingTurnsYawAndClampedPitchAndRunningFollowsTheYaw()
    {
        using var host = Fresh();
        host.Run("start");
        // At sensitivity 0.5 the factor is 1, and pitch moves opposite to the vertical input: -20
        // gives 20, then -100 would give 120 and clamps to 89, and 200 would give -111 and clamps
        // to -89.
        Assert.Contains("Camera faces yaw 90.0, pitch 20.0,", host.Run("look 90 -20"));
        Assert.Contains("pitch 89.0,", host.Run("look 0 -100"));
        Assert.Contains("pitch -89.0,", host.Run("look 0 200"));
        host.Run("move 0 1");
        host.Run("wait 1");
        // At yaw 90, forward input runs along +x with almost no z.
        Assert.True(Velocity(host).x > 0.5f && Mathf.Abs(Velocity(host).z) < 0.01f);
    }

    [Fact]
    public void JumpingLeavesTheFloorOnceAndLandsToJumpAgain()
    {
        using var host = Fresh();
        // Jumping before start, or again while airborne, plays no Jump sound.
        Assert.DoesNotContain("Jump", host.Run("jump"));
        host.Run("start");
        var screen = host.Run("jump");
        Assert.Contains("Sounds: Jump\n", screen);
        Assert.Contains("Grounded: False", screen);
        Assert.True(Velocity(host).y > 9);
        Assert.DoesNotContain("Jump", host.Run("jump"));
        screen = host.Run("wait 2.5");
        Assert.Contains("Landing", screen);
        Assert.Contains("Grounded: True", screen);
        Assert.Contains("Sounds: Jump\n", host.Run("jump"));
    }

    [Fact]
    public void SlidingLowersTheCapsuleBoostsAndGlidesThenStandsUp()
    {
        using var host = Fresh();
        var capsule = host.Player.GetComponent<CapsuleCollider>();
        host.Run("start");
        host.Run("move 0 1");
        host.Run("wait 2");
        var speed = Velocity(host).magnitude;
        host.Run("slide on");
        // Sliding drops the capsule to height 0.5, swaps the material and multiplies speed by 1.2,
        // within 0.05.
        Assert.Equal(0.5f, capsule.height);
        Assert.Equal("Sliding", capsule.material.name);
        Assert.InRange(Velocity(host).magnitude, speed * 1.2f, speed * 1.2f + 0.05f);
        host.Run("move 0 0");
        speed = Velocity(host).magnitude;
        // Slide volume is a tenth of the speed to two places, 6 m/s giving 0.60; the speed itself
        // holds while gliding with no input.
        Assert.Contains($"Slide volume: {speed / 10:0.00}", host.Run("wait 2"));
        Assert.Equal(speed, Velocity(host).magnitude, 4);
        host.Run("slide off");
        // Standing up grows the height back gradually: 0.5 to 0.6 at once, 1 after half a second.
        Assert.InRange(capsule.height, 0.5f, 0.6f);
        Assert.Equal("Running", capsule.material.name);
        host.Run("wait 0.5");
        Assert.Equal(1, capsule.height);
    }

    [Fact]
    public void TheHudFollowsThePlayerAndTheClock()
    {
        using var host = Fresh();
        host.Run("start");
        host.Run("move 0 1");
        var screen = host.Run("wait 1");
        Assert.Contains($"[Velocity] Velocity: {Velocity(host).magnitude} m/s\n", screen);
        Assert.Contains("[Grounded] Grounded: True\n[Angle] Angle: 0\n[Timer] 0:01.04\n", screen);
        Assert.Contains("[Grounded] Grounded: False\n[Angle] Angle: 90\n", host.Run("jump"));
        // 1:05.06 is 65.06 s, shown as minutes, seconds and hundredths.
        Assert.Contains("[Timer] 1:05.06\n", host.Run("wait 64"));
    }

    [Fact]
    public void ResetAfterASecondOrAFallRestartsTheRunFromTheStart()
    {
        using var host = Fresh();
        host.Run("start");
        host.Run("move 0 1");
        host.Run("look 30 30");
        host.Run("wait 0.5");
        // Under a second in, reset leaves the timer running at 0:00.5.
        Assert.Contains("[Timer] 0:00.5", host.Run("reset"));
        host.Run("move 0 0");
        host.Run("wait 1");
        // After more than a second, reset returns the player and camera to the origin and zero
        // angles, zeroes velocity and restarts the timer.
        var screen = host.Run("reset");
        Assert.Contains("[Timer] 0:00.02\n", screen);
        Assert.Contains("Player at (0.00, 0.00, 0.00)\nCamera faces yaw 0.0, pitch 0.0,", screen);
        Assert.Equal(Vector3.zero, Velocity(host));
        host.Run("wait 2");
        Assert.Contains("[Timer] 0:00.02\n", host.Run("fall"));
        Assert.Equal(Vector3.zero, Velocity(host));
    }

    [Fact]
    public void TheGoalEndsTheRunOnceAndAsksForAName()
    {
        using var host = Fresh();
        host.Run("start");
        host.Run("move 0 1");
        host.Run("wait 1");
        var screen = host.Run("goal");
        var took = host.Player.tookMs;
        var speed = Velocity(host).z;
        // Finishing after the 1 s wait records 1040 to 1041 ms, hides the timer and opens the name
        // prompt.
        Assert.InRange(took, 1040, 1041);
        Assert.DoesNotContain("[Timer]", screen);
        Assert.StartsWith("Panels: NamePanel\n[Hint] Enter a name for the scoreboard\n", screen);
        // Input no longer counts, so the drift only brakes.
        host.Run("move 0 1");
        host.Run("wait 1");
        host.Run("goal");
        Assert.Equal(took, host.Player.tookMs);
        Assert.True(Velocity(host).z < speed);
    }

    [Fact]
    public void TheCowEyeKeepsFacingTheCameraAsThePlayerRunsPast()
    {
        using var host = Fresh();
        host.Run("start");
        host.Run("move 0 1");
        // The waits add up, so the eye is checked at 1 and 11 seconds of running, within 0.1
        // degrees.
        foreach (var seconds in new[] { 1, 10 })
        {
            host.Run($"wait {seconds}");
            Assert.True(Vector3.Angle(host.CowEye.forward, host.Camera.transform.position - host.CowEye.position) < 0.1f);
        }
    }
}
