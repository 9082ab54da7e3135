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
        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();
        return new Host();
    }

    [Fact]
    public void StartingARunHidesTheMenuUnfreezesThePlayerAndStartsTheTimer()
    {
        using var host = Fresh();
        Assert.StartsWith("Panels: Menu", host.Screen());
        Assert.StartsWith("Panels: \n", host.Run("start"));
        host.Run("move 0 1");
        Assert.Contains("[Timer] 0:03.0", host.Run("wait 3"));
        Assert.True(host.Player.GetComponent<Rigidbody>().linearVelocity.magnitude > 1);
    }
}
