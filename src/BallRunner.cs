using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace ZalraFen;

internal class BallRunner : MonoBehaviour
{
    public static BallRunner Instance;

    // Test toggle: counts the charge as held without the button.
    public static bool ForceChargeHeld { get; set; }

    // Pose-test hook: when set, throws fly here instead of picking a target.
    internal static Vector3? TestAimPoint;

    private void Awake() => Instance = this;

    // One ball's horizontal width in unscaled mesh units.
    public static float MeshSize => Mathf.Max(0.0001f, Assets.BallMesh.bounds.size.x);

    // A charged throw reads as the bigger strike; speed follows.
    private static float Speed(bool charged) => Plugin.ThrowSpeed.Value * (charged ? 1.35f : 1f);

    // What a flight bounces off: the level and the boat.
    private static int WallMask => (int)GameInfo.LevelLayer | (int)GameInfo.BoatLayer;

    private static int HitMask =>
        (int)GameInfo.PlayerLayers | (int)GameInfo.ItemPartLayer | (int)GameInfo.ItemLayer | (int)GameInfo.NpcLayer;

    // A charged strike hits across a wider band of the flight than a normal one.
    private static float HitRadius(bool charged) => charged ? 0.6f : 0.45f;

    /// <summary>
    /// Counts only flying balls, not ones waiting for release.
    /// </summary>
    public bool InFlight(Melee m, int side)
    {
        foreach (var f in flights)
            if (f.melee == m && f.side == side) return true;
        return false;
    }

    // Waiting for release or already flying.
    public bool Busy(Melee m, int side)
    {
        foreach (var f in flights)
            if (f.melee == m && f.side == side) return true;
        foreach (var p in pending)
            if (p.melee == m && p.side == side) return true;
        return false;
    }

    // True while the right-click action is pressed or a test forces the charge.
    public static bool ChargeHeld()
    {
        if (ForceChargeHeld || Time.time < forceChargeUntil) return true;
        try
        {
            var input = GameInfo.Input;
            // A missing action or any input failure reads as not held.
            var action = input != null ? input.actions["PlayerRightClick"] : null;
            return action != null && action.IsPressed();
        }
        catch
        {
            return false;
        }
    }

    // A little under the camera, or a metre over the feet without one.
    private static Vector3 PlayerCenter(Player p)
    {
        if (p.CamObject != null) return p.CamObject.position - Vector3.up * 0.45f;
        return p.transform.position + Vector3.up;
    }

    // A living player, or a living creature, behind the transform.
    private static bool Alive(Transform t, out Player player, out Item item)
    {
        player = null;
        item = null;
        if (t == null) return false;
        player = t.GetComponentInChildren<Player>();
        if (player != null) return !player.Dying.IsDead;
        item = t.GetComponent<Item>();
        return item is Creature creature && !creature.IsDead;
    }

    private static bool FriendlyFire()
    {
        try
        {
            // If the setting can't be read, players count as valid targets.
            return ServerSettings.UseFriendlyFire;
        }
        catch
        {
            return true;
        }
    }

    // Centre of the creature's pick-up collider when it is enabled, its origin otherwise.
    private static Vector3 CreatureSpot(Creature c, Collider col = null)
    {
        if (col == null) col = pickUpCollider(c);
        if (col != null && col.enabled) return col.bounds.center;
        return c.transform.position;
    }

    // Every candidate target in range: other players when friendly fire is on, then
    // live creatures, each creature once.
    private void EachTarget(Player holder, Vector3 from, float range, Action<Transform, Vector3> visit)
    {
        void VisitCreature(Creature t, Collider col)
        {
            // Held creatures are skipped.
            if (t == null || t.IsDead || t.Holder != null || t.NetworkObject == null) return;
            var root = t.NetworkObject.transform;
            // Creatures are keyed by their network root, so one reached both from the alive list
            // and through several colliders is visited once. Players are not deduplicated.
            if (seen.Add(root)) visit(root, CreatureSpot(t, col));
        }

        seen.Clear();
        if (FriendlyFire())
        {
            foreach (var p in PlayerManager.AlivePlayers)
                if (p != null && p != holder && !p.Dying.IsDead && p.NetworkObject != null)
                    visit(p.NetworkObject.transform, PlayerCenter(p));
        }
        var manager = CreatureManager.Instance;
        if (manager != null)
        {
            var alive = aliveCreatures(manager);
            if (alive != null)
            {
                for (int i = 0; i < alive.Count; i++)
                {
                    if (alive[i] == null) continue;
                    // Squared distances avoid a square root per creature.
                    if ((alive[i].transform.position - from).sqrMagnitude < range * range)
                        VisitCreature(alive[i], null);
                }
            }
        }
        // Only the first 256 colliders are returned; any beyond that are ignored.
        int n = Physics.OverlapSphereNonAlloc(from, range, overlap,
            (int)GameInfo.ItemPartLayer | (int)GameInfo.ItemLayer, QueryTriggerInteraction.Collide);
        for (int i = 0; i < n; i++)
            if (ItemManager.Get(overlap[i]) is Creature creature) VisitCreature(creature, overlap[i]);
    }

