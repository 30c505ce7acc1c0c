/*
 * Tests each job of the plugin inside the game: every fact starts from a fresh level with a
 * creature near the player at full health, drives it with helpers from GameTest (Give, Click,
 * Button and Run or Frames.Run per frame), then checks what follows in health, flying balls,
 * renderers, UI text, sprites and sounds. Plugin config values are set before Give and Click so
 * that the throw already sees them. Static lists that collect events, AudioSource.Played and
 * DazedUtils.Played, are cleared first by the tests that read them. Private members of the plugin
 * and the game are reached through Harmony's AccessTools and reflection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

using BepInEx.Configuration;

using FishNet;
using FishNet.Managing.Object;
using FishNet.Object;

using HarmonyLib;

using UnityEngine;

using Xunit;

namespace ZalraFen.Tests;

/// <summary>One test per job in JOBS.md, each started the way the host starts it.</summary>
public class JobTests : GameTest
{
    /// <summary>
    /// Side 0 is the hand that throws first and side 1 the other; Hands names their positions right
    /// and left.
    /// </summary>
    private static Transform Hand(int side) => SteelBallItem.hands(Held)[side];
    private static MeshRenderer Ball(int side) => SteelBallItem.HeldBall(Held, side);
    /// <summary>
    /// Scans every object again on each read, so sprites made since the last read are seen and
    /// destroyed ones drop out.
    /// </summary>
    private static IEnumerable<FxSprite> Sprites => GameObject.All.Select(g => g.GetComponent<FxSprite>()).Where(s => s != null);

    private static void Buy(string name, Player p)
    {
        var eye = p.CamObject;
        // The item held now is passed as the one being replaced, and the spawn pose is taken from
        // the player's camera object.
        Server.Instance.BuyItem(GameInfo.Spawnable(name).ID, p, p.Holding.HeldItem, eye.position, eye.rotation, false);
    }

    /// <summary>Runs frames until the near creature first loses health (at most 1.5 s).</summary>
    private static void UntilHit()
    {
        // The loop stops once Health leaves 100, so the creature must start at full health; if no
        // hit comes it returns quietly and the caller's next assertion fails.
        for (var i = 0; i < 90 && Near.Health == 100; i++) Frames.Run(Dt);
    }

    [Fact]
    public void Load()
    {
        // Every static non-public field of Plugin that holds a ConfigEntryBase counts; the three
        // sections must appear in this order, as Distinct keeps the order first seen.
        var entries = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
            .Select(f => f.GetValue(null)).OfType<ConfigEntryBase>().ToList();
        Assert.Equal(25, entries.Count);
        Assert.Equal(new[] { "General", "Throw", "Look" }, entries.Select(e => e.Section).Distinct());
        var section = "";
        var saved = new HashSet<string>();
        // A "[...]" line sets the section and any non-comment line with " = " adds section plus
        // key, so a line "Damage = 35" under "[Throw]" would be saved as "[Throw]Damage"; every
        // entry must be written to the file.
        foreach (var l in File.ReadAllLines(Plugin.Instance.Config.ConfigFilePath))
            if (l.StartsWith('[')) section = l;
            else if (!l.StartsWith('#') && l.Contains(" = ")) saved.Add(section + l[..l.IndexOf(" = ")]);
        Assert.All(entries, e => Assert.Contains($"[{e.Section}]{e.Key}", saved));

        // Counts the Prefix and Postfix methods declared on [HarmonyPatch] classes and those
        // actually applied under this Harmony id; both must be 12, so a patch that fails to apply
        // makes them differ.
        var patches = typeof(Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch)))
            .Sum(t => t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Count(m => m.Name is "Prefix" or "Postfix"));
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .Sum(i => i.Prefixes.Concat(i.Postfixes).Count(p => p.owner == "telratro.zalrafen"));
        Assert.Equal(12, patches);
        Assert.Equal(patches, applied);
        Assert.True(BallRunner.Instance != null);
    }

    /// <summary>Registered at start-up and put back by the next level's GameInfo.Awake.</summary>
    [Fact]
    public void Register()
    {
        // Pass 0 checks the registration made at start-up; pass 1 loads and starts the level again
        // and must find the same template under id 240 and collection 585.
        for (var pass = 0; pass < 2; pass++)
        {
            if (pass == 1)
            {
                Level.Load();
                Level.StartUp();
            }
            var t = SteelBallItem.Template;
            Assert.Equal(240, SteelBallItem.Id);
            foreach (var table in new[] { "_allItems", "_idToSpawnable" })
                Assert.Same(t, ((Dictionary<byte, Item>)AccessTools.Field(typeof(GameInfo), table).GetValue(null))[240]);
            Assert.Same(t, GameInfo.Spawnable("steelballs"));
            var nob = t.GetComponent<NetworkObject>();
            Assert.Equal(585, nob.SpawnableCollectionId);
            Assert.Same(nob, InstanceFinder.NetworkManager.GetPrefabObjects<SinglePrefabObjects>(585, false).GetObject(false, nob.PrefabId));
        }
        var tpl = SteelBallItem.Template;
        var skins = tpl.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        // On the template the knuckles' skinned mesh is disabled and has no mesh, the hands stay
        // drawn, both held balls share BallMaterial and the dropped item shows Assets.BallMesh.
        Assert.True(skins.Single(s => s.name == "KnucklesMesh") is { enabled: false, sharedMesh: null });
        Assert.True(skins.Single(s => s.name == "HandsMesh").enabled);
        Assert.All(new[] { 0, 1 }, side => Assert.Same(SteelBallItem.BallMaterial, SteelBallItem.HeldBall(tpl, side).sharedMaterial));
        Assert.Same(Assets.BallMesh, tpl.GetComponentsInChildren<MeshFilter>(true).Single(f => f.name == "KnucklesDropped").sharedMesh);
    }

    [Fact]
    public void GiveKeyHandsAPair()
    {
        Assert.Null(Held);
        Give();
        Assert.True(SteelBallItem.Is(Held));
        // Held must be a spawned copy, never the template itself.
        Assert.NotSame(SteelBallItem.Template, Held);
    }

    [Fact]
    public void NameAndHotbar()
    {
        // The slot's own material is saved first: holding the balls swaps it to BallMaterial, and
        // buying the brass knuckles must give the saved one back.
        var slot = Me.Slot.GetComponent<Renderer>();
        var own = slot.sharedMaterial;
        Give();
        Assert.Equal("Steel Balls", Held.GetName());
        Assert.Same(SteelBallItem.BallMaterial, slot.sharedMaterial);
        Buy("brassknuckles", Me);
        Assert.Equal("Brass Knuckles", Held.GetName());
        Assert.Same(own, slot.sharedMaterial);
    }

    /// <summary>Released at ReleaseAt, strikes for Damage, alternates hands, comes back; a relayed remote throw does no damage.</summary>
    [Fact]
    public void Throw()
    {
        // With ReleaseAt at 0.3 s nothing flies at 0.25 s and one ball flies at 0.35 s; side 0 is
        // hidden, so the first throw comes from that hand.
        Plugin.ReleaseAt.Value = 0.3f;
        Give();
        Click();
        Run(0.25f);
        Assert.Equal(0, Flying);
        Run(0.1f);
        Assert.Equal(1, Flying);
        Assert.False(Ball(0).enabled);
        Click();
        UntilHit();
        Assert.Equal(100 - Plugin.ThrowDamage.Value, Near.Health);
        // After the second click side 1 is hidden, which shows the hands take turns; a second
        // later both balls are back and none flies.
        Run(0.35f);
        Assert.False(Ball(1).enabled);
        Run(1f);
        Assert.Equal(0, Flying);
        Assert.True(Ball(0).enabled && Ball(1).enabled);

        var other = Level.Other;
        Server.Instance.BuyItem(SteelBallItem.Id, other, null, other.CamObject.position, other.CamObject.rotation, false);
        var far = Level.Creatures[1];
        ((Melee)other.Holding.HeldItem).StartAttacking(far.transform, 0, false, new Vector3(0, 0.5f, 0));
        Run(0.4f);
        Assert.Equal(1, Flying);
        Run(1f);
        Assert.Equal(100, far.Health);
    }

    /// <summary>Right button held: GoldenSpinDamage, then GoldenSpinTick every half second until dead.</summary>
    [Fact]
    public void GoldenSpin()
    {
        Give();
        // The right button is held only around the click, so the charge is set when the throw
        // starts.
        Button("PlayerRightClick", true);
        Click();
        Button("PlayerRightClick", false);
        UntilHit();
        Assert.Equal(100 - Plugin.ChargedDamage.Value, Near.Health);
        // Each further half second adds one GoldenSpinTick, and after two the creature is dead.
        Run(0.5f);
        Assert.Equal(100 - Plugin.ChargedDamage.Value - Plugin.GoldenSpinTick.Value, Near.Health);
        Run(0.5f);
        Assert.True(Near.IsDead);
    }

    [Fact]
    public void NpcHitEffectsOncePerPass()
    {
        DazedUtils.Played.Clear();
        // The NPC is moved to z = 4; in 1.2 s the ball flies out and back, and exactly two effects
        // must play, each within 0.4 of that depth.
        Level.Npc.transform.position = new Vector3(0, 0.9f, 4);
        Give();
        Click();
        Run(1.2f);
        Assert.Equal(0, Flying);
        Assert.Equal(2, DazedUtils.Played.Count);
        Assert.All(DazedUtils.Played, p => Assert.InRange(p.z, 3.6f, 4.4f));
        // No one else is hurt by the NPC hit: the player, the other player and the far creature
        // all keep 100.
        Assert.Equal(new[] { 100, 100, 100 }, new[] { Me.Vitals.Health, Level.Other.Vitals.Health, Level.Creatures[1].Health });
    }

    [Fact]
    public void InspectText()
    {
        Give();
        // One anvil purchase first: with the ladder's gain of 6 from level 0 to 1, the throw's 35
        // becomes 41 and the spin's 70 becomes 82, as AnvilText's Dmg gives.
        Level.Anvil.Purchase();
        Button("PlayerInspect", true);
        Assert.Equal("Steel Balls", PlayerUI.Instance.InspectTitle);
        Assert.Equal("<b>1</b> Sharpness\n<b>41</b> Damage\n<b>82</b> Golden Spin", PlayerUI.Instance.InspectText);
    }

    /// <summary>Both damages now and after the next upgrade, up the ladder; past its top the game's own text.</summary>
    [Fact]
    public void AnvilText()
    {
        Give();
        // The ladder is read from the held item's private _sharpnessUpgrades field, so expected
        // prices and damages follow the game's own table.
        var ladder = AccessTools.FieldRefAccess<Melee, SharpnessUpgrade[]>("_sharpnessUpgrades")(Held);
        // Base plus the gain of this level over level 0, times k: 1 for the throw, 2 for Golden
        // Spin.
        int Dmg(int b, int k, int level) => b + (ladder[level].Damage - ladder[0].Damage) * k;
        // Levels 0 to 2 each show the price of the next level, so the ladder needs at least four
        // entries; a frame runs before each hover so the purchase is taken in.
        for (var lv = 0; lv < 3; lv++)
        {
            Frames.Run(Dt);
            Level.Anvil.OnStartHover();
            Assert.Equal($"Sharpen Steel Balls ({ladder[lv + 1].Price} gold)\n{Dmg(35, 1, lv)} -> {Dmg(35, 1, lv + 1)}\nGolden Spin {Dmg(70, 2, lv)} -> {Dmg(70, 2, lv + 1)}",
                PlayerUI.Instance.HoverText);
            Level.Anvil.Purchase();
        }
        Frames.Run(Dt);
        Level.Anvil.OnStartHover();
        // After three purchases the hover text is the anvil's own.
        Assert.Equal("Anvil\nNothing here to sharpen.", PlayerUI.Instance.HoverText);
    }

    /// <summary>A creature within punch reach is unharmed by a 0-damage throw, but the brass knuckles' punch hurts it.</summary>
    [Fact]
    public void BallsNeverPunch()
    {
        // With ThrowDamage at 0 and the creature 1.5 ahead, only a punch could hurt it; the balls
        // leave it at 100, while the brass knuckles' punch must lower it.
        Plugin.ThrowDamage.Value = 0;
        Near.transform.position = new Vector3(0, 1.1f, 1.5f);
        Give();
        Click();
        Run(0.5f);
        Assert.Equal(100, Near.Health);
        Buy("brassknuckles", Me);
        Click();
        Run(0.3f);
        Assert.True(Near.Health < 100);
    }

    [Fact]
    public void Hands()
    {
        Give();
        Run(0.1f);
        // HandRig's static Rest table holds the rest rotation of each bone by name; after 0.1 s
        // the index finger must be curled more than 5° from it and the hand moved more than 0.03
        // from the template's.
        var rest = (Dictionary<string, Quaternion>)AccessTools.Field(typeof(HandRig), "Rest").GetValue(null);
        var finger = Hand(0).Find("r_index_low/r_index_mid");
        var closed = finger.localRotation;
        Assert.True(Quaternion.Angle(closed, rest["r_index_mid"]) > 5f);
        Assert.True((Hand(0).localPosition - SteelBallItem.hands(SteelBallItem.Template)[0].localPosition).magnitude > 0.03f);

        Button("PlayerRightClick", true);
        Frames.Run(Dt);
        // While the right button is down there must be exactly two line effects, each within 0.2
        // of one ball, and none once it is up.
        Assert.Equal(2, GameObject.All.Count(g => g.name == "HSB_fx_lines" && new[] { 0, 1 }.Any(s => (g.transform.position - Ball(s).transform.position).magnitude < 0.2f)));
        Button("PlayerRightClick", false);
        Frames.Run(Dt);
        Assert.DoesNotContain(GameObject.All, g => g.name == "HSB_fx_lines");

        // Within 0.12 s of a click both hands move, the throwing one further; by 0.27 s its ball
        // is gone and the finger has opened more than 5° from closed.
        Vector3 right = Hand(0).position, left = Hand(1).position;
        Click();
        Run(0.12f);
        Assert.True((Hand(0).position - right).magnitude > 0.05f);
        Assert.True((Hand(1).position - left).magnitude > 0.01f);
        Run(0.15f);
        Assert.False(Ball(0).enabled);
        Assert.True(Quaternion.Angle(finger.localRotation, closed) > 5f);

        Run(1f);
        Button("PlayerInspect", true);
        Run(0.5f);
        // Spin is the ball's rotation relative to its hand; during inspect one frame turns the
        // right ball more than 30° while the left one stays within 1°.
        Quaternion Spin(int s) => Quaternion.Inverse(Hand(s).rotation) * Ball(s).transform.rotation;
        Quaternion r = Spin(0), l = Spin(1);
        Frames.Run(Dt);
        Assert.True(Quaternion.Angle(r, Spin(0)) > 30f);
        Assert.True(Quaternion.Angle(l, Spin(1)) < 1f);
    }

    /// <summary>Aura follows the ball, trails grow and die, hit and bounce sounds at Volume.</summary>
    [Fact]
    public void Effects()
    {
        AudioSource.Played.Clear();
        Plugin.Volume.Value = 0.5f;
        Plugin.Pierce.Value = true;
        // The far creature is moved out of the path, and Pierce is on, so the ball's flight is not
        // cut short by it.
        Level.Creatures[1].transform.position = new Vector3(0, 0, -20);
        Give();
        Click();
        Run(0.25f);
        var ball = GameObject.All.Single(g => g.name == "HSB_ThrownBall").transform;
        // The aura sprite that follows the thrown ball must sit exactly at its position.
        Assert.Equal(ball.position, Sprites.Single(s => s.follow == ball).transform.position);
        // The first sprite with a lifetime is taken as a trail: it must grow within one frame and
        // be destroyed once that lifetime has passed.
        var trail = Sprites.First(s => s.life > 0f);
        var size = trail.transform.localScale.x;
        Frames.Run(Dt);
        Assert.True(trail.transform.localScale.x > size);
        Run(trail.life);
        Assert.True(trail == null);
        Run(0.3f);
        // Exactly two sounds must have played, with these volumes and in this order.
        Assert.Equal(new[] { 0.4f, 0.3f }, AudioSource.Played.Select(p => p.volume));
    }

    /// <summary>The config file saved on disk is reloaded while the game runs.</summary>
    [Fact]
    public void LiveConfig()
    {
        var path = Plugin.Instance.Config.ConfigFilePath;
        // The file is edited on disk; if the saved text has no exact "\nDamage = 35\n" line
        // nothing is replaced and the check fails.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\nDamage = 35\n", "\nDamage = 50\n"));
        // The pause and 0.6 s of frames let the game pick up the changed file before the value is
        // read.
        Thread.Sleep(300);
        Run(0.6f);
        Assert.Equal(50, Plugin.ThrowDamage.Value);
    }

    /// <summary>A DebugOn build: TestKeys runs in the frame the key is down.</summary>
    [Fact]
    public void DebugKeys()
    {
        var testKeys = AccessTools.Method(typeof(BallRunner), "TestKeys");
        // Each key is pressed, a frame runs, then the private TestKeys is called directly by
        // reflection, so it sees the key in that frame.
        void Key(KeyCode k)
        {
            Input.Press(k);
            Frames.Run(Dt);
            testKeys.Invoke(BallRunner.Instance, null);
        }
        Give();
        // F6 throws with no click, F11 makes a halo that follows the thrown ball, F5 sets
        // ForceChargeHeld and F10 writes a report line to the log.
        Key(KeyCode.F6);
        Run(0.3f);
        Assert.Equal(1, Flying);
        Run(0.2f);
        Key(KeyCode.F11);
        Run(0.3f);
        Assert.Contains(Sprites, s => s.name == "HSB_fx_halo" && s.follow != null && s.follow.name == "HSB_ThrownBall");
        Key(KeyCode.F5);
        Assert.True(BallRunner.ForceChargeHeld);
        Key(KeyCode.F10);
        Assert.Contains(Log, l => l.Contains("Steel balls report"));
    }
}
