using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using FishNet.Object;

using HarmonyLib;

using UnityEngine;

namespace ZalraFen;

/// <summary>
/// Registers the steel balls item once GameInfo has woken up.
/// </summary>
[HarmonyPatch(typeof(GameInfo), "Awake")]
internal static class RegisterOnGameInfo
{
    private static void Postfix()
    {
        // Errors are caught and logged so that a failure here never breaks GameInfo.Awake.
        try { SteelBallItem.Register(); }
        catch (Exception e) { Plugin.Log.LogError("Steel balls register: " + e); }
    }
}

/// <summary>
/// Registers the item's network prefab whenever a client starts on the server.
/// </summary>
[HarmonyPatch(typeof(Server), "OnStartClient")]
internal static class RegisterNetPrefab
{
    private static void Postfix()
    {
        try { SteelBallItem.RegisterNetPrefab(); }
        catch (Exception e) { Plugin.Log.LogError("Steel balls net prefab: " + e); }
    }
}

/// <summary>
/// An inventory slot holding the balls shows the ball material; the slot's own material comes back
/// when another item is put in it.
/// </summary>
[HarmonyPatch(typeof(InventorySlot), "SetItem")]
internal static class HotbarBall
{
    private static readonly AccessTools.FieldRef<InventorySlot, Renderer> slotRenderer = AccessTools.FieldRefAccess<InventorySlot, Renderer>("_renderer");
    /// <summary>
    /// Each slot's material is stored the first time the balls go in. Storing it only once stops
    /// the ball material itself from being saved as the original.
    /// </summary>
    private static readonly Dictionary<InventorySlot, Material> original = new();

    private static void Postfix(InventorySlot __instance, Item item)
    {
        var r = slotRenderer(__instance);
        if (r == null) return;

        if (SteelBallItem.Is(item) && SteelBallItem.BallMaterial != null)
        {
            if (!original.ContainsKey(__instance)) original[__instance] = r.sharedMaterial;
            r.sharedMaterial = SteelBallItem.BallMaterial;
        }
        else if (item != null && original.TryGetValue(__instance, out var back))
        {
            r.sharedMaterial = back;
            original.Remove(__instance);
        }
    }
}

[HarmonyPatch(typeof(Item), nameof(Item.GetName))]
internal static class SteelBallName
{
    private static void Postfix(Item __instance, ref string __result)
    {
        if (SteelBallItem.Is(__instance)) __result = "Steel Balls";
    }
}

/// <summary>
/// An attack with the balls throws one: the prefix picks the hand and the target (and applies the
/// throw interval), the postfix launches the ball.
/// </summary>
[HarmonyPatch(typeof(Melee), nameof(Melee.StartAttacking))]
internal static class ThrowOnAttack
{
    /// <summary>Added to the target point to mark a Golden Spin throw.</summary>
    public static readonly Vector3 ChargedFlag = new(0, 1000, 0);

    private static readonly AccessTools.FieldRef<Melee, Vector3[]> targetPoints = AccessTools.FieldRefAccess<Melee, Vector3[]>("_targetHitPoint");

    /// <summary>
    /// __state tells Postfix whether a ball is to be launched.
    /// </summary>
    private static bool Prefix(Melee __instance, ref Transform? target, ref int side, bool calledFromLocal,
        ref Vector3 targetHitPoint, out bool __state)
    {
        __state = false;
        if (!SteelBallItem.Is(__instance)) return true;
        var holder = __instance.Holder;
        if (holder == null) return true;
        // on the holder's own client only the locally called attack throws
        if (holder.Owner.IsLocalClient && !calledFromLocal) return true;

        try
        {
            var runner = BallRunner.Instance;
            if (runner == null) return true;

            if (calledFromLocal)
            {
                // last starts at -999, so the first throw is never held back.
                var cooling = Time.time - HoldToThrow.LastThrow(__instance) < Plugin.ThrowInterval.Value;
                // the hand this press maps to may still be throwing: the free one takes it
                if (!cooling && runner.Busy(__instance, side))
                    if (runner.Busy(__instance, 1 - side)) cooling = true;
                    else side = 1 - side;
                // Returning false skips StartAttacking entirely. __state stays false, so nothing
                // is launched.
                if (cooling) return false;
                HoldToThrow.Thrown(__instance);

                var charged = BallRunner.ChargeHeld();
                var cam = holder.CamObject;
                target = BallRunner.PickTarget(holder, cam, out var hit);
                targetHitPoint = target != null ? hit : cam.forward * 10;
                if (charged) targetHitPoint += ChargedFlag;
            }

            // A call that did not start on this client launches with the target and point it was
            // given.
            __state = true;
        }
        catch (Exception e) { Plugin.Log.LogError("Steel ball throw: " + e); }
        // The game's own StartAttacking still runs after a throw.
        return true;
    }

    private static void Postfix(Melee __instance, Transform? target, int side, Vector3 targetHitPoint, bool __state)
    {
        if (!__state) return;
        try
        {
            var charged = targetHitPoint.y > 500f;
            if (charged) targetHitPoint -= ChargedFlag;
            // the stored target point must not carry the flag
            targetPoints(__instance)[side] = target != null ? targetHitPoint : Vector3.zero;
            BallRunner.Instance!.Throw(__instance, side, charged, target, targetHitPoint);
        }
        catch (Exception e) { Plugin.Log.LogError("Steel ball launch: " + e); }
    }
}

