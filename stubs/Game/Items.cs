// Stand-in for the game (its Assembly-CSharp): items, tools, melee weapons, creatures and NPCs, with the members
// the mod calls or patches and just enough behaviour to play them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using FishNet.Object;

using UnityEngine;
using UnityEngine.InputSystem;

public class Item : NetworkBehaviour
{
    private byte _id;
    private string _displayName = "";
    private string _description = "";
    private List<Renderer> _renderers = new();
    private List<Renderer> _skinRenderers = new();
    private Mesh _mesh;
    private GameObject _outOfHandHolder;
    private float _inventoryMeshScale = 1f;
    private Vector3 _inventoryMeshRot;
    private Collider _pickUpCollider;

    public byte ID => _id;
    public Player Holder { get; private set; }

    public void SetID(byte id) => _id = id;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName() => _displayName;

    public string GetDescription() => _description;

    /// <summary>Held: the out-of-hand look is hidden and the item sits in the holder's view.</summary>
    internal void SetHolder(Player player)
    {
        Holder = player;
        if (_outOfHandHolder != null) _outOfHandHolder.SetActive(player == null);
        if (_pickUpCollider != null) _pickUpCollider.enabled = player == null;
        if (player == null) return;
        NetworkObject.GiveOwnership(player.Owner);
        transform.SetParent(player.CamObject, false);
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
    }

    /// <summary>A hit on a loose item pushes it.</summary>
    public virtual void LocalHit(Transform hitPart, Vector3 point, Vector3 direction, Player attacker, int damage, bool critical,
        Vector3 force, bool ragdoll, bool stun, bool fromServer)
    {
        if (TryGetComponent<Rigidbody>(out var body)) body.velocity += force;
    }
}

public class Tool : Item
{
    private Animation _anim;

    /// <summary>The game's inspect: plays the "Inspect" clip and shows the item's description.</summary>
    public void Inspect()
    {
        if (_anim != null) _anim.Play("Inspect");
        PlayerUI.Instance?.ShowInspectInfo(this, GetDescription());
    }
}

public class SharpnessUpgrade
{
    public int Damage;
    public int Price;
}

public class Melee : Tool
{
    private bool _holdingPrimaryInput;
    private bool _queuedAttack;
    private Vector3[] _targetHitPoint = new Vector3[2];
    private Transform[] _hands = new Transform[2];
    private bool _useBothHands;
    private SharpnessUpgrade[] _sharpnessUpgrades = { new() { Damage = 20 } };
    private int _side;
    private float _hitIn = -1f;
    private float _reach = 2.2f;

    public int SharpnessIndex { get; internal set; }

    public SharpnessUpgrade GetNextSharpnessUpgrade(byte max)
    {
        var next = SharpnessIndex + 1;
        return next < _sharpnessUpgrades.Length && next <= max ? _sharpnessUpgrades[next] : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrimaryInput(InputAction.CallbackContext context)
    {
        _holdingPrimaryInput = true;
        _queuedAttack = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrimaryInputCancel(InputAction.CallbackContext context) => _holdingPrimaryInput = false;

    /// <summary>Starts a swing; its hit lands a moment later. Observers get it with calledFromLocal false.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartAttacking(Transform target, int side, bool calledFromLocal, Vector3 targetHitPoint)
    {
        _targetHitPoint[side] = targetHitPoint;
        if (calledFromLocal) _hitIn = 0.12f;
    }

    private void Update()
    {
        if (_hitIn < 0f || (_hitIn -= Time.deltaTime) > 0f) return;
        _hitIn = -1f;
        HitTarget();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (Holder == null || !_queuedAttack) return;
        _queuedAttack = false;
        var side = _side;
        if (_useBothHands) _side = 1 - _side;
        StartAttacking(null, side, true, Vector3.zero);
    }

    /// <summary>The punch: damages the first body or item in front of the holder's eyes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HitTarget()
    {
        if (Holder == null) return;
        var eye = Holder.CamObject;
        int mask = GameInfo.PlayerLayers | GameInfo.ItemPartLayer | GameInfo.ItemLayer;
        if (!Physics.Raycast(eye.position, eye.forward, out var hit, _reach, mask, QueryTriggerInteraction.Ignore)) return;
        var damage = _sharpnessUpgrades[Mathf.Min(SharpnessIndex, _sharpnessUpgrades.Length - 1)].Damage;
        var player = PlayerManager.GetPlayerFromBodyPart(hit.transform);
        if (player != null) player.Vitals.LocalHit(hit.point, eye.forward, Holder, damage, false, eye.forward, false, false);
        else ItemManager.Get(hit.collider)?.LocalHit(hit.transform, hit.point, eye.forward, Holder, damage, false, eye.forward, false, false, false);
    }
}

public class Creature : Item
{
    private int _health = 100;

    public int Health => _health;
    public bool IsDead => _health <= 0;

    private void Awake() => CreatureManager.Instance?.Alive.Add(this);

    public override void LocalHit(Transform hitPart, Vector3 point, Vector3 direction, Player attacker, int damage, bool critical,
        Vector3 force, bool ragdoll, bool stun, bool fromServer)
    {
        if (IsDead) return;
        _health = Mathf.Max(0, _health - damage);
        if (IsDead) CreatureManager.Instance?.Alive.Remove(this);
    }
}

public class CreatureManager : MonoBehaviour
{
    public static CreatureManager Instance;
    private List<Creature> _aliveCreatures = new();
    internal List<Creature> Alive => _aliveCreatures;

    private void Awake() => Instance = this;
}

public static class ItemManager
{
    /// <summary>The item that owns the collider.</summary>
    public static Item Get(Collider collider) => collider != null ? collider.GetComponentInParent<Item>() : null;
}

public class NPC : MonoBehaviour { }

public static class DazedUtils
{
    /// <summary>Where the hit effects were played; there is no renderer to show them.</summary>
    internal static readonly List<Vector3> Played = new();

    public static void PlayDeadPlayerHitEffects(Vector3 point, Vector3 direction, int damage, Player attacker, bool playSound)
        => Played.Add(point);
}
