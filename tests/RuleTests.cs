using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using HarmonyLib;

using UnityEngine;

using Xunit;

namespace ZalraFen.Tests;

/// <summary>Shared set-up: level walls, reading the runner's flights, the spot a creature is aimed at.</summary>
public abstract class RuleTest : GameTest
{
    protected static Creature Far => Level.Creatures[1];

    protected static IList Flights => Traverse.Create(BallRunner.Instance).Field<IList>("flights").Value;

    /// <summary>The newest flight's field.</summary>
    protected static T Last<T>(string field) => Traverse.Create(Flights[Flights.Count - 1]).Field<T>(field).Value;

    protected static Vector3 Spot(Creature c) => c.transform.position + Vector3.up * 0.5f;

    protected static void Wall(Vector3 at, Vector3 size)
    {
        var go = new GameObject("TestWall") { layer = Level.LevelLayer };
        go.transform.position = at;
        go.AddComponent<BoxCollider>().size = size;
    }

    /// <summary>Sounds played since index from at this volume (0.6 a bounce, 0.8 a hit).</summary>
    protected static int Sounds(int from, float volume) => AudioSource.Played.Skip(from).Count(p => p.volume == volume);

    protected static void Inspect()
    {
        Button("PlayerInspect", true);
        Button("PlayerInspect", false);
    }
}

public class RegisterRuleTests : RuleTest
{
    /// <summary>Runs the start-up again with no item registered yet, editing the game's item list first.</summary>
    private static void Reregister(System.Action<List<Item>> edit, System.Action check)
    {
        var (template, id, material) = (SteelBallItem.Template, SteelBallItem.Id, SteelBallItem.BallMaterial);
        try
        {
            SteelBallItem.Template = null;
            SteelBallItem.Id = 255;
            Level.Load();
            edit(Traverse.Create(Level.GameInfoObject.GetComponent<GameInfo>()).Field<List<Item>>("_items").Value);
            Level.StartUp();
            check();
        }
        finally
        {
            (SteelBallItem.Template, SteelBallItem.Id, SteelBallItem.BallMaterial) = (template, id, material);
        }
    }

    [Fact]
    public void TakesTheFirstFreeIdBelowATakenOne() => Reregister(items =>
    {
        var rock = Object.Instantiate(items[1], items[1].transform.parent);
        rock.SetID(240);
        items.Add(rock);
    }, () =>
    {
        Assert.Equal(239, SteelBallItem.Id);
        Assert.Same(SteelBallItem.Template, GameInfo.Spawnable(239));
        Assert.Equal(240, GameInfo.Spawnable(240).ID);
    });

    [Fact]
    public void WithoutBrassKnucklesLogsAndRegistersNothing() => Reregister(items => items.RemoveAll(i => i is Melee), () =>
    {
        Assert.Contains(Log, l => l.Contains("no brass knuckles"));
        Assert.Null(SteelBallItem.Template);
        Assert.Null(GameInfo.Spawnable("steelballs"));
    });
}

public class ThrowPaceRuleTests : RuleTest
{
    /// <summary>Launch gaps while the button is held equal Interval.</summary>
    [Fact]
    public void HoldingThrowsAtTheIntervalPaceNotFaster()
    {
        Plugin.ThrowInterval.Value = 0.5f;
        Give();
        var seen = new HashSet<GameObject>();
        var times = new List<float>();
        Button("PlayerLeftClick", true);
        for (var i = 0; i < 110; i++)
        {
            Frames.Run(Dt);
            foreach (var g in GameObject.All.Where(g => g.name == "HSB_ThrownBall").ToList())
                if (seen.Add(g)) times.Add(Time.time);
        }
        Button("PlayerLeftClick", false);
        Assert.Equal(4, times.Count);
        for (var i = 1; i < times.Count; i++) Assert.InRange(times[i] - times[i - 1], 0.5f - 1e-3f, 0.5f + 2 * Dt);
    }

    /// <summary>A local attack (the game's call) mapped to a busy hand goes to the free one; both busy: held back.</summary>
    [Fact]
    public void FreeHandTakesABusyHandsThrow()
    {
        Plugin.ThrowInterval.Value = 0f;
        Give();
        Click();
        Held.StartAttacking(null, 0, true, Vector3.zero);
        Assert.True(BallRunner.Instance.Busy(Held, 1));
        Held.StartAttacking(null, 0, true, Vector3.zero);
        Run(0.3f);
        Assert.Equal(2, Flying);
    }
}