/// <summary>
/// While the local holder keeps the attack button down, or after a click, Melee's attack queue is kept
/// set each frame so the next throw starts; ThrowOnAttack's interval paces the throws.
/// </summary>
[HarmonyPatch(typeof(Melee), "LateUpdate")]
internal static class HoldToThrow
{
    private class State
    {
        public bool clicked;
        public float last = -999f;
    }
    /// <summary>
    /// Keyed weakly, so a Melee's state goes away with the Melee.
    /// </summary>
    private static readonly ConditionalWeakTable<Melee, State> states = new();
    private static readonly AccessTools.FieldRef<Melee, bool> holding = AccessTools.FieldRefAccess<Melee, bool>("_holdingPrimaryInput");
    private static readonly AccessTools.FieldRef<Melee, bool> queued = AccessTools.FieldRefAccess<Melee, bool>("_queuedAttack");

    private static State Get(Melee m) => states.GetValue(m, static _ => new State());
    public static float LastThrow(Melee m) => Get(m).last;

    /// <summary>A throw consumes a click: the next queue must not throw again because of it.</summary>
    public static void Thrown(Melee m) { var s = Get(m); s.last = Time.time; s.clicked = false; }
    public static void Clicked(Melee m) => Get(m).clicked = true;

    private static void Prefix(Melee __instance)
    {
        if (!SteelBallItem.Is(__instance) || __instance.Holder == null) return;
        if (!__instance.Holder.Owner.IsLocalClient) return;
        // This is rewritten every frame. A click keeps the attack queued until a throw clears it
        // through Thrown.
        queued(__instance) = holding(__instance) || Get(__instance).clicked;
    }
}

[HarmonyPatch(typeof(Melee), nameof(Melee.PrimaryInput))]
internal static class ClickToThrow
{
    private static void Prefix(Melee __instance)
    {
        if (SteelBallItem.Is(__instance)) HoldToThrow.Clicked(__instance);
    }
}

[HarmonyPatch(typeof(PlayerUI), nameof(PlayerUI.ShowInspectInfo), new[] { typeof(Item), typeof(string) })]
internal static class InspectText
{
    private static void Prefix(Item item, ref string description)
    {
        if (!SteelBallItem.Is(item) || item is not Melee ball) return;
        // The second argument is the multiplier: 1 for a normal throw, 2 for Golden Spin, which
        // gets twice the upgrade bonus.
        description = $"<b>{ball.SharpnessIndex}</b> Sharpness"
                     + $"\n<b>{BallRunner.WithSharpness(Plugin.ThrowDamage.Value, ball, 1, -1)}</b> Damage"
                     + $"\n<b>{BallRunner.WithSharpness(Plugin.ChargedDamage.Value, ball, 2, -1)}</b> Golden Spin";
    }
}

/// <summary>
/// The anvil's hover text gets the balls' damage now and after the next upgrade.
/// </summary>
[HarmonyPatch(typeof(SharpnessPurchasable), nameof(SharpnessPurchasable.OnStartHover))]
internal static class AnvilText
{
    internal static void Prefix(SharpnessPurchasable __instance)
    {
        var item = Player.LocalPlayer != null ? Player.LocalPlayer.Holding.HeldItem : null;
        // With no further upgrade, the game's own text is left as it is.
        if (!SteelBallItem.Is(item) || item is not Melee ball || ball.GetNextSharpnessUpgrade(max(__instance)) == null) return;
        var current = ball.SharpnessIndex;
        var next = current + 1;
        var s = text(__instance) ?? "";
        // Only the first line of the game's text is kept; the damage lines replace the rest.
        var nl = s.IndexOf('\n');
        text(__instance) = (nl >= 0 ? s.Substring(0, nl) : s)
                         + $"\n{BallRunner.WithSharpness(Plugin.ThrowDamage.Value, ball, 1, current)} -> {BallRunner.WithSharpness(Plugin.ThrowDamage.Value, ball, 1, next)}"
                         + $"\nGolden Spin {BallRunner.WithSharpness(Plugin.ChargedDamage.Value, ball, 2, current)} -> {BallRunner.WithSharpness(Plugin.ChargedDamage.Value, ball, 2, next)}";
    }

    private static readonly AccessTools.FieldRef<SharpnessPurchasable, string> text = AccessTools.FieldRefAccess<SharpnessPurchasable, string>("_attachmentDescription");
    private static readonly AccessTools.FieldRef<SharpnessPurchasable, byte> max = AccessTools.FieldRefAccess<SharpnessPurchasable, byte>("_maxSharpnessUpgrade");
}

/// <summary>
/// The balls never run Melee's own hit.
/// </summary>
[HarmonyPatch(typeof(Melee), "HitTarget")]
internal static class NoPunchHit
{
    /// <summary>
    /// Returning false skips Melee's hit for the balls. Every other item runs it as normal.
    /// </summary>
    private static bool Prefix(Melee __instance) => !SteelBallItem.Is(__instance);
}
