// Stand-in for the game (its Assembly-CSharp): the item tables, the server, the anvil, and the level. Engine scenes
// are not written, so Level builds the level in code; Level.Load and Level.StartUp are the stand-in's own entry points.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;

using UnityEngine;
using UnityEngine.InputSystem;

public class GameInfo : MonoBehaviour
{
    private static Dictionary<byte, Item> _allItems;
    private static Dictionary<byte, Item> _idToSpawnable;
    private static Dictionary<string, Item> _nameToSpawnable;
    public static LayerMask LevelLayer, BoatLayer, PlayerLayers, ItemPartLayer, ItemLayer, NpcLayer;
    public static PlayerInput Input;
    /// <summary>The game's item prefabs, keyed by name in the tables.</summary>
    private List<Item> _items = new();

    internal static Item Spawnable(string name) => _nameToSpawnable != null && _nameToSpawnable.TryGetValue(name, out var i) ? i : null;
    internal static Item Spawnable(byte id) => _idToSpawnable != null && _idToSpawnable.TryGetValue(id, out var i) ? i : null;

    /// <summary>Builds the item tables anew, and the layer masks and input.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        _allItems = new();
        _idToSpawnable = new();
        _nameToSpawnable = new();
        foreach (var item in _items)
        {
            _allItems[item.ID] = item;
            _idToSpawnable[item.ID] = item;
            _nameToSpawnable[item.name] = item;
        }
        LevelLayer = 1 << Level.LevelLayer;
        BoatLayer = 1 << Level.BoatLayer;
        PlayerLayers = 1 << Level.PlayerLayer;
        ItemPartLayer = 1 << Level.ItemPartLayer;
        ItemLayer = 1 << Level.ItemLayer;
        NpcLayer = 1 << Level.NpcLayer;
        Input = gameObject.AddComponent<PlayerInput>();
        foreach (var action in new[] { "PlayerLeftClick", "PlayerRightClick", "PlayerInspect" }) Input.actions.Add(action);
    }
}

public class Server : NetworkBehaviour
{
    public static Server Instance;

    private void Awake() => Instance = this;

    /// <summary>Starts the network manager, then this client.</summary>
    public void StartClient()
    {
        gameObject.AddComponent<NetworkManager>();
        OnStartClient();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient() => base.OnStartClient();

    /// <summary>Hands the player a live copy of the spawnable with that id, in the hand and the hotbar.</summary>
    public void BuyItem(byte id, Player player, Item held, Vector3 position, Quaternion rotation, bool free)
    {
        var prefab = GameInfo.Spawnable(id);
        if (prefab == null || player == null) return;
        player.Holding.Hold(Instantiate(prefab, position, rotation));
    }
}

/// <summary>The anvil: sharpens the held melee weapon one rung at a time.</summary>
public class SharpnessPurchasable : MonoBehaviour
{
    private string _attachmentDescription = "";
    private byte _maxSharpnessUpgrade = 3;

    private static Melee Held() => Player.LocalPlayer != null ? Player.LocalPlayer.Holding.HeldItem as Melee : null;

    /// <summary>Keeps the hover text up to date with what the player holds.</summary>
    private void Update()
    {
        var melee = Held();
        var next = melee != null ? melee.GetNextSharpnessUpgrade(_maxSharpnessUpgrade) : null;
        _attachmentDescription = next == null ? "Anvil\nNothing here to sharpen." : $"Sharpen {melee.GetName()} ({next.Price} gold)\nDamage up to {next.Damage}";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStartHover() => PlayerUI.Instance.HoverText = _attachmentDescription;

    public void Purchase()
    {
        var melee = Held();
        if (melee != null && melee.GetNextSharpnessUpgrade(_maxSharpnessUpgrade) != null) melee.SharpnessIndex++;
    }
}

/// <summary>The level, built in code: ground and a wall, the local player, a second player, two creatures, an NPC,
/// a loose rock and the anvil. The game's item prefabs lie under an inactive holder.</summary>
public static class Level
{
    public const int LevelLayer = 6, BoatLayer = 7, PlayerLayer = 8, ItemPartLayer = 9, ItemLayer = 10, NpcLayer = 11, HandsLayer = 12;
    public static GameObject GameInfoObject, Npc, Rock;
    public static Player Other;
    public static Creature[] Creatures;
    public static SharpnessPurchasable Anvil;

