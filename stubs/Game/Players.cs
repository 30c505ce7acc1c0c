// Stand-in for the game (its Assembly-CSharp): players, their health, what they hold, the hotbar slot, the UI
// text and the server settings, with the members the mod calls or patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using FishNet.Object;

using UnityEngine;
using UnityEngine.InputSystem;

public class Player : NetworkBehaviour
{
    public static Player LocalPlayer;
    public Transform CamObject;
    public Camera CurCam;
    public PlayerDying Dying;
    public PlayerHolding Holding;
    public PlayerVitals Vitals;
    public InventorySlot Slot;

    private void Awake() => PlayerManager.Players.Add(this);

    private void OnDestroy()
    {
        PlayerManager.Players.Remove(this);
        if (LocalPlayer == this) LocalPlayer = null;
    }
}

public class PlayerVitals : MonoBehaviour
{
    public int Health = 100;

    public void LocalHit(Vector3 point, Vector3 direction, Player attacker, int damage, bool critical, Vector3 force, bool ragdoll, bool stun)
        => Health = Mathf.Max(0, Health - damage);
}

public class PlayerDying : MonoBehaviour
{
    public bool IsDead => GetComponent<PlayerVitals>().Health <= 0;
}

/// <summary>What the player holds; the local player's attack and inspect buttons reach the held item here.</summary>
public class PlayerHolding : MonoBehaviour
{
    public Item HeldItem { get; private set; }

    private void Start()
    {
        if (Player.LocalPlayer != GetComponent<Player>() || GameInfo.Input == null) return;
        var attack = GameInfo.Input.actions["PlayerLeftClick"];
        attack.performed += c => (HeldItem as Melee)?.PrimaryInput(c);
        attack.canceled += c => (HeldItem as Melee)?.PrimaryInputCancel(c);
        GameInfo.Input.actions["PlayerInspect"].performed += _ => (HeldItem as Tool)?.Inspect();
    }

    /// <summary>The item goes into the hand and the hotbar slot; the one held before is put away.</summary>
    internal void Hold(Item item)
    {
        var player = GetComponent<Player>();
        if (HeldItem != null) Destroy(HeldItem.gameObject);
        HeldItem = item;
        item.SetHolder(player);
        if (player.Slot != null) player.Slot.SetItem(item);
    }
}

public static class PlayerManager
{
    internal static readonly List<Player> Players = new();

    public static List<Player> AlivePlayers => Players.FindAll(p => p != null && !p.Dying.IsDead);

    public static Player GetPlayerFromBodyPart(Transform part) => part != null ? part.GetComponentInParent<Player>() : null;
}

public static class ServerSettings
{
    public static bool UseFriendlyFire { get; set; } = true;
}

public class PlayerUI : MonoBehaviour
{
    public static PlayerUI Instance;
    /// <summary>The texts on screen.</summary>
    public string InspectTitle = "", InspectText = "", HoverText = "";

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowInspectInfo(Item item, string description) => ShowInspectInfo(item.GetName(), description);

    public void ShowInspectInfo(string title, string description)
    {
        InspectTitle = title;
        InspectText = description;
    }
}

public class InventorySlot : MonoBehaviour
{
    private Renderer _renderer;
    public Item Item { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetItem(Item item) => Item = item;
}