public class TargetRuleTests : RuleTest
{
    /// <summary>A degree off the crosshair weighs against distance; a wall hides what is behind it.</summary>
    [Theory]
    [InlineData(0.44f, false, 0)]
    [InlineData(0.88f, false, 1)]
    [InlineData(0.88f, true, 0)]
    public void AngleWeighsAgainstDistanceAndWallsHide(float offset, bool wall, int expected)
    {
        Near.transform.position = new Vector3(offset, 1.1f, 5);
        Far.transform.position = new Vector3(0, 1.1f, 20);
        if (wall) Wall(new Vector3(0, 1.6f, 12), new Vector3(0.6f, 0.6f, 0.2f));
        Give();
        Look(Spot(Far));
        Click();
        Run(0.22f);
        Assert.Same(Level.Creatures[expected].transform, Last<Transform>("target"));
    }

    /// <summary>A held creature under the crosshair is no target; the thrower looking at himself is never hit.</summary>
    [Fact]
    public void HeldCreatureAndThrowerAreSkipped()
    {
        Level.Other.Holding.Hold(Far);
        Give();
        Look(Far.transform.position);
        Click();
        Run(0.22f);
        Assert.NotSame(Far.transform, Last<Transform>("target"));
        Run(0.2f);
        Look(Me.CamObject.position + new Vector3(0, -0.45f, 0.001f));
        Click();
        Run(0.5f);
        Assert.Equal(100, Me.Vitals.Health);
    }
}

public class FlightRuleTests : RuleTest
{
    /// <summary>With no target, between two walls: three bounces (heard), then home to the hand; the thrower is never hit.</summary>
    [Fact]
    public void ThirdBounceSendsTheBallHome()
    {
        ServerSettings.UseFriendlyFire = false;
        Near.transform.position = new Vector3(40, 0, 0);
        Far.transform.position = new Vector3(-40, 0, 0);
        Wall(new Vector3(0, 1.6f, 6), new Vector3(6, 6, 0.5f));
        Wall(new Vector3(0, 1.6f, -2), new Vector3(6, 6, 0.5f));
        var s0 = AudioSource.Played.Count;
        Give();
        Look(new Vector3(0, 1.6f, 6));
        Click();
        for (var i = 0; i < 90 && Sounds(s0, 0.6f) < 3; i++) Frames.Run(Dt);
        Assert.True(Last<bool>("returning"));
        Run(0.8f);
        Assert.Equal(0, Flying);
        Assert.Equal(3, Sounds(s0, 0.6f));
        Assert.Equal(100, Me.Vitals.Health);
    }

    /// <summary>Past its range the ball turns home; one that can't reach the hand ends at 8 s.</summary>
    [Fact]
    public void PastRangeTurnsHomeAndEndsAtEightSeconds()
    {
        Plugin.ThrowRange.Value = 10f;
        Give();
        Look(Me.CamObject.position + new Vector3(0, 10, 10));
        Click();
        var far = 0f;
        for (var i = 0; i < 60; i++)
        {
            Frames.Run(Dt);
            var ball = GameObject.All.FirstOrDefault(g => g.name == "HSB_ThrownBall");
            if (ball != null) far = Mathf.Max(far, Vector3.Distance(ball.transform.position, Me.CamObject.position));
        }
        Assert.InRange(far, 10f, 13f);
        Assert.True(Last<bool>("returning"));
        Plugin.ThrowSpeed.Value = 0.01f;
        Frames.RunFor(6.6f, 0.1f);
        Assert.Equal(1, Flying);
        Frames.RunFor(0.6f, 0.1f);
        Assert.Equal(0, Flying);
    }

    /// <summary>Each pass hits a target once and the turnaround resets it; Pierce flies on to the next.</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void OneHitPerPassAndPierce(bool pierce)
    {
        Plugin.Pierce.Value = pierce;
        Far.transform.position = new Vector3(0, 0, 14);
        Give();
        Look(Spot(Near));
        Click();
        Run(0.9f);
        Assert.Equal(pierce, Far.Health < 100);
        if (pierce) return;
        Run(1f);
        Assert.Equal(100 - 2 * 35, Near.Health);
        Assert.Equal(0, Flying);
    }

    /// <summary>An attack relayed from another client flies and strikes, but deals no damage here.</summary>
    [Fact]
    public void RemoteThrowIsShownButDealsNoDamage()
    {
        Server.Instance.BuyItem(SteelBallItem.Id, Level.Other, null, Vector3.zero, Quaternion.identity, false);
        var s0 = AudioSource.Played.Count;
        ((Melee)Level.Other.Holding.HeldItem).StartAttacking(Near.transform, 0, false, new Vector3(0, 0.5f, 0));
        Run(0.3f);
        Assert.Equal(1, Flying);
        Run(0.7f);
        Assert.True(Sounds(s0, 0.8f) > 0);
        Assert.Equal(100, Near.Health);
    }
}

