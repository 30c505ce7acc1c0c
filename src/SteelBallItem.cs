/*
 * Creates the steel balls item at runtime by cloning the brass knuckles found in GameInfo's name
 * map. The clone gets a free byte id, searched downward from 240, is set to use both hands, has
 * its meshes swapped for a ball, and is written into GameInfo's three item dictionaries through
 * Harmony field refs. Register runs from the GameInfo.Awake postfix and may run again later: once
 * a template exists, a repeat call only puts the id back into lists that lack it.
 * RegisterNetPrefab adds the template's NetworkObject to a FishNet prefab collection, both on each
 * client start and right after a first registration made while a NetworkManager already exists.
 */
using System.Collections.Generic;
using System.Text;

using FishNet;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;

using HarmonyLib;

using UnityEngine;

namespace ZalraFen;

/// <summary>
/// The steel balls item: a copy of brass knuckles with its own id, used with both hands, its meshes
/// swapped for a ball and the id added to the game's item lists and to a network prefab collection.
/// </summary>
internal static class SteelBallItem
{
    /// <summary>
    /// HeldBall rebuilds the same pivot/ball path from this name and the side index, so Dress and
    /// HeldBall must name things alike.
    /// </summary>
    public const string HeldBallName = "HSB_HeldBall";
    private const string BaseItem = "brassknuckles";
    private const ushort NetCollection = 585;
    private const byte PreferredId = 240;

    /// <summary>
    /// 255 means no id has been found yet: it lies outside the search range, so the check after the
    /// loop can tell a failed search apart.
    /// </summary>
    public static byte Id = 255;

    /// <summary>The registered item (also a network prefab).</summary>
    public static Melee? Template;

    /// <summary>One shared material for every ball.</summary>
    public static Material? BallMaterial;

    /// <summary>
    /// The clone is made under this inactive parent, so it is inactive in the hierarchy and its
    /// components do not wake as a live item.
    /// </summary>
    private static GameObject? holder;

    /// <summary>
    /// Requiring Template keeps the placeholder id 255 from ever matching an item before
    /// registration.
    /// </summary>
    public static bool Is(Item item) => item != null && Template != null && item.ID == Id && item is Melee;

    /// <summary>
    /// Runs from GameInfo.Awake's Postfix (HarmonyPatches.cs): copies brass knuckles under a free id,
    /// dresses the copy as the balls and adds it to the item lists.
    /// </summary>
    public static void Register()
    {
        var items = allItems();
        // On a repeat call the template is reused; the id is re-added only when the game's list no
        // longer holds it.
        if (Template != null)
        {
            if (!items.ContainsKey(Id)) Add(items);
            return;
        }

        if (!nameToSpawnable().TryGetValue(BaseItem, out var baseItem) || baseItem is not Melee knuckles)
        {
            Plugin.Log.LogError("Steel balls: no brass knuckles in the item list; nothing registered");
            return;
        }

        // Tries 240, 239 and so on down to 121. If 240 and 239 are taken, Id becomes 238; if all
        // of them are taken, Id stays 255.
        for (var candidate = PreferredId; candidate > 120; candidate--)
            if (!items.ContainsKey(candidate))
            {
                Id = candidate;
                break;
            }

        if (Id == byte.MaxValue)
        {
            Plugin.Log.LogError("Steel balls: no free item id");
            return;
        }

        holder = new GameObject("HSB_Prefabs");
        holder.SetActive(false);
        holder.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(holder);

        // The clone carries every component of the knuckles, including its NetworkObject; SetID
        // gives it the new id.
        Template = UnityEngine.Object.Instantiate(knuckles, holder.transform);
        Template.name = "Steel Balls";
        Template.SetID(Id);
        bothHands(Template) = true;

        Dress(Template);
        Add(items);

        Plugin.Log.LogInfo($"Steel balls registered as item {Id} (copy of {baseItem.name}, id {baseItem.ID})");
        // already connected: the network prefab is registered now
        if (InstanceFinder.NetworkManager != null) RegisterNetPrefab();
    }

    private static void Add(Dictionary<byte, Item> items)
    {
        // The indexer overwrites an existing entry instead of throwing, so repeated calls are
        // harmless. The name key "steelballs" is added alongside the id.
        items[Id] = Template!;
        idToSpawnable()[Id] = Template!;
        nameToSpawnable()["steelballs"] = Template!;
    }