    // The best target under the crosshair: in range, inside the tracking cone and not
    // behind a wall, scored by angle first and distance second. aimLocal is its spot
    // in the target's own frame.
    public static Transform PickTarget(Player holder, Transform cam, out Vector3 aimLocal)
    {
        aimLocal = Vector3.zero;
        var self = Instance;
        if (self == null) return null;
        Transform best = null;
        Vector3 bestSpot = default;
        float bestScore = float.MaxValue;
        float range = Plugin.ThrowRange.Value, cone = Plugin.TrackAngle.Value;
        self.EachTarget(holder, cam.position, range, (t, spot) =>
        {
            Vector3 to = spot - cam.position;
            float d = to.magnitude;
            // Spots within 0.3 m are skipped, which also keeps the division by d away from zero.
            if (d > range || d < 0.3f) return;
            float off = Vector3.Angle(cam.forward, to);
            if (off > cone) return;
            // The wall ray stops 0.3 m short, so a wall right at the target's spot doesn't hide
            // it.
            if (Physics.Raycast(cam.position, to / d, d - 0.3f, WallMask, QueryTriggerInteraction.Ignore)) return;
            // One degree off the crosshair costs as much as two metres. Example: 10° at 5 m scores
            // 25 and 2° at 20 m scores 24, so the farther, straighter target wins.
            float score = off * 2f + d;
            if (score < bestScore) { bestScore = score; best = t; bestSpot = spot; }
        });
        // The spot is kept in the target's frame so the aim follows it as it moves.
        if (best != null) aimLocal = best.InverseTransformPoint(bestSpot);
        return best;
    }

    // Mid-flight lock: the best target ahead of the ball within 18 m, skipping what
    // this flight already hit.
    private void Acquire(Flight f, Vector3 pos)
    {
        Vector3 dir = f.vel.normalized;
        Transform best = null;
        Vector3 bestSpot = default;
        float bestScore = float.MaxValue;
        // Mid-flight the cone is 8° wider than the crosshair cone.
        float cone = Plugin.TrackAngle.Value + 8f;
        EachTarget(f.holder, pos, 18f, (t, spot) =>
        {
            UnityEngine.Object who = (UnityEngine.Object)t.GetComponentInChildren<Player>() ?? t.GetComponent<Item>();
            if (who != null && f.hit.Contains(who)) return;
            Vector3 to = spot - pos;
            float d = to.magnitude;
            // Spots under 0.05 m are skipped, which keeps the division by d away from zero.
            if (d > 18f || d < 0.05f) return;
            float off = Vector3.Angle(dir, to);
            if (off > cone) return;
            if (Physics.Raycast(pos, to / d, d, WallMask, QueryTriggerInteraction.Ignore)) return;
            float score = off * 2f + d;
            if (score < bestScore) { bestScore = score; best = t; bestSpot = spot; }
        });
        if (best == null) return;
        f.target = best;
        f.aimLocal = best.InverseTransformPoint(bestSpot);
        // The velocity estimate must not mix positions from the previous target.
        f.hasLast = false;
    }

    // What the crosshair rests on, or the far end of the throw range.
    private static Vector3 CrosshairPoint(Player holder)
    {
        Transform cam = holder.CamObject;
        float range = Plugin.ThrowRange.Value;
        int mask = WallMask | (int)GameInfo.ItemPartLayer | (int)GameInfo.NpcLayer;
        // Surfaces within 1 m of the camera are ignored, and the aim then falls to the far end of
        // the range.
        if (Physics.Raycast(cam.position, cam.forward, out var hit, range, mask, QueryTriggerInteraction.Ignore) && hit.distance > 1f)
            return hit.point;
        return cam.position + cam.forward * range;
    }

    public void Throw(Melee m, int side, bool charged, Transform target, Vector3 point)
    {
        HandRig.StartThrow(m, side, charged);
        // The ball leaves the hand only once the release time counts down in Update.
        pending.Add(new Pending
        {
            melee = m, side = side, charged = charged,
            target = target, point = point, left = HandRig.ReleaseTime(charged)
        });
    }

