// The example host: does the part of BepInEx and the game that loads and starts the mod, then runs the game at
// 60 frames a second and turns each line of standard input into a player's input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

using UnityEngine;

using ZalraFen;

const float Frame = 1f / 60f;
const string Usage = "commands: key NAME | click | hold | release | right | unright | inspect | hover | upgrade | buy NAME | wait SECONDS";

Level.Load();
var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Console.WriteLine("Config file: " + plugin.Config.ConfigFilePath);
Level.StartUp();

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
var frames = 0L;
var waitUntil = 0f;
while (true)
{
    if (Time.time >= waitUntil)
    {
        // A positive waitUntil marks a pending wait: wait 1.5 given at 2.0 s holds back commands
        // until Time.time reaches 3.5, while frames keep running, and then prints the state once.
        if (waitUntil > 0f) { State(); waitUntil = 0f; }
        if (lines.TryTake(out var line)) Run(line.Trim());
        else if (lines.IsCompleted) break;
    }
    Step();
}

void Step()
{
    Frames.Run(Frame);
    // Real-time pacing: after 120 frames the target is 2000 ms, so at 1990 ms elapsed it sleeps 10
    // ms. When the loop is behind it skips the sleep, so frames run back to back until they catch
    // up.
    var ahead = ++frames * Frame * 1000 - clock.ElapsedMilliseconds;
    if (ahead > 0) Thread.Sleep((int)ahead);
}

void Button(string action, bool down) => GameInfo.Input.actions[action].Pressed = down;

void Run(string line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) return;
    var arg = words.Length > 1 ? words[1] : null;
    switch (words[0])
    {
        case "key" when Enum.TryParse<KeyCode>(arg, true, out var key): Input.Press(key); break;
        case "click": Button("PlayerLeftClick", true); Step(); Button("PlayerLeftClick", false); break;
        case "hold": Button("PlayerLeftClick", true); break;
        case "release": Button("PlayerLeftClick", false); break;
        case "right": Button("PlayerRightClick", true); break;
        case "unright": Button("PlayerRightClick", false); break;
        case "inspect":
            Button("PlayerInspect", true); Button("PlayerInspect", false);
            Console.WriteLine("Inspect: " + PlayerUI.Instance.InspectTitle + " | " + PlayerUI.Instance.InspectText.Replace("\n", " | "));
            break;
        case "hover": Level.Anvil.OnStartHover(); Console.WriteLine("Anvil: " + PlayerUI.Instance.HoverText.Replace("\n", " | ")); break;
        case "upgrade": Level.Anvil.Purchase(); break;
        // A missing name becomes an empty string because a null key makes the dictionary lookup in
        // GameInfo.Spawnable throw. Unknown names fall through to the usage text.
        case "buy" when GameInfo.Spawnable(arg ?? "") is Item item:
            var eye = Player.LocalPlayer.CamObject;
            Server.Instance.BuyItem(item.ID, Player.LocalPlayer, Player.LocalPlayer.Holding.HeldItem, eye.position, eye.rotation, false);
            break;
        case "wait" when float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds >= 0:
            waitUntil = Time.time + seconds;
            return;
        default: Console.WriteLine(Usage); return;
    }
    Step();
    State();
}

void State()
{
    var local = Player.LocalPlayer;
    var held = local.Holding.HeldItem;
    var slot = local.Slot.GetComponent<Renderer>().sharedMaterial;
    Console.WriteLine($"[t {Time.time:F2}] held: {(held != null ? held.GetName() : "-")} | slot: {slot.name}"
        + $" | creatures: {string.Join(" ", Level.Creatures.Select(c => c.Health))}"
        + $" | players: {local.Vitals.Health} {Level.Other.Vitals.Health}"
        + $" | flying: {GameObject.All.Count(g => g.name == "HSB_ThrownBall")}");
}
