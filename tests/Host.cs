using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

using UnityEngine;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalraFen.Tests;

/// <summary>
/// Loads the plug-in the way the example host does: the level, the plug-in once per run (BepInEx loads it
/// once per game), the game's start-up, then frames. Every test gets a fresh level and default settings.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected const float Dt = 1f / 60f;
    private static GameObject manager;
    protected readonly List<string> Log = new();

    protected GameTest()
    {
        Level.Load();
        if (manager == null)
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "zalrafen-tests-" + Environment.ProcessId);
            manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<Plugin>();
        }
        foreach (var f in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            if (f.GetValue(null) is ConfigEntryBase e) e.Boxed = e.Default;
        Plugin.Instance.Config.Save();
        ServerSettings.UseFriendlyFire = true;
        BallRunner.ForceChargeHeld = false;
        ManualLogSource.Logged += Log.Add;
        Level.StartUp();
        Frames.Run(Dt);
    }

    public void Dispose() => ManualLogSource.Logged -= Log.Add;

    protected static void Run(float seconds) => Frames.RunFor(seconds, Dt);

    protected static Player Me => Player.LocalPlayer;
    protected static Melee Held => Me.Holding.HeldItem as Melee;
    protected static int Flying => GameObject.All.Count(g => g.name == "HSB_ThrownBall");
    protected static Creature Near => Level.Creatures[0];

    protected static void Button(string action, bool down) => GameInfo.Input.actions[action].Pressed = down;

    /// <summary>The player presses the GiveKey and holds the pair a frame later.</summary>
    protected static void Give()
    {
        Input.Press(Plugin.GiveKey.Value);
        Frames.Run(Dt);
    }

    protected static void Click()
    {
        Button("PlayerLeftClick", true);
        Frames.Run(Dt);
        Button("PlayerLeftClick", false);
        Frames.Run(Dt);
    }

    /// <summary>Turns the local player's view toward a point.</summary>
    protected static void Look(Vector3 at) => Me.CamObject.rotation = Quaternion.LookRotation(at - Me.CamObject.position);
}