    private void Launch(Pending p)
    {
        var m = p.melee;
        var holder = m != null ? m.Holder : null;
        // If the weapon has no holder by release, the throw is dropped.
        if (holder == null) return;
        var ball = SteelBallItem.HeldBall(m, p.side);
        var hand = SteelBallItem.hands(m)[p.side];
        // Starts at the held ball, else at the hand, else at the camera.
        Vector3 start = ball != null ? ball.transform.position
            : hand != null ? hand.position : holder.CamObject.position;
        var owner = holder.Owner;
        bool local = owner.IsLocalClient;
        var f = new Flight { melee = m, holder = holder, side = p.side, charged = p.charged, local = local,
                             target = p.target, aimLocal = p.point };
        // The owner picks again at release: whoever stands under the crosshair now
        // wins; without one the earlier lock stays.
        if (local)
        {
            Vector3 freshAim = Vector3.zero;
            // With TestAimPoint set, no pick happens and any lock is cleared. Remote clients skip
            // this block and keep the target passed to Throw.
            var fresh = TestAimPoint == null ? PickTarget(holder, holder.CamObject, out freshAim) : null;
            if (fresh != null) { f.target = fresh; f.aimLocal = freshAim; }
            else if (TestAimPoint != null || f.target == null) { f.target = null; f.aimLocal = Vector3.zero; }
        }
        // aimLocal is only read as a target-local point when a target is set.
        Vector3 aimPoint = f.target != null
            ? f.target.TransformPoint(f.aimLocal)
            : TestAimPoint ?? CrosshairPoint(holder);
        // When the ball's line to the aim is walled off but the eye's is clear,
        // launch from just in front of the camera.
        Vector3 eye = holder.CamObject.position;
        // The ball is moved only when its own line is blocked and the eye's line is clear.
        // Otherwise it keeps its start, even inside a wall.
        if (Physics.Linecast(start, aimPoint, WallMask, QueryTriggerInteraction.Ignore)
            && !Physics.Linecast(eye, aimPoint, WallMask, QueryTriggerInteraction.Ignore))
            start = eye + (aimPoint - eye).normalized * 0.4f;
        Vector3 dir = (aimPoint - start).normalized;
        f.vel = dir * Speed(p.charged);
        // With no lock, one scan runs right away along the launch direction.
        if (f.target == null && TestAimPoint == null) Acquire(f, start);
        f.go = new GameObject("HSB_ThrownBall");
        f.go.transform.position = start;
        f.startScale = Plugin.HeldSize.Value / MeshSize;
        f.scale = Plugin.ThrownSize.Value * (p.charged ? 1.4f : 1f) / MeshSize;
        f.go.transform.localScale = Vector3.one * f.startScale;
        f.go.AddComponent<MeshFilter>().sharedMesh = Assets.BallMesh;
        f.renderer = f.go.AddComponent<MeshRenderer>();
        f.renderer.sharedMaterial = SteelBallItem.BallMaterial;
        // Holographic wireframe aura turning with the ball; a charged one burns
        // brighter and drags a gold halo.
        f.aura = Fx.Spawn("fx_lines", start, p.charged ? 0.40f : 0.26f, 24f, 0f, p.charged ? Fx.Gold : Fx.Pale);
        f.aura.follow = f.go.transform;
        f.aura.rollSpeed = p.charged ? -1400f : -900f;
        if (p.charged)
        {
            f.halo = Fx.Spawn("fx_halo", start, 0.30f, 1f, 0f, new Color(1f, 1f, 1f, 0.55f));
            f.halo.follow = f.go.transform;
            Fx.GoldenAt(start + dir * 1.6f, 0.45f, 0.5f);
            Fx.BurstAt(start + dir * 1.2f, 0.2f, true);
        }
        flights.Add(f);
    }

    private void Start()
    {
        // Watch the config file so hand edits are picked up without a restart.
        try
        {
            string path = Plugin.Instance.Config.ConfigFilePath;
            watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
            watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size;
            // The watcher raises its events off the main thread, so it only sets a volatile flag;
            // the reload itself runs in Update on the main thread.
            watcher.Changed += (_, _) => configChanged = true;
            watcher.EnableRaisingEvents = true;
        }
        catch (Exception e) { Plugin.Log.LogWarning("Config watcher: " + e.Message); }
    }

    private void Update()
    {
        // One save can raise several change events, so reloads are at most one per 0.5 s of
        // unscaled time. A change inside that window stays flagged and reloads once the window
        // passes.
        if (configChanged && Time.unscaledTime - lastReload > 0.5f)
        {
            configChanged = false;
            lastReload = Time.unscaledTime;
            try { Plugin.Instance.Config.Reload(); Plugin.Log.LogInfo("Steel balls: config reloaded"); }
            catch (Exception e) { Plugin.Log.LogWarning("Config reload: " + e.Message); }
        }
        // A test throw's synthetic press is cancelled a frame after it was made.
        if (cancelNext != null)
        {
            // A failing cancel is swallowed and the slot is still cleared, so it is never retried.
            try { cancelNext.PrimaryInputCancel(default); } catch { }
            cancelNext = null;
        }
        if (cancelThrow != null) { cancelNext = cancelThrow; cancelThrow = null; }
        if (Input.GetKeyDown(Plugin.GiveKey.Value)) Give();
        if (Plugin.DebugOn) TestKeys();
        // Backwards, so RemoveAt never skips the next entry. A pending throw is removed before
        // Launch runs, so a launch that throws is logged and dropped, never retried.
        for (int i = pending.Count - 1; i >= 0; i--)
        {
            var p = pending[i];
            p.left -= Time.deltaTime;
            if (p.left > 0f) continue;
            pending.RemoveAt(i);
            try { Launch(p); }
            catch (Exception e) { Plugin.Log.LogError("Steel ball launch: " + e); }
        }
        // Backwards for the same reason. A flight whose update throws leaves alive false, so it is
        // ended and removed instead of failing again every frame.
        for (int i = flights.Count - 1; i >= 0; i--)
        {
            bool alive = false;
            try { alive = UpdateFlight(flights[i]); }
            catch (Exception e) { Plugin.Log.LogError("Steel ball flight: " + e); }
            if (!alive) { End(flights[i]); flights.RemoveAt(i); }
        }
    }

    // Hand auras are cleaned up once every Update has run.
    private void LateUpdate()
    {
        // LateUpdate runs after every Update of the frame, so nothing reads the auras after they
        // are cleaned.
        try { HandRig.CleanAuras(); }
        catch (Exception e) { Plugin.Log.LogError("Steel ball auras: " + e); }
    }

