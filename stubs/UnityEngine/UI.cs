// Stand-in for the engine's UI image and TextMeshPro's UI text: they keep their colours and material.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
    }
}

namespace TMPro
{
    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;

        public VertexGradient(Color topLeft, Color topRight, Color bottomLeft, Color bottomRight)
        {
            this.topLeft = topLeft; this.topRight = topRight; this.bottomLeft = bottomLeft; this.bottomRight = bottomRight;
        }
    }

    /// <summary>
    /// Setting these properties here only stores the value, while TextMeshPro's own setters also
    /// mark the text for redrawing.
    /// </summary>
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public Material fontSharedMaterial { get; set; }
        public bool enableVertexGradient { get; set; }
        public VertexGradient colorGradient { get; set; }
    }
}
