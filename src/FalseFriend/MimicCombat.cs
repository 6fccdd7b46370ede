/*
 * Supplies combat pieces for a mimic enemy, which share no state with one another. A voice helper
 * clamps an audio source's volume and gives it a fixed custom reverb. A time-based bite cycle is
 * started with TryStart and then ticked by its caller, who can also ask for its progress and hold
 * window. A component builds two tooth rows under given mouth anchors, shows and stretches them
 * from a progress value, and re-fits them to the face meshes every half second. A Harmony postfix
 * passes enemy hurt-collider hits on to the active mimic, and a small policy tracks whether a
 * disguise source was seen alive before it died.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FalseFriend
{
    /// <summary>
    /// Changes an audio source in place. Calling it again on the same source reuses the reverb
    /// filter already there, because GetComponent runs before AddComponent.
    /// </summary>
    internal static class AttackVoiceEffects
    {
        internal static void Configure(AudioSource source)
        {
            // Unity's overloaded bool test treats a destroyed source like null, so a stale
            // reference returns quietly.
            if (!source)
            {
                return;
            }

            source.pitch = 1f;
            // This caps the volume but never raises it: a source at 0.9 ends at 0.68, and one at
            // 0.3 stays at 0.3.
            source.volume = Mathf.Clamp(source.volume, 0f, 0.68f);
            // With Doppler off, the pitch stays at 1 even while the source or the listener moves.
            source.dopplerLevel = 0f;

            AudioReverbFilter reverb = source.GetComponent<AudioReverbFilter>();
            if (!reverb)
            {
                reverb = source.gameObject.AddComponent<AudioReverbFilter>();
            }
            // The User preset selects custom settings, so the fixed values that follow define the
            // effect.
            reverb.reverbPreset = AudioReverbPreset.User;
            // Level fields are in millibels: 0 keeps the dry signal at full level, and negative
            // values attenuate the room and reverb parts.
            reverb.dryLevel = 0f;
            reverb.room = -650f;
            reverb.roomHF = -1100f;
            reverb.roomLF = -350f;
            reverb.decayTime = 2.2f;
            reverb.decayHFRatio = 0.72f;
            reverb.reflectionsLevel = -1300f;
            reverb.reflectionsDelay = 0.025f;
            reverb.reverbLevel = -350f;
            reverb.reverbDelay = 0.04f;
            reverb.hfReference = 5000f;
            reverb.lfReference = 250f;
            reverb.diffusion = 95f;
            reverb.density = 100f;
            reverb.enabled = true;
        }
    }

    // Timing for the mimic's bite attack animation.
    public sealed class BiteAttackCycle
    {
        /// <summary>
        /// All times are seconds after StartedAt, in whatever clock the caller passes as now. The
        /// grab window runs from 0.5 to 1.3, the bite falls at 1.0 and the cycle ends at 1.8.
        /// Cooldown counts from the start, so after a full cycle a new start is possible 0.6 after
        /// it ends.
        /// </summary>
        public const float Duration = 1.8f;
        public const float GrabAt = 0.5f;
        public const float BiteAt = 1.0f;
        public const float ReleaseAt = 1.3f;
        public const float Cooldown = 2.4f;

        /// <summary>
        /// Starting at 10 gives ReadyAt 12.4. Cancelling at 10.2 leaves it at 12.4, while
        /// cancelling at 12.0 moves it to 12.6.
        /// </summary>
        private const float CancelRecovery = 0.6f;

        public bool Active { get; private set; }
        /// <summary>
        /// Stays -1 until the first start, and it is not reset when a cycle finishes or is
        /// cancelled.
        /// </summary>
        public int TargetActor { get; private set; } = -1;
        public float StartedAt { get; private set; }
        public float ReadyAt { get; private set; }
        /// <summary>
        /// Makes DamageDue come out on only one tick per cycle, even if several ticks fall past
        /// BiteAt.
        /// </summary>
        private bool damageSent;

        /// <summary>
        /// Refuses while already active, for a negative actor, for a NaN or infinite time, and
        /// before ReadyAt. On success the cooldown begins at once, so ReadyAt is now + 2.4.
        /// </summary>
        public bool TryStart(float now, int targetActor)
        {
            if (!Finite(now) || Active || targetActor < 0 || now < ReadyAt)
            {
                return false;
            }
            float ready = now + Cooldown;
            // Checked so that ReadyAt is never stored as a value that is not finite.
            if (!Finite(ready))
            {
                return false;
            }
            Active = true;
            TargetActor = targetActor;
            StartedAt = now;
            ReadyAt = ready;
            damageSent = false;
            return true;
        }

        // Advances the cycle. Damage falls once at the bite beat; the cycle
        // ends after the full Duration or when the target stops being valid.
        public BiteAttackResult Tick(float now, bool targetValid)
        {
            // A time earlier than StartedAt is ignored and gives the all-false default result.
            if (!Active || !Finite(now) || now < StartedAt)
            {
                return default;
            }
            if (!targetValid)
            {
                // Cancel applies the recovery delay to ReadyAt. The result then reports the cycle
                // as finished and cancelled, with no damage.
                Cancel(now);
                return new BiteAttackResult(false, true, true);
            }
            float elapsed = now - StartedAt;
            // If ticks arrive at elapsed 0.98 and then 1.03, damage is due only on the 1.03 tick.
            // A single tick that jumps to 2.0 reports damage and finished together.
            bool due = !damageSent && elapsed >= BiteAt;
            if (due)
            {
                damageSent = true;
            }
            // Once Active clears, later Tick calls return default and Progress returns -1.
            bool finished = elapsed >= Duration;
            if (finished)
            {
                Active = false;
            }
            return new BiteAttackResult(due, finished, false);
        }

        public void Cancel(float now)
        {
            // Does nothing when idle, so calling it after a cycle has already finished does not
            // extend the cooldown.
            if (!Active || !Finite(now) || now < StartedAt)
            {
                return;
            }
            Active = false;
            float recovery = now + CancelRecovery;
            if (Finite(recovery))
            {
                // Max stops a cancel from shortening a cooldown that already ends later.
                ReadyAt = System.Math.Max(ReadyAt, recovery);
            }
        }

        /// <summary>
        /// Returns -1 when idle. Otherwise it gives elapsed / 1.8 clamped to 0..1, so 0.9 s into
        /// the cycle gives 0.5. Unlike the other methods it does not reject a time before
        /// StartedAt; that case clamps to 0.
        /// </summary>
        public float Progress(float now)
        {
            if (!Active || !Finite(now))
            {
                return -1f;
            }
            return System.Math.Max(0f, System.Math.Min(1f, (now - StartedAt) / Duration));
        }

        /// <summary>
        /// True only in the half-open window 0.5 ≤ elapsed &lt; 1.3, which contains the bite beat
        /// at 1.0.
        /// </summary>
        public bool IsHolding(float now)
        {
            if (!Active || !Finite(now) || now < StartedAt)
            {
                return false;
            }
            float elapsed = now - StartedAt;
            return elapsed >= GrabAt && elapsed < ReleaseAt;
        }

        /// <summary>
        /// NaN compares false with everything, so without this check it would slip past the &lt;
        /// tests in the methods above.
        /// </summary>
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    // Outcome of one cycle tick: whether the bite damage falls this frame,
    // whether the cycle ended, and whether it ended because the target became
    // invalid mid-cycle (the caller then releases the target).
    public readonly struct BiteAttackResult
    {
        public bool DamageDue { get; }
        public bool Finished { get; }
        public bool Cancelled { get; }

        /// <summary>
        /// Tick sets Cancelled only together with Finished. The default value means nothing
        /// happened on that tick.
        /// </summary>
        public BiteAttackResult(bool damageDue, bool finished, bool cancelled)
        {
            DamageDue = damageDue;
            Finished = finished;
            Cancelled = cancelled;
        }
    }

    /// <summary>
    /// Owns two tooth rows built at run time, their meshes and one material. Bind creates the rows
    /// hidden under the anchors, SetAttackProgress shows and stretches them, Update re-fits them,
    /// and ReleaseOwned destroys everything this component created.
    /// </summary>
    public sealed class BiteTeeth : MonoBehaviour
    {
        private GameObject upperRow;
        private GameObject lowerRow;
        private Mesh upperMesh;
        private Mesh lowerMesh;
        private Material toothMaterial;
        /// <summary>
        /// Mirrors the rows' active state, so SetActive is called only when the state changes.
        /// </summary>
        private bool visible;

        // Retained so the rows can be re-fitted periodically while the
        // underlying mouth meshes change.
        private Transform upperAttachment;
        private Transform lowerAttachment;
        private MeshFilter upperFaceFilter;
        private MeshFilter lowerFaceFilter;
        /// <summary>
        /// Anchor-space boxes used when a face mesh is missing or measures out of range. Bind
        /// stores them so that Update re-fits against the same ones.
        /// </summary>
        private Bounds upperFallbackBounds;
        private Bounds lowerFallbackBounds;
        private const float FitCheckInterval = 0.5f;
        private float nextFitCheck;

        /// <summary>
        /// Anchor-space placement of one row. Width sets the arch radius and tooth scale, Front is
        /// the z of the arch's middle, and BaseY is the row's vertical offset.
        /// </summary>
        private struct RowGeometry
        {
            internal float Width;
            internal float Front;
            internal float BaseY;
        }

        private RowGeometry upperGeometry;
        private RowGeometry lowerGeometry;

        /// <summary>
        /// A new Bind first destroys whatever an earlier Bind created. It returns false without
        /// building rows when an anchor is missing or no shader is found. Either face filter may be
        /// null, and then its fallback box is used.
        /// </summary>
        public bool Bind(Transform upperAnchor, Transform lowerAnchor, MeshFilter upperFace, MeshFilter lowerFace)
        {
            ReleaseOwned();
            if (!upperAnchor || !lowerAnchor)
            {
                return false;
            }
            upperAttachment = upperAnchor;
            lowerAttachment = lowerAnchor;
            upperFaceFilter = upperFace;
            lowerFaceFilter = lowerFace;

            // The upper face's material is tried first, then the lower's. MakeMaterial copies it
            // before recolouring, so the face keeps its own material.
            Material template = null;
            if (upperFace)
            {
                Renderer renderer = upperFace.GetComponent<Renderer>();
                if (renderer)
                {
                    template = renderer.sharedMaterial;
                }
            }
            if (!template && lowerFace)
            {
                Renderer renderer = lowerFace.GetComponent<Renderer>();
                if (renderer)
                {
                    template = renderer.sharedMaterial;
                }
            }
            toothMaterial = MakeMaterial(template);
            if (!toothMaterial)
            {
                return false;
            }

            Bounds upperFallback = new Bounds(new Vector3(0f, 0.1777161f, -0.0056864f), new Vector3(0.5065639f, 0.3928213f, 0.5260162f));
            Bounds lowerFallback = new Bounds(new Vector3(0f, -0.173047f, 0f), new Vector3(0.5080513f, 0.3596793f, 0.5080513f));
            upperFallbackBounds = upperFallback;
            lowerFallbackBounds = lowerFallback;
            Bounds upperMouth = BoundsInAnchor(upperFace, upperAnchor, upperFallback);
            Bounds lowerMouth = BoundsInAnchor(lowerFace, lowerAnchor, lowerFallback);
            RowGeometry upperRowGeometry = FitRow(upperMouth, true);
            RowGeometry lowerRowGeometry = FitRow(lowerMouth, false);

            upperGeometry = upperRowGeometry;
            lowerGeometry = lowerRowGeometry;
            // The upper row gets 8 teeth pointing down (direction -1) and the lower row gets 9
            // pointing up (+1).
            upperMesh = BuildRow(upperRowGeometry, 8, -1f);
            lowerMesh = BuildRow(lowerRowGeometry, 9, 1f);
            upperRow = MakeRow("False Friend — Upper Teeth", upperAnchor, upperMesh, upperRowGeometry.BaseY);
            lowerRow = MakeRow("False Friend — Lower Teeth", lowerAnchor, lowerMesh, lowerRowGeometry.BaseY);
            // Rows start hidden with visible false, so the first SetAttackProgress call in the
            // shown range switches them on.
            upperRow.SetActive(false);
            lowerRow.SetActive(false);
            visible = false;
            nextFitCheck = Time.time + FitCheckInterval;
            return true;
        }

        private void Update()
        {
            // Does nothing until a Bind has built both rows or once an anchor is gone, and re-fits
            // at most every 0.5 s of Time.time.
            if (!upperRow || !lowerRow || !upperAttachment || !lowerAttachment || Time.time < nextFitCheck)
            {
                return;
            }

            nextFitCheck = Time.time + FitCheckInterval;
            Bounds upperMouth = BoundsInAnchor(upperFaceFilter, upperAttachment, upperFallbackBounds);
            Bounds lowerMouth = BoundsInAnchor(lowerFaceFilter, lowerAttachment, lowerFallbackBounds);
            RowGeometry upperNew = FitRow(upperMouth, true);
            RowGeometry lowerNew = FitRow(lowerMouth, false);

            // A row is rebuilt only when some field moved by more than 0.002, so small jitter in
            // the bounds does not allocate a new mesh at every check.
            if (Different(upperNew, upperGeometry))
            {
                Mesh replacement = BuildRow(upperNew, 8, -1f);
                // The new mesh is assigned before the old one is destroyed, so the filter never
                // points at a destroyed mesh.
                upperRow.GetComponent<MeshFilter>().sharedMesh = replacement;
                if (upperMesh)
                {
                    Destroy(upperMesh);
                }
                upperMesh = replacement;
                // BaseY lives in the row's transform rather than in its vertices, so the position
                // has to change together with the mesh.
                upperRow.transform.localPosition = new Vector3(0f, upperNew.BaseY, 0f);
                upperGeometry = upperNew;
            }

            if (Different(lowerNew, lowerGeometry))
            {
                Mesh replacement = BuildRow(lowerNew, 9, 1f);
                lowerRow.GetComponent<MeshFilter>().sharedMesh = replacement;
                if (lowerMesh)
                {
                    Destroy(lowerMesh);
                }
                lowerMesh = replacement;
                lowerRow.transform.localPosition = new Vector3(0f, lowerNew.BaseY, 0f);
                lowerGeometry = lowerNew;
            }
        }

        private static bool Different(RowGeometry a, RowGeometry b)
        {
            return Mathf.Abs(a.Width - b.Width) > 0.002f || Mathf.Abs(a.Front - b.Front) > 0.002f || Mathf.Abs(a.BaseY - b.BaseY) > 0.002f;
        }

        public void SetAttackProgress(float progress)
        {
            if (!upperRow || !lowerRow)
            {
                return;
            }

            // Teeth show only for progress from 0.045 up to, but not including, 0.7222222, so the
            // idle value -1 and NaN hide them. Multiplied by BiteAttackCycle.Duration of 1.8,
            // these bounds come to 0.081 s and 1.3 s.
            bool shouldShow = !float.IsNaN(progress) && progress >= 0.045f && progress < 0.7222222f;
            if (shouldShow != visible)
            {
                upperRow.SetActive(shouldShow);
                lowerRow.SetActive(shouldShow);
                visible = shouldShow;
            }
            if (!shouldShow)
            {
                return;
            }

            // Height eases from 0 to 1 as progress goes from 0.045 to 0.2, then stays at 1. For
            // example, progress 0.1225 gives InverseLerp 0.5 and SmoothStep 0.5. Only y is scaled,
            // so teeth grow out of their base line.
            float scale = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.045f, 0.2f, progress));
            Vector3 vertical = new Vector3(1f, scale, 1f);
            upperRow.transform.localScale = vertical;
            lowerRow.transform.localScale = vertical;
        }

        private GameObject MakeRow(string name, Transform parent, Mesh mesh, float baseY)
        {
            // Parenting with worldPositionStays false makes the position and rotation local to the
            // anchor, the same space the bounds were measured in.
            GameObject row = new GameObject(name) { layer = 0 };
            row.transform.SetParent(parent, false);
            row.transform.localPosition = new Vector3(0f, baseY, 0f);
            row.transform.localRotation = Quaternion.identity;
            MeshFilter filter = row.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer renderer = row.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = toothMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes;
            return row;
        }

        private static RowGeometry FitRow(Bounds bounds, bool upper)
        {
            // The clamps keep the row inside set ranges whatever the bounds say. A mouth 0.9 wide
            // gives Width 0.68, and max.z of 0.30 gives Front 0.278. The upper row sits just above
            // the upper mouth's bottom and the lower row just below the lower mouth's top, each
            // limited to ±0.07.
            float width = Mathf.Clamp(bounds.size.x, 0.34f, 0.68f);
            return new RowGeometry
            {
                Width = width,
                Front = Mathf.Clamp(bounds.max.z - 0.022f, 0.12f, 0.34f),
                BaseY = upper ? Mathf.Clamp(bounds.min.y + 0.007f, -0.07f, 0.07f) : Mathf.Clamp(bounds.max.y - 0.007f, -0.07f, 0.07f)
            };
        }

        /// <summary>
        /// Moves the eight corners of the mesh's local bounds into the anchor's space and takes
        /// their min and max. The result is an axis-aligned box in anchor space that holds the mesh
        /// bounds even when the two are rotated against each other.
        /// </summary>
        private static Bounds BoundsInAnchor(MeshFilter filter, Transform anchor, Bounds fallback)
        {
            if (!filter || !filter.sharedMesh)
            {
                return fallback;
            }
            Bounds source = filter.sharedMesh.bounds;
            Vector3 min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            Vector3 max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose the signs of x, y and z, so i = 5 gives (+, -, +).
                Vector3 point = source.center + Vector3.Scale(source.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                Vector3 local = anchor.InverseTransformPoint(filter.transform.TransformPoint(point));
                min = Vector3.Min(min, local);
                max = Vector3.Max(max, local);
            }
            Bounds result = new Bounds();
            result.SetMinMax(min, max);
            // Written as negated comparisons so that a NaN width also falls back. Widths of 0.1 or
            // less, or of 2 or more, count as out of range.
            if (!(result.size.x > 0.1f) || !(result.size.x < 2f))
            {
                return fallback;
            }
            return result;
        }

        /// <summary>
        /// Spreads count teeth evenly from -64° to 64° around an arch of radius Width × 0.435, with
        /// its middle at z = Front. Each tooth is a four-sided pyramid on a two-triangle base,
        /// which makes 18 unshared vertices per tooth.
        /// </summary>
        private static Mesh BuildRow(RowGeometry row, int count, float direction)
        {
            List<Vector3> vertices = new List<Vector3>(count * 18);
            List<int> indices = new List<int>(count * 18);
            float arch = row.Width * 0.435f;
            // Teeth scale with Width relative to 0.507, held between 0.8 and 1.3. Width 0.68 gives
            // 1.341, which clamps to 1.3.
            float scale = Mathf.Clamp(row.Width / 0.507f, 0.8f, 1.3f);
            for (int i = 0; i < count; i++)
            {
                // u runs from 0 to 1 across the teeth. The single-tooth case avoids dividing by
                // zero.
                float u = count > 1 ? i / (float)(count - 1) : 0.5f;
                float angle = Mathf.Lerp(-64f, 64f, u) * Mathf.Deg2Rad;
                Vector3 outward = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                Vector3 side = new Vector3(Mathf.Cos(angle), 0f, -Mathf.Sin(angle));
                // At angle 0 this is (0, 0, Front). At ±64° with Width 0.507 (arch 0.2205), it is
                // x ≈ ±0.198 and z ≈ Front - 0.124.
                Vector3 chordCenter = new Vector3(Mathf.Sin(angle) * arch, 0f, row.Front - arch * (1f - Mathf.Cos(angle)));
                // The second tooth from each end is the longest and widest. The other teeth
                // alternate between lengths of 0.077 and 0.067 by index parity.
                bool corner = i == 1 || i == count - 2;
                float length = (corner ? 0.102f : i % 2 == 0 ? 0.077f : 0.067f) * scale;
                float halfWidth = (corner ? 0.023f : 0.019f) * scale;
                float halfDepth = 0.018f * scale;
                Vector3 baseLeft = chordCenter - side * halfWidth - outward * halfDepth;
                Vector3 baseRight = chordCenter + side * halfWidth - outward * halfDepth;
                Vector3 baseBack = chordCenter + side * halfWidth + outward * halfDepth;
                Vector3 baseFront = chordCenter - side * halfWidth + outward * halfDepth;
                Vector3 tip = chordCenter + Vector3.up * (direction * length) + outward * 0.004f;
                // A point inside the pyramid, used as the reference that each side face is turned
                // away from.
                Vector3 center = chordCenter + Vector3.up * (direction * length * 0.25f);

                AddFace(vertices, indices, baseLeft, baseRight, tip, (baseLeft + baseRight + tip) / 3f - center);
                AddFace(vertices, indices, baseRight, baseBack, tip, (baseRight + baseBack + tip) / 3f - center);
                AddFace(vertices, indices, baseBack, baseFront, tip, (baseBack + baseFront + tip) / 3f - center);
                AddFace(vertices, indices, baseFront, baseLeft, tip, (baseFront + baseLeft + tip) / 3f - center);
                // Base triangles are turned to face away from the tip.
                AddFace(vertices, indices, baseLeft, baseBack, baseRight, Vector3.up * -direction);
                AddFace(vertices, indices, baseLeft, baseFront, baseBack, Vector3.up * -direction);
            }

            Mesh mesh = new Mesh { name = direction < 0f ? "FalseFriend Upper Sharp Teeth" : "FalseFriend Lower Sharp Teeth" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(indices, 0, true);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Passing true frees the CPU copy and makes the mesh unreadable. Any later change
            // therefore builds a new mesh, as Update does.
            mesh.UploadMeshData(true);
            return mesh;
        }

        /// <summary>
        /// Swaps b and c when Cross(b - a, c - a) points against the hint, so the order of the
        /// arguments doesn't matter. Because each face gets its own three vertices,
        /// RecalculateNormals gives flat shading.
        /// </summary>
        private static void AddFace(List<Vector3> vertices, List<int> indices, Vector3 a, Vector3 b, Vector3 c, Vector3 outward)
        {
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) < 0f)
            {
                Vector3 swap = b;
                b = c;
                c = swap;
            }
            int start = vertices.Count;
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            indices.Add(start);
            indices.Add(start + 1);
            indices.Add(start + 2);
        }

        /// <summary>
        /// On success it returns a new material that this component owns. It returns null only when
        /// there is no template and none of the three shaders is found.
        /// </summary>
        private static Material MakeMaterial(Material template)
        {
            Material material;
            if (template)
            {
                material = new Material(template);
            }
            else
            {
                Shader shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Unlit/Color");
                if (!shader)
                {
                    return null;
                }
                material = new Material(shader);
            }
            // DontSave keeps this run-time material out of saved scenes, so ReleaseOwned destroys
            // it explicitly.
            material.name = "FalseFriend Ivory Metal Teeth (owned)";
            material.hideFlags = HideFlags.DontSave;
            // The same colour goes to several property names because SetColor writes only the ones
            // the shader actually has.
            SetColor(material, "_AlbedoColor", new Color(0.88f, 0.85f, 0.74f, 1f));
            SetColor(material, "_BaseColor", new Color(0.88f, 0.85f, 0.74f, 1f));
            SetColor(material, "_Color", new Color(0.88f, 0.85f, 0.74f, 1f));
            SetColor(material, "_EmissionColor", Color.black);
            SetColor(material, "_FresnelColor", new Color(0.16f, 0.16f, 0.13f, 1f));
            SetFloat(material, "_Metallic", 0.16f);
            SetFloat(material, "_Smoothness", 0.25f);
            SetFloat(material, "_Glossiness", 0.25f);
            material.enableInstancing = true;
            return material;
        }

        private static void SetColor(Material material, string property, Color value)
        {
            if (material.HasProperty(property))
            {
                material.SetColor(property, value);
            }
        }

        private static void SetFloat(Material material, string property, float value)
        {
            if (material.HasProperty(property))
            {
                material.SetFloat(property, value);
            }
        }

        /// <summary>
        /// Destroy takes effect at the end of the frame, so the fields are nulled here to stop
        /// Update and SetAttackProgress from using objects still waiting to be destroyed.
        /// </summary>
        private void ReleaseOwned()
        {
            if (upperRow)
            {
                Destroy(upperRow);
            }
            if (lowerRow)
            {
                Destroy(lowerRow);
            }
            if (upperMesh)
            {
                Destroy(upperMesh);
            }
            if (lowerMesh)
            {
                Destroy(lowerMesh);
            }
            if (toothMaterial)
            {
                Destroy(toothMaterial);
            }
            upperRow = lowerRow = null;
            upperMesh = lowerMesh = null;
            toothMaterial = null;
            visible = false;
        }

        /// <summary>
        /// Meshes and materials created at run time are not freed along with a GameObject, so they
        /// are destroyed here together with the rows.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseOwned();
        }
    }

    // Forwards qualifying enemy hurt-collider hits onto the active mimic,
    // after each hurt collider's own update.
    [HarmonyPatch(typeof(HurtCollider), "Update")]
    static class CombatBridge
    {
        /// <summary>
        /// Looked up by name once through AccessTools. The postfix does nothing if the lookup found
        /// no method.
        /// </summary>
        private static readonly MethodInfo CanHit = AccessTools.Method(
            typeof(HurtCollider), "CanHit", null, null);

        /// <summary>
        /// Acts only where the active mimic has authority and GameBridge reports an expedition. The
        /// collider must be enabled, have enemyLogic set and no enemyHost, and have a positive
        /// enemy damage cooldown.
        /// </summary>
        [HarmonyPostfix]
        private static void AfterUpdate(HurtCollider __instance)
        {
            MimicActor target = Plugin.Director != null ? Plugin.Director.Active : null;
            if (target == null || !target.Authority || !GameBridge.InExpedition
                || __instance == null || !__instance.isActiveAndEnabled
                || !__instance.enemyLogic || __instance.enemyHost != null
                || __instance.enemyDamageCooldown <= 0f || CanHit == null)
            {
                return;
            }

            Collider source = __instance.GetComponent<Collider>();
            CapsuleCollider mimicShape = target.GetComponent<CapsuleCollider>();
            // The cheap bounds overlap test runs first, and ComputePenetration then confirms that
            // the actual shapes overlap.
            if (source == null || mimicShape == null || !source.bounds.Intersects(mimicShape.bounds)
                || !Physics.ComputePenetration(source, source.transform.position, source.transform.rotation,
                    mimicShape, mimicShape.transform.position, mimicShape.transform.rotation,
                    out Vector3 _, out float _))
            {
                return;
            }

            // The point 0.8 above the mimic's origin is used both for the visibility check and as
            // the hit position passed to CanHit.
            Vector3 impact = target.transform.position + Vector3.up * 0.8f;
            if (__instance.enemyRayCast && !GameBridge.Visible(source.bounds.center, impact))
            {
                return;
            }

            // The argument order must match CanHit's parameters. The cooldown passed in is at
            // least 0.25 s.
            object[] args = { target.gameObject, Mathf.Max(0.25f, __instance.enemyDamageCooldown),
                false, impact, HurtCollider.HitType.KillWeak };
            if (!(bool)CanHit.Invoke(__instance, args))
            {
                return;
            }

            // enemyKill deals a flat 1000. Otherwise damage and stun apply independently, and
            // onImpactAny fires in both cases once CanHit has accepted the hit.
            if (__instance.enemyKill)
            {
                target.TakeDamage(1000);
            }
            else
            {
                if (__instance.enemyDamage > 0)
                {
                    target.TakeDamage(__instance.enemyDamage);
                }
                // Unity's overloaded null test catches the case where TakeDamage destroyed the
                // mimic.
                if (target != null && __instance.enemyStun)
                {
                    target.Stun(__instance.enemyStunTime);
                }
            }
            __instance.onImpactAny?.Invoke();
        }
    }
    /// <summary>
    /// Allows replacement only after the bound source is seen alive and then dead. Binding to a
    /// dead source blocks replacement until the source is observed alive again. Once set,
    /// ReplacementAllowed stays true until the next Bind, and Observe before any Bind is ignored.
    /// </summary>
    internal sealed class DisguiseIdentityPolicy
    {
        private bool bound;
        private bool observedAlive;

        internal bool ReplacementAllowed { get; private set; }

        internal void Bind(bool sourceDead)
        {
            bound = true;
            observedAlive = !sourceDead;
            ReplacementAllowed = false;
        }

        /// <summary>
        /// Bind(false) then Observe(true) allows replacement. Bind(true) then Observe(true) keeps
        /// it blocked, while Bind(true), Observe(false), Observe(true) allows it.
        /// </summary>
        internal void Observe(bool sourceDead)
        {
            if (!bound)
            {
                return;
            }
            if (!sourceDead)
            {
                observedAlive = true;
            }
            else if (observedAlive)
            {
                ReplacementAllowed = true;
            }
        }
    }
}