    private void TestKeys()
    {
        var m = Player.LocalPlayer != null && Player.LocalPlayer.Holding != null
            ? Player.LocalPlayer.Holding.HeldItem as Melee : null;
        if (!SteelBallItem.Is(m)) m = null;
        if (Input.GetKeyDown(KeyCode.F5))
        {
            ForceChargeHeld = !ForceChargeHeld;
            Plugin.Log.LogInfo("Steel balls test: charge held " + ForceChargeHeld);
        }
        if (m == null)
        {
            if (Input.GetKeyDown(KeyCode.F10)) Plugin.Log.LogInfo("Steel balls report: not holding the balls");
            return;
        }
        bool golden = Input.GetKeyDown(KeyCode.F11);
        if (Input.GetKeyDown(KeyCode.F6) || golden) TestThrow(m, golden);
        if (Input.GetKeyDown(KeyCode.F10)) Report(m);
    }

    // A golden test throw counts as charged until this time.
    private static float forceChargeUntil;
    // The test throw's press, cancelled on a later frame.
    private static Melee cancelThrow;
    private Melee cancelNext;
    private FileSystemWatcher watcher;
    private volatile bool configChanged;
    private float lastReload;

    // Synthetic left-click through the weapon's own input; a golden one holds the
    // charge for a moment.
    internal static void TestThrow(Melee m, bool golden)
    {
        // Keeps ChargeHeld true for 0.3 s so the synthetic press reads as charged.
        if (golden) forceChargeUntil = Time.time + 0.3f;
        m.PrimaryInput(default);
        cancelThrow = m;
        Plugin.Log.LogInfo("Steel balls test: throw" + (golden ? " (Golden Spin)" : ""));
    }

    internal void LogFlights()
    {
        var cam = Plugin.ViewCam;
        var sb = new System.Text.StringBuilder($"Steel balls flights: {flights.Count} flying, {pending.Count} pending");
        foreach (var f in flights)
        {
            Vector3 world = f.go != null ? f.go.transform.position : Vector3.zero;
            Vector3 local = cam != null ? cam.transform.InverseTransformPoint(world) : world;
            sb.AppendLine().Append($"  side {f.side} charged {f.charged} t {f.time:F2} cam-local ({local.x:F2},{local.y:F2},{local.z:F2}) speed {f.vel.magnitude:F1} target {(f.target != null ? f.target.name : "-")} returning {f.returning} bounces {f.bounces} hits {f.hit.Count}");
        }
        Plugin.Log.LogInfo(sb.ToString());
    }

    // Width over height of the ball's on-screen box; 0 without a camera or a mesh.
    private static float ScreenAspect(Camera cam, MeshRenderer ball)
    {
        if (cam == null) return 0f;
        var filter = ball.GetComponent<MeshFilter>();
        if (filter == null || filter.sharedMesh == null) return 0f;
        float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
        foreach (var v in filter.sharedMesh.vertices)
        {
            Vector3 s = cam.WorldToScreenPoint(ball.transform.TransformPoint(v));
            minX = Mathf.Min(minX, s.x);
            maxX = Mathf.Max(maxX, s.x);
            minY = Mathf.Min(minY, s.y);
            maxY = Mathf.Max(maxY, s.y);
        }
        // The floor keeps a flat on-screen box from dividing by zero.
        return (maxX - minX) / Mathf.Max(0.001f, maxY - minY);
    }

