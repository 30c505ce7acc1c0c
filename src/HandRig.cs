/*
 * Poses the two first-person hands of a held steel ball item each frame, after the melee tool's
 * LateUpdate. Each frame it recovers the animation's base pose, adds a presentation offset,
 * keyframed throw, inspect and dip motions, curls the fingers around a virtual ball, then places,
 * spins and scales the held ball mesh. Per-tool timers live in a weak table keyed by the Melee.
 * Base and last-written poses are kept per hand Transform, so the rig can tell whether the
 * animation wrote a fresh pose since its own last write. The Harmony postfix on Melee.LateUpdate
 * is what calls Apply.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ZalraFen
{
    internal static class HandRig
    {
        /// <summary>
        /// Seconds the inspect motion runs, equal to the last InspectKeys time; inspectT goes back
        /// to -1 once it passes this.
        /// </summary>
        private const float InspectLen = 2.4f;
        // How far past its end the tip bone is measured, in hand units.
        private const float TipPast = 0.25f;

        /// <summary>
        /// Per-Melee motion state, with arrays indexed by side: 0 is the hand whose bones start
        /// with "r_", 1 the "l_" hand.
        /// </summary>
        private class State
        {
            /// <summary>
            /// Seconds since StartThrow, or -1 when that side is not throwing.
            /// </summary>
            public readonly float[] throwT = { -1f, -1f };
            public readonly bool[] charged = new bool[2];
            /// <summary>
            /// 1 means the fingers are closed on the ball and 0 means fully open; Apply eases
            /// between them.
            /// </summary>
            public readonly float[] grip = { 1f, 1f };
            /// <summary>
            /// Accumulated spin in degrees, taken modulo 360 when applied.
            /// </summary>
            public readonly float[] spin = new float[2];
            /// <summary>
            /// Seconds into the inspect motion, or -1 when not inspecting.
            /// </summary>
            public float inspectT = -1f;
            /// <summary>
            /// Last frame's clip state, so the inspect timer restarts only on the frame the clip
            /// starts playing.
            /// </summary>
            public bool wasInspecting;
        }

        /// <summary>
        /// The weak table ties each State's lifetime to its Melee without keeping the Melee alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Melee, State> states = new ConditionalWeakTable<Melee, State>();
        private static State Get(Melee m) => states.GetValue(m, _ => new State());

        /// <summary>
        /// Bone chains per hand, built once by Chains and cleared wholesale when it grows past 64
        /// entries.
        /// </summary>
        private static readonly Dictionary<Transform, Transform[][]> chains
            = new Dictionary<Transform, Transform[][]>();

        // Each hand's pose as the animation last left it, and what this rig last wrote there.
        private static readonly Dictionary<Transform, (Vector3, Quaternion)> baseHand
            = new Dictionary<Transform, (Vector3, Quaternion)>();

        private static readonly Dictionary<Transform, (Vector3, Quaternion)> lastHand
            = new Dictionary<Transform, (Vector3, Quaternion)>();

        /// <summary>
        /// The aura effect currently shown for each ball renderer; Aura and CleanAuras remove
        /// entries.
        /// </summary>
        private static readonly Dictionary<MeshRenderer, FxSprite> auras
            = new Dictionary<MeshRenderer, FxSprite>();

        // Thumb first.
        private static readonly string[] Fingers = { "thumb", "index", "middle", "ring", "pinky" };

        // Time through the throw, the hand's offset in camera space, pitch and roll.
        private static readonly (float,Vector3,float,float)[] Keys =
        {
            (0f,    new Vector3(0f,     0f,     0f),     0f,   0f),
            (0.08f, new Vector3(0.03f,  0.02f,  0f),    -20f, 12f),
            (0.16f, new Vector3(0.07f,  0.08f, -0.05f), -60f, 40f),
            (0.21f, new Vector3(0.01f,  0.09f,  0.08f), -15f, 20f),
            (0.27f, new Vector3(-0.05f, 0f,     0.22f),  50f,-10f),
            (0.38f, new Vector3(-0.07f,-0.07f,  0.14f),  35f,-20f),
            (0.62f, new Vector3(0f,     0f,     0f),     0f,   0f),
        };

        // Time through the inspect, the hand's offset in camera space, and how far the palm turns up.
        private static readonly (float,Vector3,float)[] InspectKeys =
        {
            (0f,    new Vector3(0f, 0f, 0f), 0f),
            (0.35f, new Vector3(-0.07f,  0.13f, 0.10f), 1f),
            (1.20f, new Vector3(-0.08f,  0.15f, 0.11f), 1f),
            (1.90f, new Vector3(-0.06f,  0.13f, 0.10f), 1f),
            (2.40f, new Vector3(0f, 0f, 0f), 0f),
        };

        /// <summary>
        /// Reports the pose the animation last left on this hand. With no entry it returns false,
        /// and pos and rot hold the tuple's default values.
        /// </summary>
        public static bool TryBase(Transform hand, out Vector3 pos, out Quaternion rot)
        {
            bool has = baseHand.TryGetValue(hand, out var p);
            pos = p.Item1; rot = p.Item2; return has;
        }

        /// <summary>
        /// Charged throws play 1.25 times slower, so a charged throw lasts 0.62 × 1.25 = 0.775 s
        /// instead of 0.62 s.
        /// </summary>
        private static float TimeScale(bool charged) => charged ? 1.25f : 1f;

        /// <summary>
        /// Release moment in seconds. If ReleaseAt were 0.2, a charged throw would release at 0.25
        /// s.
        /// </summary>
        public static float ReleaseTime(bool charged) => Plugin.ReleaseAt.Value * TimeScale(charged);

        /// <summary>
        /// True from StartThrow until Apply sees the scaled time pass the last key.
        /// </summary>
        public static bool Throwing(Melee m, int side) => Get(m).throwT[side] >= 0f;

        /// <summary>
        /// Restarts the timer even mid-throw; the charged flag is fixed for the whole throw.
        /// </summary>
        public static void StartThrow(Melee m, int side, bool charged)
        {
            var st = Get(m);
            st.throwT[side] = 0f;
            st.charged[side] = charged;
        }

        /// <summary>
        /// Uniform Catmull-Rom segment from p1 at u = 0 to p2 at u = 1, with p0 and p3 shaping the
        /// tangents. Substituting u = 1 cancels p0 and p3 and leaves p2.
        /// </summary>
        private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float u)
        {
            float u2 = u * u, u3 = u2 * u;
            return 0.5f * (2f * p1 + (p2 - p0) * u + (2f * p0 - 5f * p1 + 4f * p2 - p3) * u2 + (3f * p1 - p0 - 3f * p2 + p3) * u3);
        }

        /// <summary>
        /// Scalar form, run through the vector version on the x component only.
        /// </summary>
        private static float CatmullRom(float p0, float p1, float p2, float p3, float u)
            => CatmullRom(new Vector3(p0, 0, 0), new Vector3(p1, 0, 0), new Vector3(p2, 0, 0), new Vector3(p3, 0, 0), u).x;

        /// <summary>
        /// Finds the first key at or after t and splines from the previous key to it. Neighbours
        /// past either end are clamped, so the end keys repeat. Example: t = 0.1 stops at i = 2
        /// (0.16), with k1 at 0.08, so u = 0.02 / 0.08 = 0.25, k0 = Keys[0] and k3 = Keys[3]. A t
        /// past 0.62 gives the zero pose.
        /// </summary>
        private static void Sample(float t, out Vector3 off, out float pitch, out float roll)
        {
            int n = Keys.Length;
            for (int i = 1; i < n; i++)
            {
                if (t <= Keys[i].Item1)
                {
                    var k0 = Keys[Mathf.Max(0, i - 2)];
                    var k1 = Keys[i - 1];
                    var k2 = Keys[i];
                    var k3 = Keys[Mathf.Min(n - 1, i + 1)];
                    float u = (t - k1.Item1) / (k2.Item1 - k1.Item1);
                    off   = CatmullRom(k0.Item2, k1.Item2, k2.Item2, k3.Item2, u);
                    pitch = CatmullRom(k0.Item3, k1.Item3, k2.Item3, k3.Item3, u);
                    roll  = CatmullRom(k0.Item4, k1.Item4, k2.Item4, k3.Item4, u);
                    return;
                }
            }
            off = Vector3.zero; pitch = roll = 0f;
        }

        /// <summary>
        /// Moves linearly between neighbouring keys, with SmoothStep easing inside each segment, so
        /// the hand slows into and out of every key. Example: t = 0.175 is halfway into the first
        /// segment; SmoothStep(0.5) = 0.5 gives half of (-0.07, 0.13, 0.10) and up = 0.5.
        /// </summary>
        private static void SampleInspect(float t, out Vector3 off, out float up)
        {
            for (int i = 1; i < InspectKeys.Length; i++)
            {
                if (t <= InspectKeys[i].Item1)
                {
                    var a = InspectKeys[i - 1];
                    var b = InspectKeys[i];
                    float u = Mathf.SmoothStep(0f, 1f, (t - a.Item1) / (b.Item1 - a.Item1));
                    off = Vector3.Lerp(a.Item2, b.Item2, u);
                    up = Mathf.Lerp(a.Item3, b.Item3, u);
                    return;
                }
            }
            off = Vector3.zero; up = 0f;
        }

        /// <summary>
        /// Per frame, for each hand in this order: recover the base pose, add the inspect lift,
        /// Present, add the throw motion, add the dip, grip the fingers, record the written pose,
        /// then drive the ball. The order matters because each later step builds on the hand's
        /// current world pose.
        /// </summary>
        public static void Apply(Melee m)
        {
            Player holder = m.Holder;
            BallRunner runner = BallRunner.Instance;
            // Without a holder, runner or camera nothing is touched, and the hands keep the
            // animation's pose.
            if (holder == null || runner == null || holder.CamObject == null) return;
            Transform[] hands = SteelBallItem.hands(m);
            var st = Get(m);
            Transform cam = holder.CamObject;
            float dt = Time.deltaTime;
            // Charge input counts only for the local player's own hands.
            bool charging = holder.Owner.IsLocalClient && BallRunner.ChargeHeld();
            Animation clip = anim(m);
            bool inspectPlaying = clip != null && clip.IsPlaying("Inspect");
            // The timer starts on the clip's rising edge and then runs its full 2.4 s, even if the
            // clip stops sooner.
            if (inspectPlaying && !st.wasInspecting) st.inspectT = 0f;
            st.wasInspecting = inspectPlaying;
            // Advances the timer and expires it in one step; the assignment inside the condition
            // means the comparison uses the advanced value.
            if (st.inspectT >= 0f && (st.inspectT += dt) > InspectLen) st.inspectT = -1f;
            bool inspecting = st.inspectT >= 0f;

            for (int side = 0; side < 2 && side < hands.Length; side++)
            {
                var hand = hands[side];
                if (hand == null) continue;

                // With && binding tighter than ||, the base is restored in two cases. The first is
                // any inspect, when a base exists. The second is when the hand still sits exactly
                // where this rig left it, meaning the animation did not write it this frame.
                // Without the restore, the offsets added below would pile up frame after frame.
                if ((inspectPlaying || inspecting) && baseHand.ContainsKey(hand)
                    || lastHand.TryGetValue(hand, out var last)
                       && (hand.localPosition - last.Item1).sqrMagnitude < 1e-12f
                       && Quaternion.Angle(hand.localRotation, last.Item2) < 0.01f
                       && baseHand.ContainsKey(hand))
                {
                    var b = baseHand[hand];
                    hand.localPosition = b.Item1;
                    hand.localRotation = b.Item2;
                }
                else
                {
                    // The animation wrote a fresh pose, so it becomes the new base. A hand seen for
                    // the first time drops the poses of hands that are gone.
                    if (!baseHand.ContainsKey(hand))
                        foreach (var gone in new List<Transform>(baseHand.Keys))
                            if (gone == null) { baseHand.Remove(gone); lastHand.Remove(gone); }
                    // Stored before any rig offset, so it stays the animation's own pose.
                    baseHand[hand] = (hand.localPosition, hand.localRotation);
                }

                float palmUp = 0f;
                // Only side 0 lifts for the inspect; palmUp stays 0 for the other hand.
                if (inspecting && side == 0)
                {
                    SampleInspect(st.inspectT, out var lift, out palmUp);
                    hand.position += cam.rotation * lift;
                }
                Present(hand, side, cam, palmUp);

                bool winding = false;
                // The throw timer runs in real seconds; t below is rescaled into the unscaled key
                // times.
                if (st.throwT[side] >= 0f)
                {
                    st.throwT[side] += dt;
                    float t = st.throwT[side] / TimeScale(st.charged[side]);
                    if (t >= Keys[Keys.Length - 1].Item1)
                    {
                        // The finished throw adds no offset this frame, so the hand rests on its
                        // base pose.
                        st.throwT[side] = -1f;
                    }
                    else
                    {
                        Sample(t, out var off, out var pitch, out var roll);
                        if (st.charged[side])
                        {
                            // Charged throws swing wider on top of playing slower.
                            off *= 1.35f;
                            pitch *= 1.2f;
                            roll *= 1.2f;
                        }
                        // Mirrors the motion for side 1: sideways offset and roll flip, pitch does
                        // not.
                        if (side == 1)
                        {
                            off.x = -off.x;
                            roll = -roll;
                        }
                        hand.position += cam.rotation * off;
                        // Pitch is about the camera's right axis. The roll axis is then taken from
                        // the already-pitched hand so it follows the hand's length.
                        hand.rotation = Quaternion.AngleAxis(pitch, cam.right) * hand.rotation;
                        var handAxis = HandAlong(hand, side);
                        hand.rotation = Quaternion.AngleAxis(roll, handAxis) * hand.rotation;
                        // Comparing unscaled t with ReleaseAt equals comparing throwT with
                        // ReleaseTime. Example: charged with throwT = 0.2 gives t = 0.16.
                        winding = t < Plugin.ReleaseAt.Value;
                    }
                }

                // The idle hand dips while the other one throws.
                int other = 1 - side;
                // Dips only while this side is not throwing itself.
                if (st.throwT[other] >= 0f && st.throwT[side] < 0f)
                {
                    // Half a sine over the other hand's progress. An uncharged throw 0.31 s in
                    // gives 0.31 / 0.62 = 0.5 and sin(π/2) = 1, the full dip of (±0.02, -0.03,
                    // -0.03) in camera space.
                    float dip = Mathf.Sin(Mathf.Clamp01(st.throwT[other] / TimeScale(st.charged[other]) / Keys[Keys.Length - 1].Item1) * Mathf.PI);
                    hand.position += cam.rotation * (new Vector3(side == 0 ? -0.02f : 0.02f, -0.03f, -0.03f) * dip);
                }

                bool inFlight = runner.InFlight(m, side);
                // The step dt / 0.08 spans the whole 0–1 range in 0.08 s, so the fingers open in
                // 0.08 s while the ball flies and close again over 0.15 s.
                st.grip[side] = Mathf.MoveTowards(st.grip[side], inFlight ? 0f : 1f, dt / (inFlight ? 0.08f : 0.15f));

                float unit = Mathf.Max(1e-5f, hand.lossyScale.x);
                // Hand world scale 0.025 gives scale 1. Every size below is multiplied by it. The
                // Max above keeps the pivot's scale below, which divides by unit, finite.
                float scale = unit / 0.025f;
                // With the middle finger base found, along spans from the wrist to it. Otherwise
                // it falls back to 0.118 × scale along the hand's up.
                var middle = hand.Find(side == 0 ? "r_middle_low" : "l_middle_low");
                var along = middle != null ? middle.position - hand.position : hand.rotation * Vector3.up * (0.118f * scale);
                var palmN = PalmNormal(hand, side);
                // The ball centre is placed from along's length: PalmAlong of the way down the
                // hand, PalmOut out from the palm and PalmSide sideways, each as a fraction.
                var centre = hand.position + along * Plugin.PalmAlong.Value
                    + palmN * (along.magnitude * Plugin.PalmOut.Value)
                    + hand.rotation * Vector3.right * (along.magnitude * Plugin.PalmSide.Value);
                float held = Plugin.HeldSize.Value * 0.5f * scale;
                // With the palm turned fully up, the fingers reach 1.6 times the radius, so they
                // sit looser around the ball.
                float heldReach = Mathf.Lerp(held, held * 1.6f, palmUp);
                // The grip radius runs from 2.8 × held when open (grip 0) to heldReach when closed
                // (grip 1), plus clearance. Example: grip 0.5 and palmUp 0 gives 1.9 × held +
                // FingerClearance × scale.
                Grip(hand, side, centre, Mathf.Lerp(held * 2.8f, heldReach, st.grip[side]) + Plugin.FingerClearance.Value * scale, st.grip[side]);
                // Recorded after every write to the hand's own transform, so next frame's equality
                // test can tell this rig's pose from a fresh animation pose.
                lastHand[hand] = (hand.localPosition, hand.localRotation);

                var ball = SteelBallItem.HeldBall(m, side);
                if (ball == null) continue;
                // The held mesh is hidden while its ball is in flight.
                ball.enabled = !inFlight;
                // Spin speed in degrees per second, taken by priority: inspect (InspectSpin on
                // side 0, none on side 1), then winding up to release, then charging, then idle.
                float spinRate = inspecting ? (side == 0 ? Plugin.InspectSpin.Value : 0f)
                    : winding ? 2600f
                    : charging ? 1800f
                    : 240f;
                st.spin[side] += spinRate * dt;

                var pivot = ball.transform.parent;
                pivot.position = centre;
                var view = Plugin.ViewCam;
                // Without a view camera, both toBall and look use the holder's camera forward. up
                // is then zero and the pivot takes the hand's rotation.
                var toBall = view != null ? (centre - view.transform.position).normalized : cam.forward;
                var look = view != null ? view.transform.forward : cam.forward;
                // The view direction with its part along the line to the ball removed. It is zero
                // when looking straight at the ball, hence the fallback below.
                var up = look - toBall * Vector3.Dot(look, toBall);
                // The cosine between the view and the line to the ball, kept within 0.5 to 1. A
                // ball far off-centre is flattened along the pivot's z axis, to at most half.
                // Remote holders get no squash.
                float squash = holder.Owner.IsLocalClient ? Mathf.Clamp(Vector3.Dot(look, toBall), 0.5f, 1f) : 1f;
                // The pivot's z axis follows the view direction's part perpendicular to the ball
                // line, and its y axis follows that line, so the squash on local z acts across the
                // line of sight.
                pivot.rotation = up.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(up, toBall) : hand.rotation;
                // The scale is divided by unit, the hand's world x scale.
                pivot.localScale = new Vector3(1f, 1f, squash) / unit;

                // The spin is about the hand's local forward, the axis PalmNormal uses, so the
                // ball turns around the palm's normal.
                ball.transform.rotation = hand.rotation * Quaternion.AngleAxis(st.spin[side] % 360f, Vector3.forward);
                // Sized so the mesh spans HeldSize × scale, given its native size MeshSize.
                ball.transform.localScale = Vector3.one * (Plugin.HeldSize.Value * scale / BallRunner.MeshSize);
                ball.sharedMaterial = SteelBallItem.BallMaterial;
                // The aura shows while charging, or on side 0 during an inspect, and never while
                // the ball is in flight.
                Aura(ball, (charging || inspecting && side == 0) && !inFlight);
            }
        }

        /// <summary>
        /// Unit direction from the wrist to the middle finger base, falling back to the hand's up
        /// axis. Present and the throw roll use it as the axis of the hand's length.
        /// </summary>
        private static Vector3 HandAlong(Transform hand, int side)
        {
            var middle = hand.Find(side == 0 ? "r_middle_low" : "l_middle_low");
            return middle != null ? (middle.position - hand.position).normalized : hand.rotation * Vector3.up;
        }

        /// <summary>
        /// Shifts the hand by the configured offset, mirrored for side 1. It then rolls the hand
        /// about its length so the palm turns toward a target by the fraction PalmTurn. The target
        /// is outward and slightly up, and swings to camera up as palmUp reaches 1. Both directions
        /// are projected into the plane across the hand, so only the roll changes. Nearly
        /// degenerate projections skip the turn.
        /// </summary>
        private static void Present(Transform hand, int side, Transform cam, float palmUp = 0f)
        {
            var offset = Plugin.HandOffset.Value;
            if (side == 1) offset.x = -offset.x;
            hand.position += cam.rotation * offset;
            float turn = Plugin.PalmTurn.Value;
            if (turn <= 0f) return;
            var face = Vector3.Slerp(((side == 0 ? -cam.right : cam.right) + cam.up * 0.25f).normalized, cam.up, palmUp);
            var along = HandAlong(hand, side);
            var from = Vector3.ProjectOnPlane(PalmNormal(hand, side), along);
            var to = Vector3.ProjectOnPlane(face, along);
            if (from.sqrMagnitude < 1e-6f || to.sqrMagnitude < 1e-6f) return;
            hand.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(from, to, along) * turn, along) * hand.rotation;
        }

        /// <summary>
        /// Local rest rotation per finger bone name. Grip writes these back every frame so the curl
        /// never builds on the last frame's curl. Bones missing from the table keep their current
        /// rotation.
        /// </summary>
        private static readonly Dictionary<string, Quaternion> Rest = new()
        {
            ["r_thumb_low"]  = new Quaternion(-0.2609f, 0.1618f, -0.3555f, 0.8828f),
            ["r_thumb_mid"]  = new Quaternion( 0.1062f,-0.1121f,  0.2289f, 0.9611f),
            ["r_thumb_tip"]  = new Quaternion(-0.0008f, 0.0115f,  0.0737f, 0.9972f),
            ["r_index_low"]  = new Quaternion(-0.0298f, 0.0790f, -0.0373f, 0.9957f),
            ["r_index_mid"]  = new Quaternion(-0.1732f,-0.0010f,  0.0212f, 0.9847f),
            ["r_index_tip"]  = new Quaternion(-0.0185f, 0.0070f,  0.0052f, 0.9998f),
            ["r_middle_low"] = new Quaternion(-0.0787f,-0.0021f, -0.0395f, 0.9961f),
            ["r_middle_mid"] = new Quaternion(-0.1307f, 0.0371f,  0.0369f, 0.9900f),
            ["r_middle_tip"] = new Quaternion(-0.0881f, 0.0060f, -0.0009f, 0.9961f),
            ["r_ring_low"]   = new Quaternion(-0.0940f,-0.0594f, -0.0117f, 0.9937f),
            ["r_ring_mid"]   = new Quaternion(-0.1486f, 0.0112f,  0.0281f, 0.9884f),
            ["r_ring_tip"]   = new Quaternion(-0.1142f, 0.0045f,  0.0374f, 0.9927f),
            ["r_pinky_low"]  = new Quaternion(-0.1303f,-0.0757f,  0.0208f, 0.9884f),
            ["r_pinky_mid"]  = new Quaternion(-0.0076f, 0.9969f, -0.0725f,-0.0282f),
            ["r_pinky_tip"]  = new Quaternion( 0.0326f, 0.9842f,  0.1708f, 0.0334f),
            ["l_thumb_low"]  = new Quaternion( 0.3024f,-0.0525f, -0.3210f, 0.8960f),
            ["l_thumb_mid"]  = new Quaternion(-0.1580f, 0.1089f,  0.1968f, 0.9615f),
            ["l_thumb_tip"]  = new Quaternion(-0.0219f, 0.0611f,  0.0704f, 0.9954f),
            ["l_index_low"]  = new Quaternion( 0.0352f, 0.0767f, -0.0322f, 0.9959f),
            ["l_index_mid"]  = new Quaternion( 0.1567f, 0.0227f,  0.0768f, 0.9844f),
            ["l_index_tip"]  = new Quaternion( 0.0153f, 0.0146f,  0.0117f, 0.9997f),
            ["l_middle_low"] = new Quaternion( 0.0782f,-0.0084f, -0.0403f, 0.9961f),
            ["l_middle_mid"] = new Quaternion( 0.1274f, 0.0619f,  0.0470f, 0.9888f),
            ["l_middle_tip"] = new Quaternion( 0.0865f, 0.0147f,  0.0166f, 0.9960f),
            ["l_ring_low"]   = new Quaternion( 0.0919f,-0.0627f, -0.0232f, 0.9935f),
            ["l_ring_mid"]   = new Quaternion( 0.1512f, 0.0196f, -0.0042f, 0.9883f),
            ["l_ring_tip"]   = new Quaternion( 0.1181f, 0.0458f,  0.0220f, 0.9917f),
            ["l_pinky_low"]  = new Quaternion( 0.1320f,-0.0728f,  0.0011f, 0.9886f),
            ["l_pinky_mid"]  = new Quaternion( 0.0102f, 0.9970f,  0.0722f,-0.0273f),
            ["l_pinky_tip"]  = new Quaternion(-0.0091f, 0.9846f, -0.1736f, 0.0178f),
        };

        // Bone thickness per joint, as a ratio of the hand's scale.
        private static readonly float[] FingerThick = { 0.58f, 0.50f, 0.42f };
        /// <summary>
        /// Thumb joints are thicker, indexed the same way as FingerThick.
        /// </summary>
        private static readonly float[] ThumbThick  = { 0.75f, 0.62f, 0.48f };

        // How much of the curl each joint of a finger gets.
        private static readonly float[] JointShare = { 0.70f, 1.15f, 0.90f };

        // Per-finger spread of the base bone, thumb first.
        private static readonly float[] Fan = { 0f, 0.04f, -0.02f, -0.06f, -0.12f };

        /// <summary>
        /// Builds low, mid, tip, tip_end chains in Fingers order. A finger missing any bone is left
        /// out, so the array can be shorter than five and the later entries shift down. Results are
        /// cached per hand.
        /// </summary>
        private static Transform[][] Chains(Transform hand, int side)
        {
            if (chains.TryGetValue(hand, out var cached)) return cached;
            string p = side == 0 ? "r_" : "l_";
            var list = new List<Transform[]>();
            foreach (var fn in Fingers)
            {
                var low = hand.Find(p + fn + "_low");
                var mid = low != null ? low.Find(p + fn + "_mid") : null;
                var tip = mid != null ? mid.Find(p + fn + "_tip") : null;
                var end = tip != null ? tip.Find(p + fn + "_tip_end") : null;
                if (end != null) list.Add(new[] { low, mid, tip, end });
            }
            // Clearing everything before adding bounds the cache when hands are replaced;
            // survivors are simply rebuilt on their next call.
            if (chains.Count > 64) chains.Clear();
            return chains[hand] = list.ToArray();
        }

        /// <summary>
        /// Mirrored hands: side 0 uses the hand's local back as the palm normal, side 1 its local
        /// forward.
        /// </summary>
        private static Vector3 PalmNormal(Transform hand, int side)
            => hand.rotation * (side == 0 ? Vector3.back : Vector3.forward);

        // Curl every finger toward the surface of a ball of radius r at c. `closed` scales the
        // thumb's reach across and its curl.
        private static void Grip(Transform hand, int side, Vector3 c, float r, float closed = 1f)
        {
            float unit = Mathf.Max(1e-6f, hand.lossyScale.x);
            var palmN = PalmNormal(hand, side);
            var chains = Chains(hand, side);
            // Chain index is used as finger index for the Fan, thumb and thickness tables, so a
            // partial set is not posed.
            if (chains.Length < 5) return;
            // Points from the pinky base toward the index base; Fan tilts each base bone along it.
            var fanOut = (chains[1][0].position - chains[4][0].position).normalized;
            var middle = hand.Find(side == 0 ? "r_middle_low" : "l_middle_low");
            // Fallback order: the named middle base bone first, then the middle chain's base bone.
            var fingerOut = ((middle != null ? middle.position : chains[2][0].position) - hand.position).normalized;
            for (int f = 0; f < 5; f++)
            {
                var chain = chains[f];
                var thick = f == 0 ? ThumbThick : FingerThick;
                // Every finger bone goes back to its rest pose before the curl is laid over it.
                for (int j = 0; j < 3; j++)
                    if (Rest.TryGetValue(chain[j].name, out var rest)) chain[j].localRotation = rest;
                for (int j = 0; j < 3; j++)
                {
                    var bone = chain[j];
                    // Bone vector to the next joint, with the tip lengthened so fingertips reach
                    // past the last bone.
                    var cur = BoneDir(chain, j, unit);
                    if (cur.sqrMagnitude < 1e-12f) continue;
                    if (j == 0 && Fan[f] != 0f)
                    {
                        // Tilts the bone by the Fan fraction of its length. The pinky's -0.12
                        // turns it about atan(0.12) ≈ 6.8° away from the index.
                        bone.rotation = Quaternion.FromToRotation(cur, cur + fanOut * (Fan[f] * cur.magnitude)) * bone.rotation;
                        cur = BoneDir(chain, j, unit);
                    }
                    if (f == 0 && j == 0)
                    {
                        var thumbOut = hand.rotation * Vector3.right;
                        var spot = Plugin.ThumbSpot.Value;
                        // Target on the ball surface, thumb-thickness beyond r, in the direction
                        // set by ThumbSpot's three weights.
                        var spread = c + (thumbOut * spot.x - fingerOut * spot.y + palmN * spot.z).normalized * (r + thick[0] * unit);
                        // The thumb base turns toward that target by ThumbAcross × closed, so an
                        // opening grip pulls the thumb back.
                        bone.rotation = Quaternion.Slerp(Quaternion.identity,
                            Quaternion.FromToRotation(cur, spread - bone.position),
                            Plugin.ThumbAcross.Value * closed) * bone.rotation;
                        cur = BoneDir(chain, j, unit);
                    }
                    // Upper bound of the curl search in degrees. Fingers scale it by JointShare
                    // and the thumb by ThumbCurl × closed. Example: FingerGrip 40 on a middle
                    // joint gives 40 × 1.15 × 2.2 = 101.2°.
                    float maxTwist = Plugin.FingerGrip.Value * (f == 0 ? Plugin.ThumbCurl.Value * closed : JointShare[j]) * 2.2f;
                    // The thumb curls in the plane holding the ball centre; the other fingers curl
                    // about the axis across the bone and the palm normal.
                    var axis = f == 0
                        ? Vector3.Cross(cur, c - bone.position)
                        : Vector3.Cross(cur, palmN);
                    if (axis.sqrMagnitude < 1e-12f) continue;
                    axis.Normalize();
                    // How far from the ball centre this bone's end should land: the ball radius
                    // plus the bone's thickness.
                    float want = r + thick[j] * unit;
                    float bestD = 0f, bestMiss = float.MaxValue;
                    // Searches 0 to maxTwist in 3° steps for the angle that puts the bone's end
                    // nearest that distance. Only a gain of more than 1e-6 counts as better, so on
                    // ties the smallest angle wins. A negative maxTwist leaves the bone uncurled.
                    for (float dg = 0f; dg <= maxTwist; dg += 3f)
                    {
                        float miss = Mathf.Abs((bone.position + (Quaternion.AngleAxis(dg, axis) * cur) - c).magnitude - want);
                        if (miss < bestMiss - 1e-6f) { bestMiss = miss; bestD = dg; }
                    }
                    // The children turn with this bone, so the next joint's BoneDir starts from
                    // the curled pose.
                    bone.rotation = Quaternion.AngleAxis(bestD, axis) * bone.rotation;
                }
            }
        }

        private static Vector3 BoneDir(Transform[] chain, int j, float unit)
        {
            var to = chain[j + 1].position - chain[j].position;
            // Lengthens only the tip bone by TipPast × unit; a hand at world scale 0.025 adds
            // 0.00625.
            if (j == 2 && to.sqrMagnitude > 1e-12f) to += to.normalized * TipPast * unit;
            return to;
        }

        /// <summary>
        /// Spawns one effect per ball when switched on and destroys it when switched off. Repeated
        /// calls with the same value do nothing.
        /// </summary>
        private static void Aura(MeshRenderer ball, bool on)
        {
            auras.TryGetValue(ball, out var fx);
            if (on && fx == null)
            {
                fx = Fx.Spawn("fx_lines", ball.transform.position, 0.16f, 24f, 0f, Fx.Gold, null, ball, true);
                fx.follow = ball.transform;
                fx.rollSpeed = -1400f;
                auras[ball] = fx;
            }
            else if (!on && fx != null)
            {
                UnityEngine.Object.Destroy(fx.gameObject);
                auras.Remove(ball);
            }
        }

        // Drops the auras of balls that are gone, disabled or inactive.
        public static void CleanAuras()
        {
            // Doomed keys are gathered first because a Dictionary cannot be changed while it is
            // being enumerated.
            List<MeshRenderer> gone = null;
            foreach (var e in auras)
                if (e.Key == null || !e.Key.enabled || !e.Key.gameObject.activeInHierarchy)
                    (gone ??= new List<MeshRenderer>()).Add(e.Key);
            if (gone == null) return;
            foreach (var b in gone)
            {
                // The effect may already be destroyed, and then only the entry is dropped.
                if (auras[b] != null) UnityEngine.Object.Destroy(auras[b].gameObject);
                auras.Remove(b);
            }
        }

        /// <summary>
        /// Reads the Tool's private _anim field through a Harmony field reference, so Apply can ask
        /// whether the "Inspect" clip is playing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Tool, Animation> anim = AccessTools.FieldRefAccess<Tool, Animation>("_anim");
    }

    /// <summary>
    /// A postfix runs after the original LateUpdate body, so the rig's writes come last this frame.
    /// </summary>
    [HarmonyPatch(typeof(Melee), "LateUpdate")]
    internal static class HandsAfterMelee
    {
        /// <summary>
        /// Acts only for steel ball items. A failure is logged instead of escaping the patched
        /// LateUpdate.
        /// </summary>
        private static void Postfix(Melee __instance)
        {
            if (!SteelBallItem.Is(__instance)) return;
            try { HandRig.Apply(__instance); }
            catch (Exception e) { Plugin.Log.LogError("Steel ball hands: " + e); }
        }
    }
}
