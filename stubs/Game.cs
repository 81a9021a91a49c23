// Stand-in for the game: its scene of prefabs, its portals, its sign, its routed calls and its string
// helpers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    // The prefabs are made here: a sign and a portal, models of boxes.
    void Awake()
    {
        instance = this;
        var sign = Part(gameObject, "sign");
        Part(sign, "plank", new Vector3(0, 0.1f, 0), new Vector3(1.6f, 0.8f, 0.1f));
        var text = Part(Part(sign, "canvas", new Vector3(0, 0.1f, -0.06f)), "text").AddComponent<TextMeshProUGUI>();
        text.fontSharedMaterial = new Material(new Shader("TextMeshPro/Distance Field", "_FaceColor", "_OutlineWidth", "_GlowColor"));
        sign.AddComponent<Sign>().m_textWidget = text;
        Part(sign, "_snappoint", new Vector3(-0.8f, -0.3f, 0));
        Part(sign, "_snappoint", new Vector3(0.8f, -0.3f, 0));
        // Two posts under a lintel, three metres high.
        var portal = Part(gameObject, "portal");
        portal.AddComponent<ZNetView>();
        portal.AddComponent<TeleportWorld>();
        Part(portal, "post", new Vector3(-1.1f, 1.3f, 0), new Vector3(0.3f, 2.6f, 0.3f));
        Part(portal, "post", new Vector3(1.1f, 1.3f, 0), new Vector3(0.3f, 2.6f, 0.3f));
        Part(portal, "lintel", new Vector3(0, 2.8f, 0), new Vector3(2.6f, 0.4f, 0.3f));
        m_prefabs.AddRange(new[] { sign, portal });
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);

    // A part of a model; one with a size is a box that is drawn and that rays hit.
    static GameObject Part(GameObject model, string name, Vector3 at = default, Vector3? size = null)
    {
        var part = new GameObject(name);
        part.transform.localPosition = at;
        part.transform.SetParent(model.transform, false);
        if (size == null) return part;
        part.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size.Value) };
        part.AddComponent<MeshRenderer>();
        part.AddComponent<BoxCollider>().size = size.Value;
        return part;
    }
}

// The network's view of an object; a live one is valid.
public class ZNetView : MonoBehaviour
{
    public bool IsValid() => this != null;
}

public class TeleportWorld : MonoBehaviour
{
    public ZNetView m_nview;
    string text = "";

    void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetText() => text;
    public void SetText(string value) => text = value;

    // The game calls this twice a second. What it does there, the portal's effects and its link to
    // another portal, is not stood in for; it must stay a call that Harmony can patch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePortal()
    {
    }
}

public class Sign : MonoBehaviour
{
    public TextMeshProUGUI m_textWidget;
}

// The game's calls between machines, kept by the stable hash of their names.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public Dictionary<int, Delegate> m_functions = new();
}

public static class StringExtensions
{
    // A hash that is the same in every process, unlike string.GetHashCode (FNV-1a).
    public static int GetStableHashCode(this string text)
    {
        var hash = 2166136261u;
        foreach (var c in text) hash = (hash ^ c) * 16777619u;
        return (int)hash;
    }

    public static string RemoveRichTextTags(this string text) => Regex.Replace(text, "<[^>]*>", "");
}