    internal static void Report(Melee m)
    {
        var holder = m.Holder;
        var cam = holder.CurCam != null ? holder.CurCam : Camera.main;
        var sb = new System.Text.StringBuilder($"Steel balls report: cam {(cam != null ? cam.name : "-")} fov {(cam != null ? cam.fieldOfView : 0f):F0}");
        var hands = SteelBallItem.hands(m);
        for (int side = 0; side < 2; side++)
        {
            var hand = hands[side];
            var ball = SteelBallItem.HeldBall(m, side);
            if (hand == null || ball == null) { sb.AppendLine().Append($"  side {side}: missing"); continue; }
            // Side 0 is the right hand (its bones start with r_). A positive dot means the palm
            // faces the camera.
            var palm = hand.rotation * (side == 0 ? Vector3.back : Vector3.forward);
            Vector3 toCam = cam != null ? (cam.transform.position - ball.transform.position).normalized : Vector3.zero;
            Vector3 c = cam != null ? cam.transform.InverseTransformPoint(hand.position) : hand.position;
            Vector3 w = cam != null ? cam.transform.InverseTransformPoint(ball.transform.position) : ball.transform.position;
            Vector3 vp = cam != null ? cam.WorldToViewportPoint(ball.transform.position) : Vector3.zero;
            var bm = ball.sharedMaterial;
            sb.AppendLine().Append($"  side {side}: hand cam-local ({c.x:F3},{c.y:F3},{c.z:F3}) ball ({w.x:F3},{w.y:F3},{w.z:F3}) viewport ({vp.x:F2},{vp.y:F2},{vp.z:F2})")
              .Append($" palm.toCam {Vector3.Dot(palm, toCam):F2} handScale {hand.lossyScale.x:F4} ballSize {ball.bounds.size.x:F3}")
              .Append($" ballLossy ({ball.transform.lossyScale.x:F4},{ball.transform.lossyScale.y:F4},{ball.transform.lossyScale.z:F4}) handLossy ({hand.lossyScale.x:F4},{hand.lossyScale.y:F4},{hand.lossyScale.z:F4})")
              .Append($" onScreen w/h {ScreenAspect(cam, ball):F2} offAxis {(cam != null ? Vector3.Angle(cam.transform.forward, ball.transform.position - cam.transform.position) : 0):F0}deg")
              .Append($" enabled {ball.enabled} visible {ball.isVisible} layer {LayerMask.LayerToName(ball.gameObject.layer)}")
              .Append(" mat " + (bm != null ? bm.name : "-") + " colors " + (bm != null && bm.HasProperty("_Colors") && bm.GetTexture("_Colors") != null ? bm.GetTexture("_Colors").name : "-"));
            // Each fingertip's distance from the ball and its viewport spot.
            string prefix = side == 0 ? "r_" : "l_";
            foreach (string finger in new[] { "index", "middle", "ring", "pinky", "thumb" })
            {
                var tip = hand.Find($"{prefix}{finger}_low/{prefix}{finger}_mid/{prefix}{finger}_tip/{prefix}{finger}_tip_end");
                if (tip == null) continue;
                Vector3 tipOnScreen = cam != null ? cam.WorldToViewportPoint(tip.position) : default;
                sb.Append($" {finger} {Vector3.Distance(tip.position, ball.transform.position):F3}@({tipOnScreen.x:F2},{tipOnScreen.y:F2})");
            }
        }
        // Every camera and whether it renders the ball's layer.
        var ballForLayer = SteelBallItem.HeldBall(m, 0);
        int ballLayer = ballForLayer != null ? ballForLayer.gameObject.layer : 0;
        foreach (var cg in Camera.allCameras)
        {
            // Tests the ball's layer bit in the camera's culling mask; with no held ball, layer 0
            // is tested.
            bool sees = (cg.cullingMask & (1 << ballLayer)) != 0;
            sb.AppendLine().Append($"  camera {cg.name} depth {cg.depth} fov {cg.fieldOfView:F0} enabled {cg.enabled} seesBall {sees}");
        }
        Plugin.Log.LogInfo(sb.ToString());
    }

    internal static void Give()
    {
        var local = Player.LocalPlayer;
        if (local == null || Server.Instance == null || SteelBallItem.Template == null) return;
        var t = local.CamObject;
        Server.Instance.BuyItem(SteelBallItem.Id, local, local.Holding.HeldItem, t.position + t.forward * 0.5f, t.rotation, true);
        Plugin.Log.LogInfo("Steel balls: asked the host for a pair");
    }

    private Vector3? HandSpot(Flight f)
    {
        var m = f.melee;
        if (m != null && m.Holder == f.holder && m.gameObject.activeInHierarchy)
        {
            var ball = SteelBallItem.HeldBall(m, f.side);
            if (ball != null) return ball.transform.position;
        }
        // With no ball shown in the hand (weapon stowed, dropped or passed on), the ball heads 0.3
        // m below the camera.
        if (f.holder != null && f.holder.CamObject != null) return f.holder.CamObject.position - Vector3.up * 0.3f;
        return null;
    }

