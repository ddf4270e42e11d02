// Stand-in for TextMesh Pro (TMPro): text components and font assets that know their characters.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1 }

    public enum TextAlignmentOptions { Center = 514 }

    public class TMP_FontAsset : Object
    {
        /// <summary>
        /// Stand-in only: the characters that the font holds.
        /// </summary>
        public string characters = "";

        public bool HasCharacter(char character)
        {
            return characters.IndexOf(character) >= 0;
        }
    }

    public static class TMP_Settings
    {
        public static List<TMP_FontAsset> fallbackFontAssets { get; } = new List<TMP_FontAsset>();
    }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; }
        public TMP_FontAsset font { get; set; }
        public FontStyles fontStyle { get; set; }
        public float fontSize { get; set; }
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
}
