/*
 * Puts a copy of the game's sign on top of each portal, showing the portal's name in glowing text.
 * Load patches TeleportWorld.UpdatePortal with Update as a postfix. On a portal's first update
 * Make builds its board from the sign parts Fit measures once, the portal height Top caches per
 * prefab, and the resting height Rest finds by raycasts. Later updates only rewrite changed text.
 * Unload destroys boards and glow materials and clears every cache, so a reload starts fresh.
 */
using Belvodex.Hot;
using HarmonyLib;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Belvodex;

// Every portal says its name. This mod puts that text on a board of the game itself,
// the sign, resting on top of the portal, its text glowing.
public static class Portals
{
    const string Board = "bf_portal_name";
    const string SignPrefab = "sign";
    /// <summary>
    /// Ink is the letters' face color and Halo the glow around them, both applied in Glow.
    /// </summary>
    static readonly Color Ink = new Color(2.2f, 1.8f, 0.9f, 1f);
    static readonly Color Halo = new Color(1.5f, 0.8f, 0.2f, 0.8f);

    static HotHost host;
    static readonly Dictionary<TeleportWorld, Entry> entries = new Dictionary<TeleportWorld, Entry>();
    /// <summary>
    /// Model heights by prefab name, so Top measures each kind of portal once per load.
    /// </summary>
    static readonly Dictionary<string, float> tops = new Dictionary<string, float>();
    static Model model;
    /// <summary>
    /// Set by the first caught error so later errors stay silent until Unload.
    /// </summary>
    static bool failed;

    public static void Load(HotHost from)
    {
        host = from;

        host.Harmony.Patch(AccessTools.Method(typeof(TeleportWorld), "UpdatePortal"),
            postfix: new HarmonyMethod(typeof(Portals), nameof(Update)));
    }

    public static void Unload()
    {
        foreach (var entry in entries.Values)
        {
            if (entry.board != null) Object.Destroy(entry.board);
            if (entry.glow != null) Object.Destroy(entry.glow);
        }
        entries.Clear();
        tops.Clear();
        model = null;
        failed = false;
        host = null;
    }

