using System;
using System.Collections.Generic;
using UnityEngine;

namespace CraftFromContainerGroups
{
    /// A glowing wisp flying from the spot an item was picked up to the chest it
    /// went into — the Demister's ball, tinted for the chest's group.
    internal static class PickupFx
    {
        /// <summary>
        /// Once eight are in flight, any more are dropped, not queued.
        /// </summary>
        private const int MaxActive = 8;       // a holding throws a lot at once
        private const float FlightTime = 0.7f, FadeTime = 0.8f, Scale = 0.45f;

        private static GameObject _wispPrefab;
        private static bool _lookedForWisp;
        private static GameObject _hiddenHolder;
        private static readonly List<Flight> Active = new List<Flight>();

        private class Flight
        {
            public GameObject Go;
            public Vector3 From, To;
            public float Start, Seed;
            public ParticleSystem[] Particles;
            public Light[] Lights;
            public float[] LightBase;
            public bool Landing;       // the particles have stopped, so it dims away
            public float LandedAt;
        }

        /// One wisp from a place in the world to a container.
        public static void Fly(Vector3 from, Container to, string group)
        {
            if (!Plugin.GroundPickupEffect.Value || to == null || Player.m_localPlayer == null)
                return;
            // Chests beyond the visual range get no wisp.
            if (Vector3.Distance(Player.m_localPlayer.transform.position, to.transform.position) > Plugin.VisualRange.Value)
                return;
            if (Active.Count >= MaxActive)
                return;

            GameObject wisp = MakeWisp(group);
            if (wisp == null)
                return;

            // Leaves just above the pickup spot and lands above the chest's origin.
            var f = new Flight
            {
                Go = wisp, From = from + Vector3.up * 0.3f,
                To = to.transform.position + Vector3.up * 0.6f,
                Start = Time.time, Seed = UnityEngine.Random.value * 10f,
                Particles = wisp.GetComponentsInChildren<ParticleSystem>(true),
                Lights = wisp.GetComponentsInChildren<Light>(true),
            };
            // Each light's starting intensity is kept, so the fade scales down from it.
            f.LightBase = new float[f.Lights.Length];
            for (int i = 0; i < f.Lights.Length; i++)
                f.LightBase[i] = f.Lights[i].intensity;

            wisp.transform.position = f.From;
            Active.Add(f);
        }

        /// One sound for a batch, not one per item — the chest's own close sound,
        /// played at the chest nearest you.
        public static void BatchSound(ICollection<Container> receivers)
        {
            if (!Plugin.GroundPickupSound.Value || receivers == null || receivers.Count == 0
                || Player.m_localPlayer == null)
                return;

            Vector3 me = Player.m_localPlayer.transform.position;
            Container near = null;
            float best = float.MaxValue;
            foreach (Container c in receivers)
            {
                if (c == null)
                    continue;
                float d = Vector3.Distance(me, c.transform.position);
                if (d < best) { best = d; near = c; }
            }
            if (near == null || best > Plugin.VisualRange.Value)
                return;

            try
            {
                near.m_closeEffects.Create(near.transform.position, near.transform.rotation);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Pickup sound: " + e.Message);
            }
        }

        // --- updating -------------------------------------------------------

        public static void Update()
        {
            // Walked backwards so RemoveAt doesn't skip the next flight.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                Flight f = Active[i];
                // The object was destroyed elsewhere, so the flight is dropped.
                if (f.Go == null)
                {
                    Active.RemoveAt(i);
                    continue;
                }

                // t runs from 0 to 1 over the 0.7 s flight.
                float t = (Time.time - f.Start) / FlightTime;

                if (!f.Landing)
                {
                    if (t >= 1f)
                    {
                        // Stop shedding new bits but let the trail dissolve on its
                        // own rather than vanish with the wisp.
                        f.Landing = true;
                        f.LandedAt = Time.time;
                        f.Go.transform.position = f.To;
                        foreach (ParticleSystem p in f.Particles)
                            if (p != null)
                                p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                        // The landing frame doesn't also start the fade.
                        continue;
                    }

                    // Smoothstep, easing in and out: t 0.25 gives 0.156, t 0.5 gives 0.5.
                    float e = t * t * (3f - 2f * t);
                    Vector3 pos = Vector3.Lerp(f.From, f.To, e);
                    // Rises 0.6 above the straight line halfway along, and is back on it at both
                    // ends.
                    pos.y += Mathf.Sin(e * Mathf.PI) * 0.6f;            // an arc, not a line
                    // 0.15 of wobble at launch, shrinking to none on arrival.
                    float wobble = (1f - e) * 0.15f;                    // while it's far away
                    pos += new Vector3(
                        Mathf.Sin((Time.time + f.Seed) * 9f),
                        Mathf.Sin((Time.time + f.Seed) * 7f),
                        Mathf.Cos((Time.time + f.Seed) * 8f)) * wobble;
                    f.Go.transform.position = pos;
                }
                else
                {
                    // k falls from 1 to 0 over 0.8 s after landing. A wisp lives about 1.5 s in
                    // all.
                    float k = 1f - (Time.time - f.LandedAt) / FadeTime;
                    for (int li = 0; li < f.Lights.Length; li++)
                        if (f.Lights[li] != null)
                            f.Lights[li].intensity = f.LightBase[li] * Mathf.Clamp01(k);
                    if (k <= 0f)
                    {
                        UnityEngine.Object.Destroy(f.Go);
                        Active.RemoveAt(i);
                    }
                }
            }
        }