    // One frame of a flight; false to clean up.
    private bool UpdateFlight(Flight f)
    {
        if (f.go == null) return false;
        float dt = Time.deltaTime;
        f.time += dt;
        Vector3 pos = f.go.transform.position;
        float speed = Speed(f.charged);

        if (f.returning)
        {
            var spot = HandSpot(f);
            if (spot == null) return false;
            Vector3 d = spot.Value - pos;
            // f.time counts from launch, not from the turnaround, so eight seconds in total ends
            // the flight even short of the hand.
            if (d.magnitude < 0.6f || f.time > 8f) return false;
            // The lerp factor is dt × 8, about 0.13 a frame at 60 fps, easing toward 1.2 times
            // throw speed.
            f.vel = Vector3.Lerp(f.vel, d.normalized * speed * 1.2f, dt * 8f);
            // Snaps onto the hand when this frame's step would overshoot. Example: 24 m/s at dt
            // 0.05 covers 1.2 m.
            if (d.magnitude < speed * 1.2f * dt) { f.go.transform.position = spot.Value; return false; }
        }
        else
        {
            // Bounce cooldown: flying straight, not steering back the way it came.
            if (f.homeDelay > 0f) f.homeDelay -= dt;
            if (Alive(f.target, out _, out _))
            {
                // Where the target is, not where the throw thought it was.
                Vector3 aim = f.target.TransformPoint(f.aimLocal);
                if (f.hasLast && dt > 0f)
                    f.targetVel = Vector3.Lerp(f.targetVel, (aim - f.lastSpot) / dt, 0.35f);
                else f.targetVel = Vector3.zero;
                f.lastSpot = aim;
                f.hasLast = true;
                // Lead the target: it covers ground while the ball is in the air.
                float dist = (aim - pos).magnitude;
                // Lead is the target's estimated speed times the ball's time to reach it. Example:
                // 3 m/s, 10 m away, ball at 20 m/s gives 0.5 s and 1.5 m of lead. Lead never
                // exceeds 6 m.
                aim += Vector3.ClampMagnitude(f.targetVel * (dist / speed), 6f);

                // Turns harder the closer it is: wide early, snapping on at the end.
                float turn = Mathf.Lerp(40f, 10f, Mathf.Clamp01(dist / 14f)) * Plugin.TrackTurn.Value;
                if (f.homeDelay <= 0f) f.vel = Vector3.RotateTowards(f.vel, (aim - pos).normalized * speed, dt * turn, dt * speed * 4f);
            }
            else
            {
                f.target = null;
                // Lost target: look for a new one every 0.06 s once clear of a wall.
                f.scanTimer -= dt;
                if (f.scanTimer <= 0f && f.homeDelay <= 0f)
                {
                    f.scanTimer = 0.06f;
                    Acquire(f, pos);
                }
            }
            // Past its reach in time, the ball turns for home.
            float maxTime = (f.target != null ? 1.6f : 1f) * Plugin.ThrowRange.Value / speed;
            if (f.time > maxTime) f.returning = true;
        }

        Vector3 from = pos, step = f.vel * dt;
        // The ray reaches 0.06 m past this frame's travel, so a surface just beyond the step still
        // bounces the ball. A returning ball never bounces and passes through walls.
        if (!f.returning && Physics.Raycast(pos, step.normalized, out var wall, step.magnitude + 0.06f, WallMask, QueryTriggerInteraction.Ignore))
        {
            f.vel = Vector3.Reflect(f.vel, wall.normal) * 0.85f;
            // Restarting 0.07 m off the surface keeps next frame's ray from starting inside the
            // wall. The bounce keeps 85% of the speed.
            pos = wall.point + wall.normal * 0.07f;
            if (++f.bounces > 2) f.returning = true;   // two bounces, then for home
            f.homeDelay = 0.12f;   // fly straight out, don't steer back into the wall
            f.hasLast = false;
            Fx.BurstAt(wall.point + wall.normal * 0.05f, f.charged ? 0.4f : 0.24f, f.charged);
            Fx.WaveAt(wall.point + wall.normal * 0.05f, f.charged ? 0.65f : 0.4f, f.charged ? Fx.Gold : Fx.Pale);
            Fx.PlayBounce(wall.point, 0.6f);
        }
        else pos += step;

        f.go.transform.position = pos;
        // The ball grows from its held size to its thrown size over the first 0.2 s.
        f.go.transform.localScale = Vector3.one * Mathf.Lerp(f.startScale, f.scale, Mathf.Clamp01(f.time / 0.2f));
        f.angle += (f.charged ? 2600f : 1600f) * dt;
        // LookRotation needs a nonzero vector, so the rotation holds while the ball is almost
        // still.
        if (f.vel.sqrMagnitude > 1e-4f)
            f.go.transform.rotation = Quaternion.LookRotation(f.vel) * Quaternion.Euler(0, 0, f.angle);

        // Moonlight trail: faint motes, warmer when charged. Small rolling dashes, not rings.
        f.trailTimer -= dt;
        if (f.trailTimer <= 0f)
        {
            f.trailTimer = f.charged ? 0.03f : 0.05f;
            var c = f.charged ? Fx.Gold : new Color(Fx.Pale.r, Fx.Pale.g, Fx.Pale.b, 0.7f);
            var tr = Fx.Spawn("fx_lines", pos, f.charged ? 0.36f : 0.22f, 24f, f.charged ? 0.25f : 0.16f, c);
            tr.endScale = 1.6f;
            tr.roll = UnityEngine.Random.Range(0f, 360f);
            tr.rollSpeed = -900f;
        }
        // A charged ball gives off golden sparks as it flies.
        if (f.charged)
        {
            f.sparkTimer -= dt;
            if (f.sparkTimer <= 0f)
            {
                f.sparkTimer = 0.07f;
                var sp = Fx.Spawn("fx_spark", pos, 0.05f, 12f, 0.3f, Fx.Gold);
                // Sparks fly out sideways from the path at 3 m/s, drifting back by a tenth of the
                // ball's velocity.
                sp.velocity = Vector3.Cross(f.vel.normalized, UnityEngine.Random.onUnitSphere).normalized * 3f - f.vel * 0.1f;
                sp.drag = 3f;
            }
        }

        // Turnaround: targets hit on the way out can be struck again on the way home.
        if (f.returning && !f.returnPass) { f.returnPass = true; f.hit.Clear(); }
        // Across every collider the flight passed, not just where it ends: outpacing
        // the target would otherwise dodge the throw.
        HitAlong(f, from, pos);
        return true;
    }

