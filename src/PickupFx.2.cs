/*
 * Spawns small visual wisps that fly from a pickup point to a container and then fade out, and
 * plays one container sound per batch of pickups. Fly builds a wisp and records its path in the
 * shared Active list. The wisp is a script-stripped copy of the demister ball prefab, or a tinted
 * sphere if no copy can be made. Each call to Update moves every flight along its curve, stops
 * emission on arrival, fades the lights and destroys the wisp. The prefab lookup and the hidden
 * holder object are cached in static fields across calls, while BatchSound works on its own.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CraftFromContainerGroups
{
    /// <summary>
    /// The ground-pickup effect: tiny wisps that rise where a resource was picked up and drift toward
    /// the receiving group's closest usable container. Several resources, one container: one batched
    /// sound. Everything is client-side and local; the prefab is copied with its scripts stripped so the
    /// copy stays purely visual.
    /// </summary>
    internal static class PickupFx
    {
        /// <summary>
        /// Fly drops new requests while eight flights are active rather than queueing them.
        /// </summary>
        const int MaxActive = 8;
        /// <summary>
        /// Seconds from launch to arrival; progress p in Update is elapsed time divided by this.
        /// </summary>
        const float FlightTime = 0.7f;
        /// <summary>
        /// Seconds for light intensity to fall from its base to zero after landing.
        /// </summary>
        const float FadeTime = 0.8f;
        const float Scale = 0.45f;

        /// <summary>
        /// Cached ball prefab; once set, FindWispPrefab returns it without scanning again.
        /// </summary>
        static GameObject _wispPrefab;
        /// <summary>
        /// Set once a scan has run with ObjectDB loaded, so a failed search is not repeated.
        /// </summary>
        static bool _lookedForWisp;
        /// <summary>
        /// Inactive parent that clones are created under, so they start inactive while being
        /// stripped.
        /// </summary>
        static GameObject _hiddenHolder;

        class Flight
        {
            public GameObject Go;
            public Vector3 From;
            public Vector3 To;
            public float Start;
            public float Seed;
            public ParticleSystem[] Particles;
            public Light[] Lights;
            /// <summary>
            /// Intensities captured in Fly after MakeWisp has adjusted them; the fade scales down
            /// from these.
            /// </summary>
            public float[] LightBase;
            /// <summary>
            /// False while flying, true from arrival until the wisp is destroyed.
            /// </summary>
            public bool Landing;
            public float LandedAt;
        }

        static readonly List<Flight> Active = new List<Flight>();
        /// <summary>
        /// Group of the wisp being built, written by MakeWisp before PlainBall reads it for the
        /// material.
        /// </summary>
        static string _pendingGroup = "";

        public static void Fly(Vector3 from, Container to, string group)
        {
            if (!Plugin.GroundPickupEffect.Value || to == null || Player.m_localPlayer == null)
            {
                return;
            }
            // Range is measured from the player to the receiving container, not to the pickup
            // spot.
            if (Vector3.Distance(Player.m_localPlayer.transform.position, to.transform.position) > Plugin.VisualRange.Value)
            {
                return;
            }
            if (Active.Count >= MaxActive)
            {
                return;
            }

            GameObject go = MakeWisp(group);
            if (go == null)
            {
                return;
            }

            // Start and end are lifted 0.3 and 0.6 units so the path runs above ground and ends
            // above the chest; Seed offsets the wobble phase so concurrent wisps don't move in
            // step.
            Flight f = new Flight
            {
                Go = go,
                From = from + Vector3.up * 0.3f,
                To = to.transform.position + Vector3.up * 0.6f,
                Start = Time.time,
                Seed = Random.value * 10f,
                Particles = go.GetComponentsInChildren<ParticleSystem>(true),
                Lights = go.GetComponentsInChildren<Light>(true)
            };
            f.LightBase = new float[f.Lights.Length];
            for (int i = 0; i < f.Lights.Length; i++)
            {
                f.LightBase[i] = f.Lights[i].intensity;
            }
            go.transform.position = f.From;
            Active.Add(f);
        }

        /// <summary>One clink per batch of resources, played at the receiving chest closest to the player.</summary>
        public static void BatchSound(ICollection<Container> receivers)
        {
            if (!Plugin.GroundPickupSound.Value || receivers == null || receivers.Count == 0 || Player.m_localPlayer == null)
            {
                return;
            }

            Vector3 me = Player.m_localPlayer.transform.position;
            Container nearest = null;
            float best = float.MaxValue;
            // Null entries are skipped; if all are null, nearest stays null and nothing plays.
            foreach (Container c in receivers)
            {
                if (c == null)
                {
                    continue;
                }
                float d = Vector3.Distance(me, c.transform.position);
                if (d < best)
                {
                    best = d;
                    nearest = c;
                }
            }
            // Example: receivers at 12 and 40 units with a VisualRange of 30 pick the one at 12
            // and play; if the nearest were at 35, nothing plays.
            if (nearest == null || best > Plugin.VisualRange.Value)
            {
                return;
            }
            // A failure here only logs a warning, so a container without usable close effects
            // can't break the pickup.
            try
            {
                nearest.m_closeEffects.Create(nearest.transform.position, nearest.transform.rotation);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Pickup sound: " + ex.Message);
            }
        }

        public static void Update()
        {
            // Iterating backward lets RemoveAt drop finished flights without skipping the
            // following entry.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                Flight f = Active[i];
                // A wisp destroyed elsewhere compares equal to null and is simply dropped from the
                // list.
                if (f.Go == null)
                {
                    Active.RemoveAt(i);
                    continue;
                }
                float p = (Time.time - f.Start) / FlightTime;
                if (!f.Landing)
                {
                    // On arrival the wisp snaps to the target and its emitters stop emitting,
                    // while particles already emitted live on during the fade.
                    if (p >= 1f)
                    {
                        f.Landing = true;
                        f.LandedAt = Time.time;
                        f.Go.transform.position = f.To;
                        foreach (ParticleSystem ps in f.Particles)
                        {
                            if (ps != null)
                            {
                                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                            }
                        }
                    }
                    else
                    {
                        // smooth out via smoothstep, throw a small arc, wobble a touch
                        float s = p * p * (3f - 2f * p);
                        // Smoothstep eases the start and end: p = 0.25 gives s = 0.15625, and at p
                        // = 0.5, s is 0.5, where the sine arc adds its full 0.6 units of height.
                        Vector3 pos = Vector3.Lerp(f.From, f.To, s);
                        pos.y += Mathf.Sin(s * Mathf.PI) * 0.6f;
                        // Wobble amplitude shrinks linearly from 0.15 at launch to zero at
                        // arrival, so the wisp meets the curve's end exactly.
                        float wobble = (1f - s) * 0.15f;
                        pos += new Vector3(
                            Mathf.Sin((Time.time + f.Seed) * 9f),
                            Mathf.Sin((Time.time + f.Seed) * 7f),
                            Mathf.Cos((Time.time + f.Seed) * 8f)) * wobble;
                        f.Go.transform.position = pos;
                    }
                    continue;
                }
                // a runs from 1 at landing to 0 after FadeTime; 0.4 s after landing a = 0.5 and
                // each light is at half its base, and Clamp01 keeps intensity from going negative.
                float a = 1f - (Time.time - f.LandedAt) / FadeTime;
                for (int j = 0; j < f.Lights.Length; j++)
                {
                    if (f.Lights[j] != null)
                    {
                        f.Lights[j].intensity = f.LightBase[j] * Mathf.Clamp01(a);
                    }
                }
                if (a <= 0f)
                {
                    // Destroy is deferred to the end of the frame, so the entry is removed now to
                    // keep it from being processed again.
                    Object.Destroy(f.Go);
                    Active.RemoveAt(i);
                }
            }
        }

        static GameObject MakeWisp(string group)
        {
            // Must be set before PlainBall runs, since PlainBall takes no group parameter.
            _pendingGroup = group ?? "";
            Color tint = Visuals.ColorFor(group ?? "");
            GameObject prefab = FindWispPrefab();
            // A failed copy falls back to a plain sphere, so the effect still appears.
            GameObject obj = prefab != null ? StrippedCopy(prefab) : null;
            if (obj == null)
            {
                obj = PlainBall();
            }
            if (obj == null)
            {
                return null;
            }
            obj.name = "CFCG_Wisp";
            obj.transform.localScale = Vector3.one * Scale;

            foreach (ParticleSystem ps in obj.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = ps.main;
                // Blends each emitter's single start color 60% of the way toward the group tint.
                Color baseCol = m.startColor.color;
                m.startColor = Color.Lerp(baseCol, tint, 0.6f);
                m.scalingMode = ParticleSystemScalingMode.Hierarchy; // stays tiny when scaled down
            }
            foreach (Light l in obj.GetComponentsInChildren<Light>(true))
            {
                l.color = Color.Lerp(l.color, tint, 0.6f);
                // Intensity is capped at 0.8 before the brightness setting applies, so a base of 2
                // with brightness 1.5 becomes 1.2; range is capped and shadows are off.
                l.intensity = Mathf.Min(l.intensity, 0.8f) * Plugin.MarkerBrightness.Value;
                l.range = Mathf.Min(l.range, 2.5f);
                l.shadows = LightShadows.None;
            }
            return obj;
        }

        /// <summary>The wisp prefab, taken from the first demister status effect that has a ball prefab.</summary>
        static GameObject FindWispPrefab()
        {
            if (_wispPrefab != null)
            {
                return _wispPrefab;
            }
            // With ObjectDB loaded and a scan already done, the earlier miss stands.
            if (_lookedForWisp && ObjectDB.instance != null)
            {
                return null;
            }
            // Before ObjectDB exists nothing is marked as searched, so a later call can still find
            // the prefab.
            if (ObjectDB.instance == null)
            {
                return null;
            }
            _lookedForWisp = true;
            // The first demister status effect with a non-null ball prefab wins; list order
            // decides among several.
            foreach (StatusEffect se in ObjectDB.instance.m_StatusEffects)
            {
                SE_Demister demister = se as SE_Demister;
                if (demister != null && demister.m_ballPrefab != null)
                {
                    _wispPrefab = demister.m_ballPrefab;
                    Plugin.Log.LogInfo("Pickup effect: using wisp '" + _wispPrefab.name + "'");
                    return _wispPrefab;
                }
            }
            Plugin.Log.LogWarning("Pickup effect: wisp not found, using a plain ball.");
            return null;
        }

        /// <summary>A copy of the prefab with its scripts and other non-visual components removed; the
        ///  particles, lights and renderers remain. The prefab itself is never touched.</summary>
        static GameObject StrippedCopy(GameObject prefab)
        {
            try
            {
                if (_hiddenHolder == null)
                {
                    _hiddenHolder = new GameObject("CFCG_FxHolder");
                    // Instantiating under an inactive parent keeps the clone inactive, so its
                    // components' Awake and OnEnable don't run before stripping.
                    _hiddenHolder.SetActive(false);
                    // Kept across scene loads so the cached holder reference stays valid.
                    Object.DontDestroyOnLoad(_hiddenHolder);
                }

                // The previous value is restored in the finally block, so a throwing Instantiate
                // can't leave the global flag on.
                bool prevForce = ZNetView.m_forceDisableInit;
                ZNetView.m_forceDisableInit = true; // keep any nested ZNetView from claiming a ZDO on the copy
                GameObject clone;
                try
                {
                    clone = Object.Instantiate(prefab, _hiddenHolder.transform);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = prevForce;
                }

                // Remove every script first, so nothing left can depend on them.
                foreach (Component c in clone.GetComponentsInChildren<Component>(true))
                {
                    if (c == null || c is Transform || c is ParticleSystem || c is ParticleSystemRenderer || c is Light ||
                        c is MeshRenderer || c is MeshFilter || c is TrailRenderer || c is LineRenderer)
                    {
                        continue;
                    }
                    if (c is MonoBehaviour)
                    {
                        // DestroyImmediate removes components at once, so the next pass and the
                        // activation below see the result.
                        Object.DestroyImmediate(c);
                    }
                }
                // Then every other non-visual component.
                foreach (Component c in clone.GetComponentsInChildren<Component>(true))
                {
                    if (c == null || c is Transform || c is ParticleSystem || c is ParticleSystemRenderer || c is Light ||
                        c is MeshRenderer || c is MeshFilter || c is TrailRenderer || c is LineRenderer)
                    {
                        continue;
                    }
                    // Any remaining component outside the visual allow-list is removed here,
                    // whether or not it is a script.
                    Object.DestroyImmediate(c);
                }
                // Detached with worldPositionStays false, so its local values become world values
                // until Fly sets the start position.
                clone.transform.SetParent(null, false);
                clone.SetActive(true);
                foreach (ParticleSystem ps in clone.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Play with true restarts child systems as well.
                    ps.Play(true);
                }
                return clone;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Pickup effect: couldn't copy wisp (" + ex.Message + "); using a plain ball.");
                // After a failed copy the prefab is forgotten and marked as searched, so later
                // wisps, once ObjectDB is loaded, go straight to the plain sphere.
                _wispPrefab = null;
                _lookedForWisp = true;
                return null;
            }
        }

        static GameObject PlainBall()
        {
            GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Destroy is deferred, so the collider lingers until the end of the frame.
            Object.Destroy(ball.GetComponent<Collider>());
            ball.transform.localScale = Vector3.one * 0.2f;
            MeshRenderer mr = ball.GetComponent<MeshRenderer>();
            // If GroupMaterial returns null, the primitive's default material stays.
            Material m = Visuals.GroupMaterial(_pendingGroup);
            if (m != null)
            {
                mr.sharedMaterial = m;
            }
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return ball;
        }
    }
}