        // --- the wisp -------------------------------------------------------

        private static GameObject MakeWisp(string group)
        {
            // Set before PlainBall runs, because it takes no group argument and reads this
            // instead.
            _pendingGroup = group ?? "";
            Color tint = Visuals.ColorFor(group ?? "");

            GameObject prefab = FindWispPrefab();
            GameObject go = prefab != null ? StrippedCopy(prefab) : null;
            if (go == null)
                go = PlainBall();
            if (go == null)
                return null;

            go.name = "CFCG_Wisp";
            go.transform.localScale = Vector3.one * Scale;

            foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = p.main;
                Color c = main.startColor.color;
                // Each particle colour is moved 60% of the way towards the group's tint.
                main.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(c, tint, 0.6f));
                // Particles scale with the hierarchy, so the 0.45 shrink reaches them too.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }

            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                l.color = Color.Lerp(l.color, tint, 0.6f);
                // Capped at 0.8, then scaled by the brightness setting. Range and shadows are cut
                // so many wisps stay cheap.
                l.intensity = Mathf.Min(l.intensity, 0.8f) * Plugin.MarkerBrightness.Value;
                l.range = Mathf.Min(l.range, 2.5f);
                l.shadows = LightShadows.None;
            }

            return go;
        }

        /// The wisp the Demister's ball is, found once and kept.
        private static GameObject FindWispPrefab()
        {
            if (_wispPrefab != null)
                return _wispPrefab;
            if (_lookedForWisp && ObjectDB.instance != null)
                return null;        // looked, and there isn't one
            if (ObjectDB.instance == null)
                return null;        // not yet — try again next time, don't keep the miss
            // Set only once ObjectDB exists, so an early call doesn't count as a miss.
            _lookedForWisp = true;

            foreach (StatusEffect se in ObjectDB.instance.m_StatusEffects)
            {
                // The first Demister effect that carries a ball prefab wins.
                if (se is SE_Demister demister && demister.m_ballPrefab != null)
                {
                    _wispPrefab = demister.m_ballPrefab;
                    Plugin.Log.LogInfo("Pickup effect: using wisp '" + _wispPrefab.name + "'");
                    return _wispPrefab;
                }
            }

            Plugin.Log.LogWarning("Pickup effect: wisp not found, using a plain ball.");
            return null;
        }

        /// A copy of the wisp with nothing that does anything in it.
        ///
        /// Left alone it would act as the Demister's ball, so the copy is emptied
        /// of everything that isn't particles, light or a look.
        private static GameObject StrippedCopy(GameObject prefab)
        {
            try
            {
                if (_hiddenHolder == null)
                {
                    // The holder is inactive, so a copy made under it isn't active, and its
                    // scripts' Awake doesn't run before they are stripped.
                    _hiddenHolder = new GameObject("CFCG_FxHolder");
                    _hiddenHolder.SetActive(false);
                    // Kept across scene loads, so it is only made once.
                    UnityEngine.Object.DontDestroyOnLoad(_hiddenHolder);
                }

                // The flag is restored in finally, so it never stays set even if Instantiate
                // throws.
                bool saved = ZNetView.m_forceDisableInit;
                ZNetView.m_forceDisableInit = true;
                GameObject copy;
                try
                {
                    copy = UnityEngine.Object.Instantiate(prefab, _hiddenHolder.transform);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = saved;
                }

                // Scripts first, since others may depend on them.
                foreach (Component c in copy.GetComponentsInChildren<Component>(true))
                {
                    if (c == null || c is Transform || c is ParticleSystem || c is ParticleSystemRenderer
                        || c is Light || c is MeshRenderer || c is MeshFilter
                        || c is TrailRenderer || c is LineRenderer)
                        continue;
                    if (c is MonoBehaviour)
                        UnityEngine.Object.DestroyImmediate(c);
                }

                // Then everything else that isn't particles, light or a look.
                foreach (Component c in copy.GetComponentsInChildren<Component>(true))
                {
                    if (c == null || c is Transform || c is ParticleSystem || c is ParticleSystemRenderer
                        || c is Light || c is MeshRenderer || c is MeshFilter
                        || c is TrailRenderer || c is LineRenderer)
                        continue;
                    UnityEngine.Object.DestroyImmediate(c);
                }

                // Taken out of the hidden holder, keeping its local values, then switched on.
                copy.transform.SetParent(null, false);
                copy.SetActive(true);
                foreach (ParticleSystem p in copy.GetComponentsInChildren<ParticleSystem>(true))
                    p.Play(true);
                return copy;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Pickup effect: couldn't copy wisp (" + e.Message + "); using a plain ball.");
                _wispPrefab = null;     // don't keep retrying a copy that can't be made
                _lookedForWisp = true;
                return null;
            }
        }

        /// What it becomes when there's no wisp and no copy of one: a small ball
        /// in the group's colour.
        private static GameObject PlainBall()
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The ball has no collider, so it touches nothing on its way.
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.transform.localScale = Vector3.one * 0.2f;
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            Material m = Visuals.GroupMaterial(_pendingGroup);
            if (m != null)
                mr.sharedMaterial = m;      // shared, never destroyed
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        /// The group of the wisp being made, for PlainBall.
        private static string _pendingGroup = "";
    }
}