    public static void Load()
    {
        Frames.UnloadScene();
        foreach (var (layer, name) in new[] { (LevelLayer, "Level"), (BoatLayer, "Boat"), (PlayerLayer, "Player"), (ItemPartLayer, "ItemPart"), (ItemLayer, "Item"), (NpcLayer, "NPC"), (HandsLayer, "Hands") })
            LayerMask.SetName(layer, name);
        var game = new GameObject("Game");
        game.AddComponent<CreatureManager>();
        game.AddComponent<PlayerUI>();
        game.AddComponent<Server>();

        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        GameInfoObject = new GameObject("GameInfo");
        GameInfoObject.SetActive(false);
        var info = GameInfoObject.AddComponent<GameInfo>();
        var items = new List<Item> { Knuckles(prefabs.transform), Loose<Item>("rock", 3, prefabs.transform, 0.3f) };
        Set(info, "_items", items);

        Box("Ground", LevelLayer, new Vector3(0, -0.5f, 0), new Vector3(100, 1, 100));
        Box("Wall", LevelLayer, new Vector3(0, 3, 25), new Vector3(30, 6, 1));
        Player.LocalPlayer = MakePlayer("LocalPlayer", Vector3.zero, new NetworkConnection(0, true));
        Other = MakePlayer("OtherPlayer", new Vector3(-4, 0, 10), new NetworkConnection(1, false));
        Creatures = new[] { Loose<Creature>("creature", 20, null, 1f, new Vector3(0, 0, 8)), Loose<Creature>("creature", 20, null, 1f, new Vector3(3, 0, 13)) };
        Npc = Box("Npc", NpcLayer, new Vector3(6, 0.9f, 5), new Vector3(0.6f, 1.8f, 0.6f));
        Npc.tag = "NPC";
        Npc.AddComponent<NPC>();
        Rock = Loose<Item>("rock", 3, null, 0.3f, new Vector3(-2, 0.15f, 6)).gameObject;
        Anvil = Box("Anvil", LevelLayer, new Vector3(-3, 0.4f, 3), new Vector3(1, 0.8f, 0.5f)).AddComponent<SharpnessPurchasable>();
    }

    /// <summary>The game's start-up: GameInfo wakes, then the server starts its client.</summary>
    public static void StartUp()
    {
        GameInfoObject.SetActive(true);
        Server.Instance.StartClient();
    }

    private static void Set(object target, string field, object value)
    {
        for (var t = target.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly);
            if (f != null) { f.SetValue(target, value); return; }
        }
    }

    private static GameObject Box(string name, int layer, Vector3 position, Vector3 size, Transform parent = null)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    private static Material Lit(string name) => new(Shader.Find("Universal Render Pipeline/Lit")) { name = name };

