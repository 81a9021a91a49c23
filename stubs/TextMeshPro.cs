// Stand-in for TextMeshPro: a text with its colour, outline and font material. It draws nothing.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TextMeshProUGUI : Graphic
    {
        Material instance;

        public string text { get; set; }
        public float outlineWidth { get; set; }
        public Material fontSharedMaterial { get; set; }
        // The first read gives this text a material of its own, copied from the shared one.
        public Material fontMaterial => instance ??= new Material(fontSharedMaterial);

        // Padding only matters to the mesh that TextMeshPro draws, and nothing is drawn here.
        public void UpdateMeshPadding()
        {
        }
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_FaceColor = Shader.PropertyToID("_FaceColor");
        public static readonly int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        public static readonly int ID_GlowColor = Shader.PropertyToID("_GlowColor");
        public static readonly int ID_GlowOffset = Shader.PropertyToID("_GlowOffset");
        public static readonly int ID_GlowInner = Shader.PropertyToID("_GlowInner");
        public static readonly int ID_GlowOuter = Shader.PropertyToID("_GlowOuter");
        public static readonly int ID_GlowPower = Shader.PropertyToID("_GlowPower");
        public const string Keyword_Glow = "GLOW_ON";
    }
}