    /// <summary>
    /// Hides the knuckles' own meshes, builds the ball material, puts a ball in each hand and on the
    /// dropped item, and sets the inventory mesh to the ball.
    /// </summary>
    private static void Dress(Melee m)
    {
        var ball = Assets.BallMesh;
        // The mesh's own width, in its units, taken as the ball's diameter when the dropped copy
        // is scaled.
        var ballSize = ball.bounds.size.x;
        Material? baseMaterial = null;
        // If the item has no lists, fresh ones are used; both are written back to the item after
        // the hands are dressed.
        var renderers = SteelBallItem.renderers(m) ?? new List<Renderer>();
        var skins = skinRenderers(m) ?? new List<Renderer>();
        var found = new StringBuilder("Steel balls base renderers:");
        foreach (var r in m.GetComponentsInChildren<Renderer>(true))
        {
            found.Append($"\n  {r.name} ({r.GetType().Name}) mat {(r.sharedMaterial != null ? r.sharedMaterial.name + " / " + r.sharedMaterial.shader.name : "-")} layer {r.gameObject.layer}");
            // Hand renderers and particle renderers are left untouched; the first other renderer
            // with a material supplies the base for the ball material.
            if (r.name.StartsWith("Hands") || r is ParticleSystemRenderer) continue;
            if (baseMaterial == null && r.sharedMaterial != null) baseMaterial = r.sharedMaterial;
            if (r is SkinnedMeshRenderer skin)
            {
                // the knuckles' own mesh is hidden
                skin.sharedMesh = null;
                skin.enabled = false;
                // Removing the hidden skinned meshes from both lists leaves only renderers that
                // still draw something.
                renderers.Remove(r);
                skins.Remove(r);
            }
        }
        Plugin.Log.LogInfo(found.ToString());
        // Diagnostic only: logs the base material's texture and shader property names.
        if (baseMaterial != null)
        {
            var props = new StringBuilder($"Ball material from {baseMaterial.name} ({baseMaterial.shader.name}) textures:");
            foreach (var p in baseMaterial.GetTexturePropertyNames()) props.Append(' ').Append(p);
            props.Append("; all:");
            for (var i = 0; i < baseMaterial.shader.GetPropertyCount(); i++)
                props.Append(' ').Append(baseMaterial.shader.GetPropertyName(i)).Append('(').Append(baseMaterial.shader.GetPropertyType(i)).Append(')');
            Plugin.Log.LogInfo(props.ToString());
        }
        // Without a base material, a URP Lit material takes the ball texture; otherwise
        // Assets.Retexture builds the material from the knuckles' own.
        BallMaterial = baseMaterial == null
            ? new Material(Shader.Find("Universal Render Pipeline/Lit")) { mainTexture = Assets.BallTexture }
            : Assets.Retexture(baseMaterial, Assets.BallTexture, 0.85f, 0.3f);
        BallMaterial.name = "HSB_SteelBall";

        var hands = SteelBallItem.hands(m);
        for (var side = 0; side < 2; side++)
        {
            var hand = hands != null && side < hands.Length ? hands[side] : null;
            // A missing or short hands array is logged and that side is left without a ball rather
            // than stopping registration.
            if (hand == null) { Plugin.Log.LogError($"Steel balls: knuckles have no hand {side}"); continue; }

            // a pivot on the hand, the ball a child of it
            var pivot = new GameObject("HSB_HeldBallPivot" + side);
            pivot.transform.SetParent(hand, false);
            var held = new GameObject(HeldBallName + side);
            held.transform.SetParent(pivot.transform, false);
            // The ball takes the hand's layer, so the cameras that draw the hand also draw it.
            held.layer = hand.gameObject.layer;
            held.AddComponent<MeshFilter>().sharedMesh = ball;
            var heldRenderer = held.AddComponent<MeshRenderer>();
            heldRenderer.sharedMaterial = BallMaterial;
            renderers.Add(heldRenderer);
            Plugin.Log.LogInfo($"Steel balls: hand {side} = {Path(hand)}");
        }
        SteelBallItem.renderers(m) = renderers;
        skinRenderers(m) = skins;

        var dropped = outOfHand(m);
        if (dropped != null)
        {
            foreach (var filter in dropped.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!filter.TryGetComponent<MeshRenderer>(out var filterRenderer)) continue;
                filter.sharedMesh = ball;
                filterRenderer.sharedMaterial = BallMaterial;
                var scale = Mathf.Max(0.0001f, filter.transform.lossyScale.x);
                // The factor cancels both the mesh size and the parent scale. With HeldSize 0.09,
                // a mesh width of 1 and a lossy scale of 1, localScale is multiplied by 0.117,
                // giving a ball about 0.117 m across. The Max guards against dividing by zero, and
                // HeldSize is read only at registration.
                filter.transform.localScale *= Plugin.HeldSize.Value * 1.3f / (ballSize * scale);
            }
        }