    private static Mesh Cube(string name)
    {
        var mesh = new Mesh { name = name };
        var v = new List<Vector3>();
        for (var i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2 & 1) - 0.5f));
        mesh.vertices = v.ToArray();
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        return mesh;
    }

    /// <summary>A networked item with a body collider (its pick-up collider) and a rigidbody.</summary>
    private static T Loose<T>(string name, byte id, Transform parent, float size, Vector3 position = default) where T : Item
    {
        var go = new GameObject(name) { layer = ItemLayer };
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        go.AddComponent<NetworkObject>();
        go.AddComponent<Rigidbody>();
        var item = go.AddComponent<T>();
        item.SetID(id);
        var body = Box("Body", ItemPartLayer, new Vector3(0, size / 2, 0), new Vector3(size * 0.8f, size, size * 0.8f), go.transform);
        Set(item, "_pickUpCollider", body.GetComponent<BoxCollider>());
        Set(item, "_displayName", name == "rock" ? "Rock" : "Creature");
        return item;
    }

    private static Player MakePlayer(string name, Vector3 position, NetworkConnection owner)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<NetworkObject>().GiveOwnership(owner);
        Box("Body", PlayerLayer, new Vector3(0, 0.9f, 0), new Vector3(0.6f, 1.8f, 0.6f), go.transform);
        var cam = new GameObject("Camera") { tag = owner.IsLocalClient ? "MainCamera" : "Untagged" };
        cam.transform.SetParent(go.transform, false);
        cam.transform.localPosition = new Vector3(0, 1.6f, 0);
        var camera = cam.AddComponent<Camera>();
        camera.enabled = owner.IsLocalClient;
        go.AddComponent<PlayerVitals>();
        var player = go.AddComponent<Player>();
        player.CamObject = cam.transform;
        player.CurCam = camera;
        player.Dying = go.AddComponent<PlayerDying>();
        player.Holding = go.AddComponent<PlayerHolding>();
        player.Vitals = go.GetComponent<PlayerVitals>();
        var slot = new GameObject("HotbarSlot");
        slot.transform.SetParent(go.transform, false);
        slot.AddComponent<MeshRenderer>().sharedMaterial = Lit("HotbarSlot");
        player.Slot = slot.AddComponent<InventorySlot>();
        Set(player.Slot, "_renderer", slot.GetComponent<MeshRenderer>());
        return player;
    }

    /// <summary>The brass knuckles, built like the game's: hands and knuckle meshes, two hand bones with
    /// their fingers, an out-of-hand look, an inspect clip and a sharpness ladder.</summary>
    private static Melee Knuckles(Transform parent)
    {
        var go = new GameObject("brassknuckles") { layer = ItemLayer };
        go.transform.SetParent(parent, false);
        go.AddComponent<NetworkObject>();
        var anim = go.AddComponent<Animation>();
        anim.AddClip(new AnimationClip { length = 2.4f }, "Inspect");
        var melee = go.AddComponent<Melee>();
        melee.SetID(7);
        var renderers = new List<Renderer>();
        foreach (var (mesh, mat) in new[] { ("HandsMesh", "HandsMat"), ("KnucklesMesh", "Brass") })
        {
            var part = new GameObject(mesh) { layer = HandsLayer };
            part.transform.SetParent(go.transform, false);
            var skin = part.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = Cube(mesh);
            skin.sharedMaterial = Lit(mat);
            renderers.Add(skin);
        }
        var hands = new[] { Hand(go.transform, "r_", 1), Hand(go.transform, "l_", -1) };
        var dropped = new GameObject("OutOfHand");
        dropped.transform.SetParent(go.transform, false);
        var look = new GameObject("KnucklesDropped") { layer = ItemLayer };
        look.transform.SetParent(dropped.transform, false);
        look.transform.localScale = Vector3.one * 0.5f;
        look.AddComponent<MeshFilter>().sharedMesh = Cube("KnucklesDropped");
        look.AddComponent<MeshRenderer>().sharedMaterial = renderers[1].sharedMaterial;
        var pickUp = Box("PickUp", ItemLayer, Vector3.zero, Vector3.one * 0.2f, go.transform);
        Set(melee, "_renderers", renderers);
        Set(melee, "_skinRenderers", new List<Renderer>(renderers));
        Set(melee, "_mesh", Cube("KnucklesInventory"));
        Set(melee, "_outOfHandHolder", dropped);
        Set(melee, "_pickUpCollider", pickUp.GetComponent<BoxCollider>());
        Set(melee, "_anim", anim);
        Set(melee, "_hands", hands);
        Set(melee, "_useBothHands", true);
        Set(melee, "_displayName", "Brass Knuckles");
        Set(melee, "_description", "A pair of brass knuckles.");
        Set(melee, "_sharpnessUpgrades", new[] { new SharpnessUpgrade { Damage = 20 }, new SharpnessUpgrade { Damage = 26, Price = 40 }, new SharpnessUpgrade { Damage = 33, Price = 80 }, new SharpnessUpgrade { Damage = 41, Price = 160 } });
        return melee;
    }

    /// <summary>A hand bone (world scale 0.025, fingers along its y) in front of the view, with five fingers of
    /// low/mid/tip/tip_end bones; side is 1 for the right hand, -1 for the left.</summary>
    private static Transform Hand(Transform item, string prefix, int side)
    {
        var hand = new GameObject(prefix + "hand") { layer = HandsLayer }.transform;
        hand.SetParent(item, false);
        hand.localPosition = new Vector3(0.2f * side, -0.22f, 0.4f);
        hand.localRotation = Quaternion.Euler(-60, 0, 0);
        hand.localScale = Vector3.one * 0.025f;
        var fingers = new[] { "thumb", "index", "middle", "ring", "pinky" };
        for (var f = 0; f < 5; f++)
        {
            var bone = hand;
            var at = f == 0 ? new Vector3(-1.6f * side, 1.4f, -0.6f) : new Vector3((1.5f - f) * -0.9f * side, 4.7f, 0);
            foreach (var joint in new[] { "_low", "_mid", "_tip", "_tip_end" })
            {
                var next = new GameObject(prefix + fingers[f] + joint) { layer = HandsLayer }.transform;
                next.SetParent(bone, false);
                next.localPosition = at;
                bone = next;
                at = new Vector3(0, 1.5f, 0);
            }
        }
        return hand;
    }
}
