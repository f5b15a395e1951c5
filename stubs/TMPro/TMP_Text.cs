// Stand-in for the TextMesh Pro plug-in's text components: the text is stored and read back; the stand-in lays the characters out on a simple grid (no font, nothing drawn) so that text info, link hits and preferred sizes have sane values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        /// <summary>Advance of one character and height of one line, as fractions of the font size.</summary>
        const float CharacterWidth = 0.5f;
        const float LineHeight = 1.2f;

        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected float m_fontSize = 36f;
        /// <summary>
        /// fontSizeMax and enableAutoSizing are only stored: unlike TextMesh Pro, the layout here
        /// always uses fontSize and never resizes the text to fit the rect.
        /// </summary>
        [SerializeField] protected float m_fontSizeMax = 72f;
        [SerializeField] protected bool m_enableAutoSizing;
        /// <summary>
        /// Style, alignment and overflow mode are only stored and do not mark the text dirty. Every
        /// layout here is placed from the top-left corner, unclipped and unstyled, whatever they
        /// hold, unlike TextMesh Pro.
        /// </summary>
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected Vector4 m_margin = Vector4.zero;
        [SerializeField] protected float m_characterSpacing;
        /// <summary>
        /// Only stored: unlike TextMesh Pro, no character past this count is hidden here.
        /// </summary>
        [SerializeField] protected int m_maxVisibleCharacters = 99999;

        TMP_TextInfo m_textInfo;
        bool m_isLayoutDirty = true;
        float m_preferredWidth;
        float m_preferredHeight;

        public virtual string text
        {
            get => m_text;
            set
            {
                if (m_text == value)
                    return;
                m_text = value ?? string.Empty;
                SetVerticesDirty();
            }
        }

        public void SetText(string sourceText, bool syncTextInputBox = true) => text = sourceText;

        public void SetText(string sourceText, float arg0) => text = Format(sourceText, arg0, 0f, 0f);

        public void SetText(string sourceText, float arg0, float arg1) => text = Format(sourceText, arg0, arg1, 0f);

        public void SetText(string sourceText, float arg0, float arg1, float arg2) => text = Format(sourceText, arg0, arg1, arg2);

        /// <summary>Fills {n} or {n:d} (d decimals) with the nth argument.</summary>
        static string Format(string source, float arg0, float arg1, float arg2)
        {
            if (source == null)
                return string.Empty;
            var sb = new StringBuilder(source.Length);
            for (int i = 0; i < source.Length; i++)
            {
                int close = source[i] == '{' ? source.IndexOf('}', i) : -1;
                if (close > i + 1 && source[i + 1] >= '0' && source[i + 1] <= '2'
                    && (close == i + 2 || (source[i + 2] == ':' && int.TryParse(source.Substring(i + 3, close - i - 3), out _))))
                {
                    float arg = source[i + 1] == '0' ? arg0 : source[i + 1] == '1' ? arg1 : arg2;
                    string formatted = close == i + 2
                        ? arg.ToString(CultureInfo.InvariantCulture)
                        : arg.ToString("F" + source.Substring(i + 3, close - i - 3), CultureInfo.InvariantCulture);
                    sb.Append(formatted);
                    i = close;
                }
                else
                {
                    sb.Append(source[i]);
                }
            }
            return sb.ToString();
        }

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public float fontSize
        {
            get => m_fontSize;
            set
            {
                m_fontSize = value;
                SetVerticesDirty();
            }
        }

        public float fontSizeMax
        {
            get => m_fontSizeMax;
            set => m_fontSizeMax = value;
        }

        public bool enableAutoSizing
        {
            get => m_enableAutoSizing;
            set => m_enableAutoSizing = value;
        }

        public FontStyles fontStyle
        {
            get => m_fontStyle;
            set => m_fontStyle = value;
        }

        public TextAlignmentOptions alignment
        {
            get => m_textAlignment;
            set => m_textAlignment = value;
        }

        public TextOverflowModes overflowMode
        {
            get => m_overflowMode;
            set => m_overflowMode = value;
        }

        public Vector4 margin
        {
            get => m_margin;
            set
            {
                m_margin = value;
                SetVerticesDirty();
            }
        }

        public float characterSpacing
        {
            get => m_characterSpacing;
            set
            {
                m_characterSpacing = value;
                SetVerticesDirty();
            }
        }

        public int maxVisibleCharacters
        {
            get => m_maxVisibleCharacters;
            set => m_maxVisibleCharacters = value;
        }

        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_isLayoutDirty)
                    GenerateTextInfo();
                return m_textInfo;
            }
        }

        public float preferredWidth
        {
            get
            {
                if (m_isLayoutDirty)
                    GenerateTextInfo();
                return m_preferredWidth;
            }
        }

        public float preferredHeight
        {
            get
            {
                if (m_isLayoutDirty)
                    GenerateTextInfo();
                return m_preferredHeight;
            }
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) => UpdateGeometry();

        /// <summary>Would upload the edited mesh data; nothing is drawn.</summary>
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }

        /// <summary>The layout is redone at once while active, else when next read.</summary>
        public override void SetVerticesDirty()
        {
            m_isLayoutDirty = true;
            base.SetVerticesDirty();
        }

        protected override void UpdateGeometry()
        {
            GenerateTextInfo();
            TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
        }

        /// <summary>Strips the rich-text tags, notes the links, and places each character on a fixed grid inside the rect and its margins.</summary>
        void GenerateTextInfo()
        {
            var info = m_textInfo ?? new TMP_TextInfo(this);
            var characters = new List<TMP_CharacterInfo>();
            var links = new List<TMP_LinkInfo>();
            var lines = new List<TMP_LineInfo>();

            float advance = m_fontSize * CharacterWidth + m_characterSpacing * 0.01f * m_fontSize;
            float lineHeight = m_fontSize * LineHeight;
            Rect rect = rectTransform != null ? rectTransform.rect : default;
            float left = rect.xMin + m_margin.x;
            float top = rect.yMax - m_margin.y;

            int visibleCount = 0;
            int line = 0;
            int lineStart = 0;
            float x = 0f;
            float widest = 0f;
            int openLink = -1;
            string source = m_text ?? string.Empty;

            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                // Any tag with content is dropped here, whatever its name, while TextMesh Pro
                // shows an unknown tag as literal text. Only link, /link, br and sprite have an
                // effect, and "<>" or a '<' with no later '>' stays as text.
                if (c == '<')
                {
                    int close = source.IndexOf('>', i + 1);
                    if (close > i + 1)
                    {
                        string tag = source.Substring(i + 1, close - i - 1);
                        string lower = tag.ToLowerInvariant();
                        i = close;
                        if (lower.StartsWith("link"))
                        {
                            string id = tag.Length > 5 ? tag.Substring(5).Trim('"', '\'') : string.Empty;
                            openLink = links.Count;
                            links.Add(new TMP_LinkInfo { textComponent = this, linkTextfirstCharacterIndex = characters.Count, linkId = id });
                        }
                        else if (lower == "/link" && openLink >= 0)
                        {
                            TMP_LinkInfo link = links[openLink];
                            link.linkTextLength = characters.Count - link.linkTextfirstCharacterIndex;
                            links[openLink] = link;
                            openLink = -1;
                        }
                        else if (lower == "br")
                        {
                            c = '\n';
                        }
                        else if (lower.StartsWith("sprite"))
                        {
                            // A sprite tag becomes one placeholder square the size of a character;
                            // no sprite asset is looked up.
                            c = '\u25A1';
                        }
                        if (c == '<')
                            continue;
                    }
                }

                bool visible = !char.IsWhiteSpace(c) && !char.IsControl(c);
                float yTop = top - line * lineHeight;
                var ci = new TMP_CharacterInfo
                {
                    character = c,
                    index = i,
                    isVisible = visible,
                    lineNumber = line,
                    materialReferenceIndex = 0,
                    vertexIndex = visible ? visibleCount * 4 : 0,
                    bottomLeft = new Vector3(left + x, yTop - lineHeight, 0f),
                    topRight = new Vector3(left + x + advance, yTop, 0f)
                };
                characters.Add(ci);
                if (visible)
                    visibleCount++;

                if (c == '\n')
                {
                    lines.Add(MakeLine(lineStart, characters.Count - 1, x));
                    widest = Mathf.Max(widest, x);
                    line++;
                    lineStart = characters.Count;
                    x = 0f;
                }
                else
                {
                    // Lines break only at a newline or <br>; unlike TextMesh Pro, nothing wraps at
                    // the rect's width.
                    x += advance;
                }
            }
            if (openLink >= 0)
            {
                TMP_LinkInfo link = links[openLink];
                link.linkTextLength = characters.Count - link.linkTextfirstCharacterIndex;
                links[openLink] = link;
            }
            lines.Add(MakeLine(lineStart, characters.Count - 1, x));
            widest = Mathf.Max(widest, x);

            // Only positions and colours are filled; uvs0 and uvs2 stay zero, as no font atlas is
            // used.
            var mesh = new TMP_MeshInfo
            {
                vertices = new Vector3[visibleCount * 4],
                uvs0 = new Vector2[visibleCount * 4],
                uvs2 = new Vector2[visibleCount * 4],
                colors32 = new Color32[visibleCount * 4]
            };
            Color32 vertexColor = color;
            foreach (TMP_CharacterInfo ci in characters)
            {
                if (!ci.isVisible)
                    continue;
                int v = ci.vertexIndex;
                mesh.vertices[v] = ci.bottomLeft;
                mesh.vertices[v + 1] = new Vector3(ci.bottomLeft.x, ci.topRight.y, 0f);
                mesh.vertices[v + 2] = ci.topRight;
                mesh.vertices[v + 3] = new Vector3(ci.topRight.x, ci.bottomLeft.y, 0f);
                for (int k = 0; k < 4; k++)
                    mesh.colors32[v + k] = vertexColor;
            }

            info.characterCount = characters.Count;
            info.characterInfo = characters.ToArray();
            info.lineCount = characters.Count == 0 ? 0 : lines.Count;
            info.lineInfo = lines.ToArray();
            info.linkCount = links.Count;
            info.linkInfo = links.ToArray();
            info.meshInfo = new[] { mesh };
            m_textInfo = info;
            m_isLayoutDirty = false;

            m_preferredWidth = widest + m_margin.x + m_margin.z;
            m_preferredHeight = (characters.Count == 0 ? 0 : lines.Count) * lineHeight + m_margin.y + m_margin.w;
        }

        static TMP_LineInfo MakeLine(int first, int last, float length) => new TMP_LineInfo
        {
            firstCharacterIndex = first,
            lastCharacterIndex = last,
            characterCount = last - first + 1,
            length = length
        };
    }

    public class TextMeshProUGUI : TMP_Text, ILayoutElement
    {
        public float minWidth => 0f;
        public float flexibleWidth => -1f;
        public float minHeight => 0f;
        public float flexibleHeight => -1f;
        public int layoutPriority => 0;

        public void CalculateLayoutInputHorizontal() { }
        public void CalculateLayoutInputVertical() { }
    }

    public class TextMeshPro : TMP_Text
    {
    }

    /// <summary>Stand-in for TextMesh Pro's event hub: listeners are told when a text object has been regenerated.</summary>
    public static class TMPro_EventManager
    {
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();
    }

    public class FastAction<A>
    {
        readonly List<Action<A>> m_Delegates = new List<Action<A>>();

        public void Add(Action<A> rhs)
        {
            if (!m_Delegates.Contains(rhs))
                m_Delegates.Add(rhs);
        }

        public void Remove(Action<A> rhs) => m_Delegates.Remove(rhs);

        public void Call(A a)
        {
            foreach (Action<A> d in m_Delegates.ToArray())
                d(a);
        }
    }

    public static class TMP_TextUtilities
    {
        /// <summary>The index of the link whose characters lie under the screen position, or -1.</summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            if (text == null || text.rectTransform == null)
                return -1;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(text.rectTransform, position, camera, out Vector2 local))
                return -1;
            TMP_TextInfo info = text.textInfo;
            for (int l = 0; l < info.linkCount; l++)
            {
                TMP_LinkInfo link = info.linkInfo[l];
                for (int i = 0; i < link.linkTextLength; i++)
                {
                    TMP_CharacterInfo ci = info.characterInfo[link.linkTextfirstCharacterIndex + i];
                    if (local.x >= ci.bottomLeft.x && local.x <= ci.topRight.x && local.y >= ci.bottomLeft.y && local.y <= ci.topRight.y)
                        return l;
                }
            }
            return -1;
        }
    }
}
