/*
 * BepInEx entry point: Awake stores the logger and the plugin, binds every setting into static
 * ConfigEntry fields that the patches and the ball code read through .Value, applies all Harmony
 * patches in the assembly, and then creates a hidden object that survives scene loads and carries
 * BallRunner. The order matters: the patch classes reach back into Log and the config fields, so
 * those are filled before PatchAll. ViewCam gives the rest of the mod one place to ask which
 * camera the view is drawn through.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

using HarmonyLib;

using UnityEngine;

namespace ZalraFen;

[BepInPlugin("telratro.zalrafen", "ZalraFen", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Both stay null until Awake runs; they are set before anything else so that any patch or
    /// component that logs can rely on them.
    /// </summary>
    internal static ManualLogSource Log = null!;
    internal static Plugin Instance = null!;

    /// <summary>
    /// Each entry is read live through .Value wherever it is used. For example, ThrowOnAttack
    /// compares Time.time minus the last throw against ThrowInterval: with 0.4, a press 0.3 s after
    /// a throw is dropped, and a press 0.5 s after it goes through.
    /// </summary>
    internal static ConfigEntry<KeyCode> GiveKey = null!;
    internal static ConfigEntry<int> ThrowDamage = null!;
    internal static ConfigEntry<int> ChargedDamage = null!;
    internal static ConfigEntry<int> GoldenSpinTick = null!;
    internal static ConfigEntry<float> ThrowSpeed = null!;
    internal static ConfigEntry<float> ThrowRange = null!;
    internal static ConfigEntry<float> TrackAngle = null!;
    internal static ConfigEntry<float> TrackTurn = null!;
    internal static ConfigEntry<float> HeldSize = null!;
    internal static ConfigEntry<float> ThrownSize = null!;
    internal static ConfigEntry<float> Volume = null!;
    internal static ConfigEntry<float> ReleaseAt = null!;
    internal static ConfigEntry<float> PalmTurn = null!;
    internal static ConfigEntry<float> FingerClearance = null!;
    internal static ConfigEntry<float> InspectSpin = null!;
    internal static ConfigEntry<float> ThrowInterval = null!;
    internal static ConfigEntry<float> FingerGrip = null!;
    internal static ConfigEntry<float> ThumbCurl = null!;
    internal static ConfigEntry<float> ThumbAcross = null!;
    internal static ConfigEntry<float> PalmAlong = null!;
    internal static ConfigEntry<float> PalmOut = null!;
    internal static ConfigEntry<float> PalmSide = null!;
    internal static ConfigEntry<Vector3> HandOffset = null!;
    internal static ConfigEntry<Vector3> ThumbSpot = null!;
    internal static ConfigEntry<bool> Pierce = null!;

    internal const bool DebugOn = false;

    private void Awake()
    {
        Log = Logger;
        Instance = this;

        // Bind returns the value already saved in the config file when there is one, and the
        // default given here only when there is not. The section and key strings are therefore
        // what users edit, and renaming them starts those settings over from their defaults.
        GiveKey = Config.Bind("General", "GiveKey", KeyCode.F7, "Puts a pair of steel balls in your hands (free). The host needs the mod too.");
        // InspectText and AnvilText pass ThrowDamage to BallRunner.WithSharpness with multiplier
        // 1, and ChargedDamage with multiplier 2.
        ThrowDamage = Config.Bind("Throw", "Damage", 35, "Damage of a normal throw (players have 100 health). Anvil upgrades add to it what they add to a melee weapon.");
        ChargedDamage = Config.Bind("Throw", "GoldenSpinDamage", 70, "Damage of a Golden Spin throw (right click held while attacking). Anvil upgrades add twice what they add to a normal throw.");
        GoldenSpinTick = Config.Bind("Throw", "GoldenSpinTick", 22, "A Golden Spin hit never lets go: this much damage every half second until the target is dead. Every further Golden Spin hit stacks another tick's worth (SULFUR Bizarre's 50, at this mod's damage scale).");
        TrackAngle = Config.Bind("Throw", "TrackAngle", 40f, "A ball homes on a target within this many degrees of where you aim (and, a little wider, of its own path if it has nothing to chase).");
        TrackTurn = Config.Bind("Throw", "TrackTurn", 1f, "How hard a ball turns after its target (2 = twice as hard).");
        ThrowSpeed = Config.Bind("Throw", "Speed", 28f, "Metres per second.");
        ThrowRange = Config.Bind("Throw", "Range", 35f, "How far a ball goes before it turns back, metres.");
        Pierce = Config.Bind("Throw", "Pierce", false, "Normal throws fly on through their target instead of turning back (Golden Spin always does).");
        ThrowInterval = Config.Bind("Throw", "Interval", 0.4f, "Seconds between throws when you keep attacking or hold it down (the hands take turns).");
        ReleaseAt = Config.Bind("Throw", "ReleaseAt", .21f, "Seconds into the throwing motion (wind-up, whip, follow-through) when the ball leaves the hand.");
        HeldSize = Config.Bind("Look", "HeldSize", 0.09f, "Diameter of a ball in the hand, metres.");
        ThrownSize = Config.Bind("Look", "ThrownSize", 0.2f, "Diameter of a flying ball, metres (Golden Spin: 1.4x).");
        Volume = Config.Bind("Look", "Volume", 1f, "Volume of the balls' sounds.");
        PalmAlong = Config.Bind("Look", "PalmAlong", 0.7f, "Ball position from the wrist (0) to the middle finger's root (1), as SULFUR Bizarre.");
        PalmOut = Config.Bind("Look", "PalmOutRatio", 0.6f, "How far the ball's centre sits out from the palm, in palm lengths (0.6: resting on the palm).");
        PalmSide = Config.Bind("Look", "PalmSide", 0f, "How far the ball sits toward the index finger, in palm lengths (up into the cradle between index and thumb).");
        FingerGrip = Config.Bind("Look", "FingerGrip", 44f, "Degrees each finger joint may bend round the ball (the joints stop on its surface).");
        ThumbCurl = Config.Bind("Look", "ThumbCurl", 0.8f, "How much the thumb bends, as a share of FingerGrip.");
        ThumbSpot = Config.Bind("Look", "ThumbSpot", new Vector3(0.8f, 1f, -0.2f), "Where each thumb wraps the ball: x toward the thumb's side, y back toward the wrist (the side facing you), z out of the palm (weights, live).");
        ThumbAcross = Config.Bind("Look", "ThumbAcross", 0.9f, "How far the thumb swings in across the ball (0..1).");
        FingerClearance = Config.Bind("Look", "FingerClearance", 0.0015f, "Extra gap between the fingers' skin and the ball, metres (their thickness is already counted). Smaller = a tighter grip.");
        InspectSpin = Config.Bind("Look", "InspectSpin", 2500f, "Inspecting: the right ball spins this fast (degrees a second); the left one stays still.");
        PalmTurn = Config.Bind("Look", "PalmTurn", 1f, "How far each hand rolls (round its forearm) from the knuckles' pose to its palm facing the other hand (0 = not at all, 1 = all the way).");
        HandOffset = Config.Bind("Look", "HandOffset", new Vector3(0f, 0.04f, 0.03f), "Moves the right hand (mirrored for the left) from where the knuckles hold it, metres: x right, y up, z forward on screen.");

        // PatchAll applies every [HarmonyPatch] class in this assembly, including the
        // GameInfo.Awake postfix that registers the item. A GameInfo that woke before this line
        // gets no registration from that postfix.
        new Harmony("telratro.zalrafen").PatchAll();

        // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
        var go = new GameObject("ZalraFen")
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        // so the runner survives loading into a world
        DontDestroyOnLoad(go);
        // ThrowOnAttack reads BallRunner.Instance and lets the game's normal attack run whenever
        // it is null, so the balls only throw while this component exists.
        go.AddComponent<BallRunner>();
        Log.LogInfo("ZalraFen loaded");
    }

    /// <summary>
    /// The camera the view is drawn through: the local player's current camera, else Camera.main.
    /// </summary>
    internal static Camera? ViewCam
    {
        // Unity's != operator also treats a destroyed camera as null, so a player whose CurCam has
        // been destroyed falls through to Camera.main. That can itself be null, hence the nullable
        // return.
        get
        {
            var player = Player.LocalPlayer;
            if (player != null && player.CurCam != null) return player.CurCam;
            return Camera.main;
        }
    }
}