public class SharpnessRuleTests : RuleTest
{
    /// <summary>Anvil rungs add to the hit; past the ladder the top rung counts, charged twice; totals cap at 1e9.</summary>
    [Fact]
    public void BonusTopRungChargedShareAndCap()
    {
        Give();
        Level.Anvil.Purchase();
        Level.Anvil.Purchase();
        Look(Spot(Near));
        Click();
        Run(1.5f);
        Assert.Equal(100 - 2 * (35 + 13), Near.Health);
        Held.SharpnessIndex = 9;
        Inspect();
        Assert.Equal("<b>9</b> Sharpness\n<b>56</b> Damage\n<b>112</b> Golden Spin", PlayerUI.Instance.InspectText);
        Plugin.ThrowDamage.Value = 2000000000;
        Plugin.ChargedDamage.Value = 999999990;
        Inspect();
        Assert.Equal("<b>9</b> Sharpness\n<b>1000000000</b> Damage\n<b>1000000000</b> Golden Spin", PlayerUI.Instance.InspectText);
    }

    [Fact]
    public void AnvilAtItsMaxKeepsTheGamesText()
    {
        Give();
        for (var i = 0; i < 3; i++) Level.Anvil.Purchase();
        Frames.Run(Dt);
        Level.Anvil.OnStartHover();
        Assert.Equal("Anvil\nNothing here to sharpen.", PlayerUI.Instance.HoverText);
    }
}

public class GoldenSpinRuleTests : RuleTest
{
    /// <summary>A second charged hit adds a stack to the one half-second tick (rung 1: +12 a charged hit, +3 a tick).</summary>
    [Fact]
    public void SecondChargedHitStacksOnOneLoop()
    {
        Plugin.ChargedDamage.Value = 0;
        Plugin.GoldenSpinTick.Value = 3;
        Near.transform.position = new Vector3(0, 1.1f, 8);
        Far.transform.position = new Vector3(40, 0, 0);
        Wall(new Vector3(0, 1.6f, 9.5f), new Vector3(4, 4, 0.5f));
        Give();
        Level.Anvil.Purchase();
        Look(Spot(Near));
        Button("PlayerRightClick", true);
        var drops = new List<int>();
        var health = Near.Health;
        for (var i = 0; i < 140; i++)
        {
            if (i == 0 || i == 40) Click();
            else Frames.Run(Dt);
            if (Near.Health != health) drops.Add(health - Near.Health);
            health = Near.Health;
        }
        Assert.Equal(new[] { 12, 6, 12, 12, 12 }, drops);
    }

    /// <summary>Friendly fire off: a player under the crosshair is no target and never spins.</summary>
    [Fact]
    public void NoFriendlyFireNoPlayerTargetNoSpin()
    {
        ServerSettings.UseFriendlyFire = false;
        Near.transform.position = new Vector3(40, 0, 0);
        Far.transform.position = new Vector3(-40, 0, 0);
        Give();
        Look(Level.Other.CamObject.position - Vector3.up * 0.45f);
        Button("PlayerRightClick", true);
        Click();
        Run(0.28f);
        Assert.Null(Last<Transform>("target"));
        Run(0.6f);
        var health = Level.Other.Vitals.Health;
        Run(1.2f);
        Assert.Equal(health, Level.Other.Vitals.Health);
    }
}

public class StateRuleTests : RuleTest
{
    /// <summary>The slot's own material is stored once, so giving twice and then another item brings it back.</summary>
    [Fact]
    public void HotbarRestoresTheSlotsOwnMaterialAfterTwoGives()
    {
        var slot = Me.Slot.GetComponent<MeshRenderer>();
        var own = slot.sharedMaterial;
        Give();
        Give();
        Assert.Same(SteelBallItem.BallMaterial, slot.sharedMaterial);
        Server.Instance.BuyItem(3, Me, Held, Vector3.zero, Quaternion.identity, false);
        Assert.Same(own, slot.sharedMaterial);
    }

    /// <summary>A second save inside the half-second window is still picked up once the window passes.</summary>
    [Fact]
    public void ConfigEditInsideTheWindowReloadsAfterIt()
    {
        var path = Plugin.Instance.Config.ConfigFilePath;
        void Edit(int v) => File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), @"\nDamage = \d+", "\nDamage = " + v));
        Thread.Sleep(200);
        Run(0.6f);
        Edit(50);
        for (var i = 0; i < 100 && Plugin.ThrowDamage.Value != 50; i++)
        {
            Thread.Sleep(20);
            Frames.Run(Dt);
        }
        Assert.Equal(50, Plugin.ThrowDamage.Value);
        Edit(60);
        Thread.Sleep(300);
        Frames.Run(Dt);
        Assert.Equal(50, Plugin.ThrowDamage.Value);
        Run(0.55f);
        Assert.Equal(60, Plugin.ThrowDamage.Value);
    }
}