        mesh(m) = ball;
        inventoryScale(m) = 6f;
        // This adds to the knuckles' rotation instead of replacing it; Dress only runs on the
        // first registration, so it is added once.
        inventoryRot(m) += new Vector3(25f, 30f, 0f);
    }

    private static string Path(Transform t)
    {
        var path = t.name;
        // Stops below the root, so the logged path leaves out the topmost object's name.
        while (t.parent != null && t.parent.parent != null)
        {
            t = t.parent;
            path = t.name + "/" + path;
        }
        return path;
    }

    public static MeshRenderer? HeldBall(Melee m, int side)
    {
        var hands = SteelBallItem.hands(m);
        // Returns null when the knuckles have no hand for that side or Dress never added a ball to
        // it.
        if (hands == null || side >= hands.Length || hands[side] == null) return null;
        var t = hands[side].Find("HSB_HeldBallPivot" + side + "/" + HeldBallName + side);
        return t != null ? t.GetComponent<MeshRenderer>() : null;
    }

    /// <summary>
    /// Adds the template's NetworkObject to the mod's own prefab collection.
    /// </summary>
    public static void RegisterNetPrefab()
    {
        // Before a successful Register there is nothing to add, so early calls from
        // Server.OnStartClient do nothing.
        if (Template == null) return;
        var nm = InstanceFinder.NetworkManager;
        if (nm == null) { Plugin.Log.LogError("Steel balls: no NetworkManager"); return; }
        var obj = Template.GetComponent<NetworkObject>();
        // Passing true to GetPrefabObjects lets it create the collection when it does not exist
        // yet.
        nm.GetPrefabObjects<SinglePrefabObjects>(NetCollection, true).AddObject(obj, true, true);
        Plugin.Log.LogInfo($"Steel balls net prefab: collection {obj.SpawnableCollectionId}, prefab {obj.PrefabId}");
    }

    // ---- game internals ----
    private static readonly AccessTools.FieldRef<Item, List<Renderer>> renderers = AccessTools.FieldRefAccess<Item, List<Renderer>>("_renderers");
    /// <summary>
    /// Every ref is resolved by field name when SteelBallItem is first used. If a field is missing,
    /// the type initializer throws and every member of the class fails with it.
    /// </summary>
    private static readonly AccessTools.FieldRef<Item, List<Renderer>> skinRenderers = AccessTools.FieldRefAccess<Item, List<Renderer>>("_skinRenderers");
    private static readonly AccessTools.FieldRef<Item, Mesh> mesh = AccessTools.FieldRefAccess<Item, Mesh>("_mesh");
    private static readonly AccessTools.FieldRef<Item, GameObject?> outOfHand = AccessTools.FieldRefAccess<Item, GameObject?>("_outOfHandHolder");
    private static readonly AccessTools.FieldRef<Item, float> inventoryScale = AccessTools.FieldRefAccess<Item, float>("_inventoryMeshScale");
    private static readonly AccessTools.FieldRef<Item, Vector3> inventoryRot = AccessTools.FieldRefAccess<Item, Vector3>("_inventoryMeshRot");
    internal static readonly AccessTools.FieldRef<Melee, Transform[]?> hands = AccessTools.FieldRefAccess<Melee, Transform[]?>("_hands");
    private static readonly AccessTools.FieldRef<Melee, bool> bothHands = AccessTools.FieldRefAccess<Melee, bool>("_useBothHands");
    /// <summary>
    /// Calling allItems() returns the game's own static dictionary, so writes in Add change
    /// GameInfo's lists directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<Dictionary<byte, Item>?> allItems = AccessTools.StaticFieldRefAccess<Dictionary<byte, Item>?>(AccessTools.Field(typeof(GameInfo), "_allItems"));
    private static readonly AccessTools.FieldRef<Dictionary<byte, Item>?> idToSpawnable = AccessTools.StaticFieldRefAccess<Dictionary<byte, Item>?>(AccessTools.Field(typeof(GameInfo), "_idToSpawnable"));
    private static readonly AccessTools.FieldRef<Dictionary<string, Item>?> nameToSpawnable = AccessTools.StaticFieldRefAccess<Dictionary<string, Item>?>(AccessTools.Field(typeof(GameInfo), "_nameToSpawnable"));
}