    // Capsule along this frame's path covering players, items and NPCs; effects land
    // at the closest point of each collider.
    private void HitAlong(Flight f, Vector3 from, Vector3 to)
    {
        float radius = HitRadius(f.charged);
        int n = Physics.OverlapCapsuleNonAlloc(from, to, radius, overlap, HitMask, QueryTriggerInteraction.Collide);
        Vector3 dir = f.vel.normalized;
        for (int i = 0; i < n; i++)
        {
            var col = overlap[i];
            // Effects land on the collider at the point closest to where this frame's path began.
            Vector3 point = col.ClosestPoint(from);
            var who = PlayerManager.GetPlayerFromBodyPart(col.transform);
            if (who != null)
            {
                // The thrower is never struck by their own ball.
                if (who != f.holder && !who.Dying.IsDead) Struck(f, who, null, col.transform, point);
            }
            else if (col.CompareTag("NPC") || (col.attachedRigidbody != null && col.attachedRigidbody.CompareTag("NPC")))
            {
                // NPCs get the hit effects, once per flight pass.
                var npc = col.GetComponentInParent<NPC>();
                // NPCs without an NPC component are keyed by the collider's transform.
                if (f.hit.Add(npc != null ? npc : (UnityEngine.Object)col.transform))
                {
                    LastNpcHit = Time.time;
                    DazedUtils.PlayDeadPlayerHitEffects(point, dir, Damage(f), f.holder, true);
                    Fx.PlayBounce(point, 0.8f);
                }
            }
            else
            {
                var it = ItemManager.Get(col);
                // Held items and the balls' own weapon are skipped.
                if (it != null && it != f.melee && it.Holder == null) Struck(f, null, it, col.transform, point);
            }
        }
        // The locked target, struck when the path passes close to its spot.
        if (f.target != null && Alive(f.target, out var tp, out var ti))
        {
            Vector3 c = f.target.TransformPoint(f.aimLocal);
            // The locked target gets 0.1 m of extra reach over the capsule radius.
            if (SegmentDistance(from, to, c) < radius + 0.1f) Struck(f, tp, ti, f.target, c);
        }
    }

