/*
 * Stand-in for Unity's UI Graphic and TextMeshPro's TextMeshProUGUI: only the fields that are set
 * and read; nothing is drawn. canvas is the nearest Canvas up the parents.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;

        public Canvas canvas
        {
            get
            {
                for (var t = transform; t; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c) return c;
                return null;
            }
        }
    }
}

namespace TMPro
{
    public enum TextOverflowModes { Overflow }
    public enum TextAlignmentOptions { TopLeft = 257 }

    public class TMP_FontAsset : Object { }

    public class TextMeshProUGUI : Graphic
    {
        public string text;
        public float fontSize = 36f;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public bool enableWordWrapping = true, richText = true;
        public TextOverflowModes overflowMode;
        public TextAlignmentOptions alignment;
    }
}
