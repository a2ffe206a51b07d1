using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CraftFromContainerGroups;

// The in-world picture of what's actually connected, drawn while markers or links
// are switched on in the settings.
//
// Two parts:
//   - Each participating container gets a row of small colored spheres sitting above
//     it, one per group it carries. A container in two groups shows two.
//   - Each station is joined by a line to every chest in crafting reach that shares
//     at least one group with it, colored to the first shared group by name.
//
// Materials use the first unlit shader found, starting with `Sprites/Default`.
//
// Everything here is client-side and never serialized.
internal static class Visuals
{
    private const float RefreshInterval = 0.5f;
    private const float BallSize = 0.18f;
    private const float BallSpacing = 0.24f;
    private const float LineWidth = 0.025f;

    private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
    private static GameObject _root;
    private static readonly List<GameObject> Balls = new List<GameObject>();
    private static readonly List<LineRenderer> Lines = new List<LineRenderer>();
    private static Material _baseMaterial;
    private static bool _materialFailed;
    private static float _nextRefresh;
    private static bool _wasShowing;
    // Height above a container's renderers, reused for every ball stacked on it.
    private static readonly Dictionary<ZNetView, float> TopCache = new Dictionary<ZNetView, float>();

    public static void Update()
    {
        // Both parts off, or no local player (menus, loading) hides everything; HideAll runs once,
        // on the switch.
        bool want = Plugin.ModEnabled.Value && Player.m_localPlayer != null
                    && (Plugin.ShowMarkers.Value || Plugin.ShowLinks.Value);
        if (!want)
        {
            if (_wasShowing) HideAll();
            _wasShowing = false;
            return;
        }
        _wasShowing = true;

        // Scene scans and line layout run every 0.5 s at most, not each frame.
        if (Time.time < _nextRefresh) return;
        _nextRefresh = Time.time + RefreshInterval;
        try { Rebuild(); }
        catch (Exception e)
        {
            // Rather than fail on every refresh, switch both parts off.
            Plugin.Log.LogError("Visuals: " + e.Message);
            // Turning the settings off means Update skips Rebuild on later frames until the user
            // switches them back on.
            Plugin.ShowMarkers.Value = false;
            Plugin.ShowLinks.Value = false;
            HideAll();
        }
    }

    // Recompute next frame, e.g. right after an assignment change.
    public static void ForceRefresh() => _nextRefresh = 0f;