    static void Update(TeleportWorld __instance)
    {
        // Portals without a valid network view get no board.
        if (host == null || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
        try
        {
            // A board Unity has destroyed compares equal to null, so its entry is rebuilt like a
            // missing one.
            if (!entries.TryGetValue(__instance, out var entry) || entry.board == null)
            {
                // Boards of portals that are gone are forgotten.
                if (entries.Count > 0)
                {
                    // Stale keys are gathered first because removing from a dictionary while
                    // enumerating it throws.
                    var stale = new List<TeleportWorld>();
                    foreach (var (world, kept) in entries)
                        if (world == null || kept.board == null) stale.Add(world);
                    // Each text's glow is a material of its own, which is not destroyed with the board.
                    foreach (var world in stale)
                        if (entries.Remove(world, out var old) && old.glow != null) Object.Destroy(old.glow);
                }

                // With no sign text Make returns null and nothing is stored, so each later update
                // asks again and gets null again from the cached model.
                entry = Make(__instance);
                if (entry == null) return;
                entries[__instance] = entry;
            }

            // Rich-text tags in the name are stripped so they cannot restyle the board.
            var text = __instance.GetText().RemoveRichTextTags();
            // A new entry's shown is null, so its first pass writes the text; afterwards only a
            // changed name is written and logged.
            if (text == entry.shown) return;
            entry.shown = text;
            entry.text.text = text;
            host.Log.LogInfo($"portals: the board at {__instance.transform.position} says '{text}'");
        }
        catch (System.Exception error) { Warn(error); }
    }

    static Entry Make(TeleportWorld portal)
    {
        // A Model without text is cached too, so a game without a usable sign is not searched
        // again until Unload.
        if (model == null) model = Fit();
        if (model.text == null) return null;

        // A clone such as "portal_wood(Clone)" gives the prefab name "portal_wood".
        var prefab = portal.gameObject.name.Split('(')[0].Trim();
        if (!tops.TryGetValue(prefab, out var top)) { top = Top(portal, prefab); tops[prefab] = top; }
        var board = new GameObject(Board) { layer = portal.gameObject.layer };
        board.transform.SetParent(portal.transform, false);
        var rest = Rest(portal, top);
        // Lifting by the plank's lowest point sets that point on the rest height: rest 3.2 and
        // min.y -0.1 put the board at 3.3.
        board.transform.localPosition = new Vector3(0, rest - model.plank.min.y, 0);

        foreach (var part in model.parts) Object.Instantiate(part, board.transform, false);
        // The copied sign parts bring colliders, which are removed so the board adds nothing
        // physical to the portal.
        foreach (var collider in board.GetComponentsInChildren<Collider>(true)) Object.Destroy(collider);

        var text = board.GetComponentInChildren<TextMeshProUGUI>(true);
        var glow = Glow(text);
        host.Log.LogInfo($"portals: the board of {prefab} at {portal.transform.position} rests at {rest:0.00} m, the model is {top:0.00} m high, its text glows with {glow.shader.name}, halo {glow.HasProperty(ShaderUtilities.ID_GlowColor)}");
        return new Entry { board = board, text = text, glow = glow };
    }

    // A bright face without outline and a warm glow around the letters.
    static Material Glow(TextMeshProUGUI text)
    {
        text.color = Color.white;
        text.outlineWidth = 0;
        // Reading fontMaterial gives this text a material instance of its own, which is why Unload
        // destroys it separately.
        var material = text.fontMaterial;
        material.SetColor(ShaderUtilities.ID_FaceColor, Ink);
        material.SetFloat(ShaderUtilities.ID_OutlineWidth, 0);
        material.EnableKeyword(ShaderUtilities.Keyword_Glow);
        material.SetColor(ShaderUtilities.ID_GlowColor, Halo);
        material.SetFloat(ShaderUtilities.ID_GlowOffset, 0);
        material.SetFloat(ShaderUtilities.ID_GlowInner, 0.3f);
        material.SetFloat(ShaderUtilities.ID_GlowOuter, 0.6f);
        material.SetFloat(ShaderUtilities.ID_GlowPower, 0.8f);
        // The glow reaches past the letters, so the mesh padding is recomputed to leave room for
        // it.
        text.UpdateMeshPadding();
        return material;
    }

    // The board is the game's sign: every direct child of its prefab but the snap points,
    // the rendered ones measured together as the plank, and the child that holds its text.
    static Model Fit()
    {
        var found = new Model();
        // Without a ZNetScene, such as before a world loads, no sign is found and the empty model
        // is returned.
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(SignPrefab) : null;
        var sign = prefab != null ? prefab.GetComponent<Sign>() : null;
        if (sign == null || sign.m_textWidget == null)
        {
            host.Log.LogWarning("portals: the game has no sign with a text, portals get no board");
            return found;
        }

        var root = prefab.transform;
        var text = sign.m_textWidget.transform;
        while (text.parent != root) text = text.parent;
        found.text = text.gameObject;

        var names = new List<string>();
        var first = false;
        foreach (Transform part in root)
        {
            // Snap points are left out of the copied parts.
            if (part.name.StartsWith("_snappoint")) continue;
            found.parts.Add(part.gameObject);
            names.Add(part.name);
            foreach (var filter in part.GetComponentsInChildren<MeshFilter>(false))
            {
                if (filter.sharedMesh == null || filter.GetComponent<MeshRenderer>() == null)
                    continue;
                var box = Box(root, filter);
                // The first mesh box starts the plank, so the origin is not swept in.
                if (!first) { found.plank = box; first = true; } else found.plank.Encapsulate(box);
            }
        }
        // With no rendered mesh a unit cube stands in, so Rest still has a width to span.
        if (!first) found.plank = new Bounds(Vector3.zero, Vector3.one);

        host.Log.LogInfo($"portals: the board is a {SignPrefab} of {found.plank.size.x:0.00} by {found.plank.size.y:0.00} by {found.plank.size.z:0.00} m, parts {string.Join(", ", names)}");
        return found;
    }

    // The height of the portal's model, measured on its prefab when the game has one, else
    // on the portal itself.
    static float Top(TeleportWorld portal, string prefab)
    {
        // Measuring the prefab when it exists keeps the height the same for every instance of a
        // kind.
        var original = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        var root = original != null ? original.transform : portal.transform;
        var first = false;
        var top = 0f;
        foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null || filter.GetComponent<MeshRenderer>() == null) continue;
            // Inactive meshes are returned too, so only those active on their whole path up to the
            // root count.
            if (!Shown(filter.transform, root)) continue;
            var height = Box(root, filter).max.y;
            top = first ? Mathf.Max(top, height) : height;
            first = true;
        }
        // A portal with no shown mesh is taken as 3 m high.
        if (!first) top = 3f;
        host.Log.LogInfo($"portals: the model of {prefab} is {top:0.00} m high");
        return top;
    }

    // Eleven rays down across the width of the board; it rests on the highest point of the
    // portal they hit, or on its top when they hit nothing.
    static float Rest(TeleportWorld portal, float top)
    {
        var here = portal.transform;
        var rest = float.MinValue;
        for (var i = 0; i < 11; i++)
        {
            // Spreads eleven points evenly across the plank: min.x -1 and width 2 give -1, -0.8 …
            // 1.
            var local = model.plank.min.x + model.plank.size.x * i / 10f;
            // With top 3 each ray starts 5 m up in the portal's frame and runs 7 m down, ending 2
            // m below its origin.
            foreach (var hit in Physics.RaycastAll(here.TransformPoint(new Vector3(local, top + 2, 0)), -here.up, top + 4, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                // Only the portal's own colliders count, not ground or other objects.
                if (!hit.collider.transform.IsChildOf(here)) continue;
                rest = Mathf.Max(rest, here.InverseTransformPoint(hit.point).y);
            }
        }
        // float.MinValue left means no ray touched the portal.
        return rest == float.MinValue ? top : rest;
    }

    /// <summary>
    /// Checks activeSelf from the part up to, but not including, the root.
    /// </summary>
    static bool Shown(Transform part, Transform root)
    {
        for (var at = part; at != null && at != root; at = at.parent)
            if (!at.gameObject.activeSelf) return false;
        return true;
    }

    static Bounds Box(Transform root, MeshFilter filter)
    {
        // Maps the mesh's local space into the root's local space.
        var measured = root.worldToLocalMatrix * filter.transform.localToWorldMatrix;
        var mesh = filter.sharedMesh.bounds;
        var box = new Bounds(measured.MultiplyPoint3x4(mesh.min), Vector3.zero);
        // Bits 1, 2 and 4 pick the sign per axis: corner 5 is +x, -y, +z.
        for (var corner = 0; corner < 8; corner++)
            box.Encapsulate(measured.MultiplyPoint3x4(mesh.center + Vector3.Scale(mesh.extents,
                new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
        return box;
    }

    static void Warn(System.Exception error)
    {
        // Together with failed this logs at most one warning per load.
        if (failed || host == null) return;
        failed = true;
        host.Log.LogWarning($"portals: a board failed, said only once: {error}");
    }

    class Model
    {
        public GameObject text;
        public Bounds plank;
        public List<GameObject> parts = new();
    }

    class Entry
    {
        public GameObject board;
        public TextMeshProUGUI text;
        public Material glow;
        /// <summary>
        /// The last text written, compared in Update to skip unchanged names.
        /// </summary>
        public string shown;
    }
}
