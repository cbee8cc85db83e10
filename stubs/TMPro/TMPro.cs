// Stand-in for TextMeshPro (TMPro): text components that hold their settings and measure text by a
// plain per-character width (half the font size per character, 1.2 font sizes per line); no rendering.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public enum TextAlignmentOptions { TopLeft = 257, TopRight = 260, Left = 513, Center = 514, MidlineLeft = 4097 }

    public enum TextOverflowModes { Overflow = 0 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_Settings : ScriptableObject
    {
        private static TMP_FontAsset s_DefaultFont;

        /// <summary>The default font, made on first use (again after the engine destroyed it).</summary>
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (s_DefaultFont == null)
                    s_DefaultFont = new TMP_FontAsset { name = "LiberationSans SDF", material = new Material(Shader.Find("TextMeshPro/Distance Field")) };
                return s_DefaultFont;
            }
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private const float CharWidth = 0.5f;
        private const float LineHeight = 1.2f;

        /// <summary>Width of the text area inside the margins; set when the text is laid out (LateUpdate).</summary>
        protected float m_marginWidth;
        private Material m_sharedMaterial;

        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public Material fontSharedMaterial
        {
            get { return m_sharedMaterial != null ? m_sharedMaterial : font != null ? font.material : null; }
            set { m_sharedMaterial = value; }
        }

        public Material fontMaterial { get { return fontSharedMaterial; } set { m_sharedMaterial = value; } }

        public Vector2 GetPreferredValues()
        {
            return GetPreferredValues(text);
        }

        /// <summary>Longest line times half the font size per visible character (rich-text tags
        /// such as &lt;color=...&gt; count nothing), and 1.2 font sizes per line.</summary>
        public Vector2 GetPreferredValues(string text)
        {
            int lines = 1, chars = 0, longest = 0;
            bool inTag = false;
            foreach (char c in text ?? string.Empty)
            {
                if (c == '\n') { lines++; chars = 0; continue; }
                if (c == '<') inTag = true;
                else if (c == '>' && inTag) inTag = false;
                else if (!inTag && ++chars > longest) longest = chars;
            }
            return new Vector2(longest * fontSize * CharWidth, lines * fontSize * LineHeight);
        }

        protected virtual void LateUpdate()
        {
            RectTransform rt = rectTransform;
            m_marginWidth = rt != null ? rt.rect.width : 0f;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
