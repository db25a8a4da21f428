// Stand-in for the TextMesh Pro text components: texts that keep their text and display settings as plain state.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
        PreserveWhitespace = 2,
        PreserveWhitespaceNoWrap = 3,
    }

    public enum VerticalAlignmentOptions
    {
        Top = 256,
        Middle = 512,
        Bottom = 1024,
        Baseline = 2048,
        Geometry = 4096,
        Capline = 8192,
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Masking = 2,
        Truncate = 3,
    }

    [System.Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
    }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_text = "";

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public bool enableWordWrapping
        {
            get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)alignment & 0xFF00);
            set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF) | (int)value);
        }

        public Material fontSharedMaterial { get; set; }
        public bool richText { get; set; } = true;
        public float lineSpacing { get; set; }
        public Vector4 margin { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }

        // Width of the longest line and height of all lines in the plain layout of textInfo.
        public Vector2 GetPreferredValues(string text)
        {
            TMP_TextInfo info = TMP_TextInfo.Layout(text ?? "", fontSize, richText);
            float width = 0f;
            foreach (TMP_CharacterInfo c in info.characterInfo)
                if (c.character != '\n') width = Mathf.Max(width, c.xAdvance);
            return new Vector2(width, info.lineCount * fontSize * 1.2f);
        }

        public Vector2 GetPreferredValues() => GetPreferredValues(m_text);

        // The box around the visible characters of the plain layout (zero-sized when none is visible).
        public Bounds textBounds
        {
            get
            {
                Bounds? b = null;
                foreach (TMP_CharacterInfo c in textInfo.characterInfo)
                {
                    if (!c.isVisible) continue;
                    var box = new Bounds();
                    box.SetMinMax(new Vector3(c.origin, c.descender, 0f), new Vector3(c.xAdvance, c.ascender, 0f));
                    if (b is Bounds grown)
                    {
                        grown.Encapsulate(box);
                        b = grown;
                    }
                    else b = box;
                }
                return b ?? new Bounds();
            }
        }

        // The text does not fit its rectangle and the overflow mode cuts it.
        public bool isTextTruncated
        {
            get
            {
                if (overflowMode == TextOverflowModes.Overflow || rectTransform is null) return false;
                Vector2 preferred = GetPreferredValues();
                Rect r = rectTransform.rect;
                return preferred.y > r.height || !enableWordWrapping && preferred.x > r.width;
            }
        }

        // The characters and links of the text with its rich-text tags taken out, laid out plainly:
        // one fixed advance of half the font size per character, lines 1.2 font sizes apart.
        public TMP_TextInfo textInfo => TMP_TextInfo.Layout(m_text, fontSize, richText);
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public bool isVisible;
        public float origin;
        public float xAdvance;
        public float ascender;
        public float descender;
        public int lineNumber;
    }

    public struct TMP_LinkInfo
    {
        internal string m_id;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;

        public string GetLinkID() => m_id;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int linkCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = System.Array.Empty<TMP_CharacterInfo>();
        public TMP_LinkInfo[] linkInfo = System.Array.Empty<TMP_LinkInfo>();

        internal static TMP_TextInfo Layout(string text, float fontSize, bool richText)
        {
            var chars = new System.Collections.Generic.List<TMP_CharacterInfo>();
            var links = new System.Collections.Generic.List<TMP_LinkInfo>();
            float advance = fontSize * 0.5f;
            float x = 0f;
            int line = 0;
            int openLink = -1;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // With rich text on, every span from '<' to the next '>' is dropped as a tag,
                // whether or not it names a known tag. TextMesh Pro instead shows an unrecognised
                // tag as literal text. Here only link and /link tags change any state.
                if (richText && c == '<')
                {
                    int close = text.IndexOf('>', i);
                    if (close > i)
                    {
                        string tag = text.Substring(i + 1, close - i - 1);
                        if (tag.StartsWith("link=", System.StringComparison.OrdinalIgnoreCase))
                        {
                            links.Add(new TMP_LinkInfo { m_id = tag.Substring(5).Trim('"', '\''), linkTextfirstCharacterIndex = chars.Count });
                            openLink = links.Count - 1;
                        }
                        else if (tag.Equals("/link", System.StringComparison.OrdinalIgnoreCase) && openLink >= 0)
                        {
                            TMP_LinkInfo l = links[openLink];
                            l.linkTextLength = chars.Count - l.linkTextfirstCharacterIndex;
                            links[openLink] = l;
                            openLink = -1;
                        }
                        i = close;
                        continue;
                    }
                }
                float lineTop = -line * fontSize * 1.2f;
                chars.Add(new TMP_CharacterInfo
                {
                    character = c,
                    index = i,
                    isVisible = !char.IsWhiteSpace(c),
                    origin = x,
                    xAdvance = x + advance,
                    ascender = lineTop + fontSize * 0.8f,
                    descender = lineTop - fontSize * 0.2f,
                    lineNumber = line,
                });
                if (c == '\n')
                {
                    line++;
                    x = 0f;
                }
                else x += advance;
            }
            if (openLink >= 0)
            {
                TMP_LinkInfo l = links[openLink];
                l.linkTextLength = chars.Count - l.linkTextfirstCharacterIndex;
                links[openLink] = l;
            }
            return new TMP_TextInfo
            {
                characterCount = chars.Count,
                characterInfo = chars.ToArray(),
                linkCount = links.Count,
                linkInfo = links.ToArray(),
                lineCount = text.Length == 0 ? 0 : line + 1,
            };
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        /// <summary>
        /// Setting text raises no event here. In TextMesh Pro, a changed text invokes the field's
        /// onValueChanged.
        /// </summary>
        public string text { get; set; } = "";
        /// <summary>
        /// Settable here, unlike TextMesh Pro, where isFocused is read-only and follows the
        /// selection state.
        /// </summary>
        public bool isFocused { get; set; }
    }
}