    private static void Rebuild()
    {
        if (!EnsureMaterial()) return;
        if (_root == null)
        {
            _root = new GameObject("CFCG_Visuals");
            // Kept across scene loads so the pooled balls and lines under it survive; a destroyed
            // root is recreated here.
            UnityEngine.Object.DontDestroyOnLoad(_root);
        }

        var me = Player.m_localPlayer.transform.position;
        float r = Plugin.VisualRange.Value;
        // Squared distance avoids a square root per container.
        float r2 = r * r;

        // Gather everything of interest once; markers and links use the same set.
        var tagged = new List<Tagged>();
        foreach (var c in Registry.All())
            Add(tagged, c, c is Container, me, r2);

        int ball = 0, line = 0;

        if (Plugin.ShowMarkers.Value)
        {
            foreach (var t in tagged)
            {
                // A container can carry many groups; one ball per group, all in a row.
                var list = t.Groups.OrderBy(g => g, StringComparer.OrdinalIgnoreCase).ToList();
                float top = TopOf(t.View);
                // Centres the row: three balls give offsets -0.24, 0 and +0.24.
                float start = -(list.Count - 1) * BallSpacing / 2f;
                // Spread the row sideways to the camera, flat on the ground plane.
                Vector3 side = Camera.main != null ? Camera.main.transform.right : Vector3.right;
                side.y = 0f;
                // Looking straight down makes the flattened right vector near zero; fall back to
                // world right then.
                side = side.sqrMagnitude > 0.001f ? side.normalized : Vector3.right;

                for (int i = 0; i < list.Count; i++)
                {
                    // Balls are pooled by running index; ones left unused this pass are hidden
                    // below.
                    var go = GetBall(ball++);
                    go.transform.position = new Vector3(t.Pos.x, top, t.Pos.z) + side * (start + i * BallSpacing);
                    go.GetComponent<MeshRenderer>().sharedMaterial = MaterialFor(list[i]);
                    if (!go.activeSelf) go.SetActive(true);
                }
            }
        }

        if (Plugin.ShowLinks.Value)
        {
            float linkRangeSqr = Plugin.Range.Value * Plugin.Range.Value;
            // Both ends must already be within visual range, so a pair inside crafting reach but
            // outside view distance draws no line.
            var chests = tagged.Where(t => t.IsChest).ToList();
            foreach (var station in tagged.Where(t => !t.IsChest))
            foreach (var c in chests)
            {
                // Links follow the crafting reach, not the marker view distance, so a
                // line only shows where crafting can really draw from.
                if ((station.Pos - c.Pos).sqrMagnitude > linkRangeSqr) continue;
                string shared = FirstShared(station.Groups, c.Groups);
                if (shared == null) continue;

                var lr = GetLine(line++);
                // Different heights at each end keep the line from lying flat through the pieces'
                // meshes.
                lr.SetPosition(0, c.Pos + Vector3.up * 0.5f);  // chest side
                lr.SetPosition(1, station.Pos + Vector3.up * 0.8f);  // station side
                lr.sharedMaterial = MaterialFor(shared);
                if (!lr.gameObject.activeSelf) lr.gameObject.SetActive(true);
            }
        }

        // Hide rather than destroy the surplus, so the pool is reused next pass.
        for (int i = ball; i < Balls.Count; i++)
            if (Balls[i].activeSelf) Balls[i].SetActive(false);
        for (int i = line; i < Lines.Count; i++)
            if (Lines[i].gameObject.activeSelf) Lines[i].gameObject.SetActive(false);

        // Bounded, so entries for destroyed containers don't pile up.
        if (TopCache.Count > 512) TopCache.Clear();
    }

    private struct Tagged
    {
        public ZNetView View;
        public Vector3 Pos;
        public HashSet<string> Groups;
        public bool IsChest;
    }

    private static void Add(List<Tagged> list, Component c, bool isChest, Vector3 me, float range2)
    {
        if (c == null) return;
        var nv = Util.NView(c);
        // Views not yet or no longer attached to the network are skipped.
        if (nv == null || !nv.IsValid()) return;
        var pos = c.transform.position;
        if ((pos - me).sqrMagnitude > range2) return;
        var groups = Groups.Of(nv);
        // Pieces with no groups get neither markers nor links.
        if (groups.Count == 0) return;
        list.Add(new Tagged { View = nv, Pos = pos, Groups = groups, IsChest = isChest });
    }

    private static string FirstShared(HashSet<string> a, HashSet<string> b)
    {
        // The alphabetically first shared name, ignoring case, so a pair with several shared
        // groups always gets the same colour, whatever the set order.
        string best = null;
        foreach (var g in a)
            if (b.Contains(g) && (best == null || string.Compare(g, best, StringComparison.OrdinalIgnoreCase) < 0))
                best = g;
        return best;
    }

    // Topmost mesh top, so a table's markers sit over its top rather than at its feet.
    private static float TopOf(ZNetView view)
    {
        if (TopCache.TryGetValue(view, out var cached)) return cached;
        // Default when no enabled MeshRenderer is found: one unit above the pivot.
        float top = view.transform.position.y + 1f;
        var rs = view.GetComponentsInChildren<Renderer>();
        if (rs.Length > 0)
        {
            float hi = float.MinValue;
            // Only enabled mesh renderers count, so particle or skinned renderers don't raise the
            // row.
            foreach (var mr in rs) if (mr is MeshRenderer && mr.enabled && mr.bounds.max.y > hi) hi = mr.bounds.max.y;
            if (hi > float.MinValue) top = hi;
        }
        // Lifts the balls a quarter unit clear of the top surface.
        top += 0.25f;
        // Cached once per view; a piece that later changes shape keeps its first height until the
        // cache is cleared.
        TopCache[view] = top;
        return top;
    }

    // ---- drawing primitives -------------------------------------------------