    private static float SegmentDistance(Vector3 a, Vector3 b, Vector3 p)
    {
        Vector3 ab = b - a;
        // t is clamped to the segment, and a zero-length frame (a stalled ball) measures to its
        // start point.
        float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(1e-8f, ab.sqrMagnitude));
        return (a + ab * t - p).magnitude;
    }

    private void Struck(Flight f, Player player, Item item, Transform part, Vector3 point)
    {
        // One hit per target per pass; the set is cleared at the turnaround. A repeat returns
        // before any damage or effects.
        if (!f.hit.Add(player != null ? (UnityEngine.Object)player : item)) return;
        Vector3 dir = f.vel.normalized;
        // Every client shows the effects and the spin, but only the thrower's client deals damage.
        if (f.local && f.holder != null)
        {
            int damage = Damage(f);
            Vector3 push = dir * (f.charged ? 12f : 6f);
            // Only the thrower's client deals the damage.
            if (player != null) player.Vitals.LocalHit(point, dir, f.holder, damage, true, push * 50f, false, false);
            else item.LocalHit(part, point, dir, f.holder, damage, false, push, false, false, false);
        }
        if (f.charged) StartSpin(f, player, item as Creature, part);
        Fx.BurstAt(point, f.charged ? 0.8f : 0.45f, f.charged);
        Fx.WaveAt(point, f.charged ? 1.1f : 0.65f, f.charged ? Fx.Gold : Fx.Pale);
        if (f.charged) Fx.GoldenAt(point, 0.95f, 0.6f);
        Fx.PlayBounce(point, 0.8f);
        // Hitting the locked target frees the lock; a normal ball then turns home unless
        // Pierce is on, a charged one flies on.
        if (f.target != null && (player != null
            ? f.target == player.NetworkObject.transform
            : item != null && item.NetworkObject != null && f.target == item.NetworkObject.transform))
        {
            f.target = null;
            // Even with Pierce off, a charged ball keeps flying after hitting its target.
            f.returning = !f.charged && !Plugin.Pierce.Value;
        }
    }

    // Configured damage plus the Sharpness bonus, doubled for a charged throw.
    private static int Damage(Flight f) =>
        WithSharpness(f.charged ? Plugin.ChargedDamage.Value : Plugin.ThrowDamage.Value, f.melee, f.charged ? 2f : 1f);

    // The Sharpness bonus over level 0 at the given level, capped at the top rung.
    private static int Bonus(Melee m, int level)
    {
        var upgrades = m != null ? ladder(m) : null;
        if (upgrades == null || upgrades.Length == 0 || level <= 0) return 0;
        // Levels past the ladder use the top rung. Example: rung damages 10, 14, 20 at level 5
        // give 20 − 10 = 10.
        int step = Mathf.Min(level, upgrades.Length - 1);
        return Mathf.Max(0, upgrades[step].Damage - upgrades[0].Damage);
    }

    // Clamped so stacked bonuses cannot overflow an int.
    private static int Capped(long v) => (int)Math.Min(v, 1000000000L);

    // Base damage plus a share of the Sharpness bonus; level -1 reads the weapon's own.
    internal static int WithSharpness(int baseDamage, Melee m, float share, int level = -1)
        => Capped(baseDamage + (long)(Bonus(m, level < 0 && m != null ? m.SharpnessIndex : level) * share));

    // A second strike on a spinning victim stacks onto the same counter instead of
    // starting a second loop.
    private readonly Dictionary<UnityEngine.Object, Spin> spins = new Dictionary<UnityEngine.Object, Spin>();

    private class Spin
    {
        public int stacks = 1;
    }

    // Golden Spin: a halo and a turning gold ring on the victim, dealing a tick of
    // damage every half second per stack until it falls.
    private IEnumerator GoldenSpin(UnityEngine.Object key, Spin s, Player thrower, bool local,
        Melee balls, Player player, Creature creature, Transform part)
    {
        Vector3 Center() => player != null ? PlayerCenter(player) : CreatureSpot(creature);
        bool Standing() => player != null ? !player.Dying.IsDead : creature != null && !creature.IsDead;

        // Creatures get a ring 1.1 times their collider's size, clamped to 0.6 to 3; players
        // always get 1.
        float pad = part != null && part.TryGetComponent<Collider>(out var col) && creature != null
            ? Mathf.Clamp(col.bounds.size.magnitude * 1.1f, 0.6f, 3f) : 1f;
        var halo = Fx.Spawn("fx_halo", Center(), pad, 1f, 0f, new Color(1f, 1f, 1f, 0.45f));
        var ring = Fx.Spawn("fx_lines", Center(), pad * 1.1f, 20f, 0f, Fx.Gold);
        ring.rollSpeed = -720f;
        float tick = 0.5f;
        // Ends when the victim dies or its object is destroyed.
        while (Standing())
        {
            Vector3 c = Center();
            if (halo != null) halo.transform.position = c;
            if (ring != null) ring.transform.position = c;
            tick -= Time.deltaTime;
            if (tick <= 0f)
            {
                tick = 0.5f;
                // Example: tick 8, bonus 10 at half share gives 13 per stack, so three stacks deal
                // 39 every half second.
                int dmg = Capped(WithSharpness(Plugin.GoldenSpinTick.Value, balls, 0.5f) * (long)s.stacks);
                if (local && thrower != null)
                {
                    if (player != null) player.Vitals.LocalHit(c, Vector3.up, thrower, dmg, true, Vector3.zero, false, false);
                    else creature.LocalHit(part != null ? part : creature.transform, c, Vector3.up, thrower, dmg, false, default, false, false, false);
                }
                Fx.Sparks(c, 4, 2f);
                Fx.WaveAt(c, pad * 1.1f, Fx.Gold);
            }
            yield return null;
        }
        if (halo != null) UnityEngine.Object.Destroy(halo.gameObject);
        if (ring != null) UnityEngine.Object.Destroy(ring.gameObject);
        // Once removed, the next charged strike starts a fresh spin.
        spins.Remove(key);
    }

    private void StartSpin(Flight f, Player player, Creature creature, Transform part)
    {
        // Players only spin with friendly fire on; a repeat hit adds a stack.
        UnityEngine.Object target = player != null ? (UnityEngine.Object)player : creature;
        // Creatures always spin; players spin only with friendly fire on.
        if (target == null || (player != null && !FriendlyFire())) return;
        // A repeat strike only adds a stack; the running loop picks up the new count at its next
        // tick.
        if (spins.TryGetValue(target, out var s)) { s.stacks++; return; }
        s = new Spin();
        spins[target] = s;
        StartCoroutine(GoldenSpin(target, s, f.holder, f.local, f.melee, player, creature, part));
    }

    private void End(Flight f)
    {
        if (f.aura != null) UnityEngine.Object.Destroy(f.aura.gameObject);
        if (f.halo != null) UnityEngine.Object.Destroy(f.halo.gameObject);
        if (f.go != null) UnityEngine.Object.Destroy(f.go);
    }

    private class Flight
    {
        public Melee melee;
        public Player holder;
        public int side;
        public bool charged, local;
        public GameObject go;
        public MeshRenderer renderer;
        public Vector3 vel;
        public Transform target;
        public Vector3 aimLocal;   // aim point in the target's own frame: follows it wherever it walks
        public float time, trailTimer, sparkTimer, angle, startScale, scale;
        public int bounces;           // walls touched; a third sends it straight home
        public bool returning;
        public bool returnPass;       // the turnaround's hit-list reset has run
        public Vector3 lastSpot, targetVel;
        public bool hasLast;
        public float homeDelay;       // no steering while fresh off a wall
        public float scanTimer;       // time to the next target scan
        public FxSprite aura, halo;
        public readonly HashSet<UnityEngine.Object> hit = new HashSet<UnityEngine.Object>();
    }

    private class Pending
    {
        public Melee melee;
        public int side;
        public bool charged;
        public Transform target;
        public Vector3 point;
        public float left;
    }

    /// <summary>
    /// These are looked up once, by the game's private field names.
    /// </summary>
    private static readonly AccessTools.FieldRef<CreatureManager, List<Creature>> aliveCreatures =
        AccessTools.FieldRefAccess<CreatureManager, List<Creature>>("_aliveCreatures");
    private static readonly AccessTools.FieldRef<Item, Collider> pickUpCollider =
        AccessTools.FieldRefAccess<Item, Collider>("_pickUpCollider");
    private static readonly AccessTools.FieldRef<Melee, SharpnessUpgrade[]> ladder =
        AccessTools.FieldRefAccess<Melee, SharpnessUpgrade[]>("_sharpnessUpgrades");

    // Time of the last NPC hit.
    internal static float LastNpcHit = -1f;
    /// <summary>
    /// Shared by every overlap query here; each query overwrites it.
    /// </summary>
    private readonly Collider[] overlap = new Collider[256];
    // Creatures already visited in one EachTarget pass.
    private readonly HashSet<Transform> seen = new HashSet<Transform>();
    private readonly List<Flight> flights = new List<Flight>();
    private readonly List<Pending> pending = new List<Pending>();
}