    private static GameObject GetBall(int index)
    {
        while (Balls.Count <= index)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is removed so markers can't block players or physics.
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.name = "CFCG_Ball";
            go.transform.SetParent(_root.transform, false);
            go.transform.localScale = Vector3.one * BallSize;
            var mr = go.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // New objects start hidden; the caller activates them once positioned.
            go.SetActive(false);
            Balls.Add(go);
        }
        return Balls[index];
    }

    private static LineRenderer GetLine(int index)
    {
        while (Lines.Count <= index)
        {
            var go = new GameObject("CFCG_Line");
            go.transform.SetParent(_root.transform, false);
            var lr = go.AddComponent<LineRenderer>();
            // Each link is a straight two-point segment in world coordinates.
            lr.positionCount = 2;
            lr.useWorldSpace = true;
            lr.startWidth = LineWidth;
            lr.endWidth = LineWidth;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            lr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            go.SetActive(false);
            Lines.Add(lr);
        }
        return Lines[index];
    }

    private static void HideAll()
    {
        // Null checks cover pooled objects destroyed outside this class.
        foreach (var b in Balls) if (b != null && b.activeSelf) b.SetActive(false);
        foreach (var l in Lines) if (l != null && l.gameObject.activeSelf) l.gameObject.SetActive(false);
    }

    private static bool EnsureMaterial()
    {
        if (_baseMaterial != null) return true;
        // After one failed search the shaders are never searched again this session.
        if (_materialFailed) return false;
        // Try likely unlit color shaders in order; if none exist, say so once instead
        // of retrying.
        string[] candidates =
        {
            "Sprites/Default", "Hidden/Internal-Colored", "Unlit/Color",
            "Legacy Shaders/Particles/Alpha Blended"
        };
        foreach (var name in candidates)
        {
            var s = Shader.Find(name);
            if (s == null) continue;
            _baseMaterial = new Material(s) { name = "CFCG_Base" };
            Plugin.Log.LogInfo("Visuals using shader " + name);
            return true;
        }
        _materialFailed = true;
        Plugin.Log.LogWarning("Visuals: no suitable unlit shader found; markers and links are off.");
        return false;
    }

    // Stable color per group name; an instance per group so a recolour is one write.
    internal static Material GroupMaterial(string group)
    {
        // Returns null when no shader exists, so callers must handle a missing material.
        if (!EnsureMaterial()) return null;
        return MaterialFor(group);
    }

    private static Material MaterialFor(string group)
    {
        // A destroyed material is rebuilt instead of returned.
        if (Materials.TryGetValue(group, out var m) && m != null) return m;
        m = new Material(_baseMaterial) { name = "CFCG_" + group };
        var col = ColorFor(group);
        m.color = col;
        // Shaders may read either the material colour or an explicit _Color, so both are set.
        if (m.HasProperty("_Color")) m.SetColor("_Color", col);
        Materials[group] = m;
        return m;
    }

    public static Color ColorFor(string group)
    {
        // Stable across runs and platforms, unlike string.GetHashCode(): the same
        // group name is always the same colour, so a group is recognisable without
        // having to read its name.
        int h = 23;
        // Lower-cased so names differing only in case get the same colour, matching the
        // case-insensitive material cache.
        var lower = group.ToLowerInvariant();
        for (int i = 0; i < lower.Length; i++) unchecked { h = h * 31 + lower[i]; }
        // Masks the sign bit before the modulo, so the hue is always 0–359 degrees; divided into
        // the 0–1 range HSVToRGB wants.
        float hue = (h & 0x7fffffff) % 360 / 360f;
        // Brightness is read at creation; cached materials keep their old colour until
        // ClearMaterials runs.
        var col = Color.HSVToRGB(hue, 0.45f, Plugin.MarkerBrightness.Value);
        col.a = 0.85f;
        return col;
    }

    public static void ClearMaterials()
    {
        // Materials are Unity objects and aren't freed by dropping references, so they are
        // destroyed explicitly.
        foreach (var m in Materials.Values) if (m != null) UnityEngine.Object.Destroy(m);
        Materials.Clear();
    }
}
