// Stand-in for TextMesh Pro (TMPro): text components keep their text, colour, size and alpha, and lay the text out in
// their rect (character advances from the character count, wrapping, lines) so that sizes, bounds and line counts are
// real; nothing is drawn. Field names are TMP's serialized ones (m_text, m_fontSize, m_Color...) for scene files.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject { }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
    }

    public struct TMP_CharacterInfo
    {
        public Vector3 bottomLeft, topRight;
    }

    public class TMP_TextInfo
    {
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
    }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected float m_fontSize = 36;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected bool m_enableWordWrapping = true;
        [SerializeField] protected float m_characterSpacing, m_wordSpacing, m_lineSpacing, m_paragraphSpacing;
        [SerializeField] protected Vector4 m_margin;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public bool enableWordWrapping { get => m_enableWordWrapping; set => m_enableWordWrapping = value; }
        // Spacings in hundredths of an em, as TMP has them; margins (left, top, right, bottom) in local units.
        public float characterSpacing { get => m_characterSpacing; set => m_characterSpacing = value; }
        public float wordSpacing { get => m_wordSpacing; set => m_wordSpacing = value; }
        public float lineSpacing { get => m_lineSpacing; set => m_lineSpacing = value; }
        public float paragraphSpacing { get => m_paragraphSpacing; set => m_paragraphSpacing = value; }
        public Vector4 margin { get => m_margin; set => m_margin = value; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public RectTransform rectTransform => (RectTransform)transform;

        // An em in local units: TextMeshPro (world space) draws an em of fontSize/10 units, UGUI text an em of fontSize pixels.
        protected abstract float emScale { get; }
        // The rect a new text component gets (TMP sets it when it finds Unity's default 100 x 100).
        protected abstract Vector2 defaultSize { get; }
        protected virtual void Awake() { if (rectTransform.sizeDelta == new Vector2(100, 100)) rectTransform.sizeDelta = defaultSize; }

        static readonly Regex Tags = new Regex("<[^>]*>");

        // ---- Layout ----
        // Narrow characters advance half an em, wide ones (CJK, full-width) a full em; a line is 1.2 em plus lineSpacing.
        // Lines break at '\n' and, with word wrapping, where the next character would leave the rect (after the last
        // space when the line has one). The first line's top is the rect's top less the top margin.
        readonly TMP_TextInfo info = new TMP_TextInfo();
        Bounds bounds;
        float unwrappedWidth, wrappedHeight;

        public TMP_TextInfo textInfo { get { Layout(); return info; } }
        public Bounds textBounds { get { Layout(); return bounds; } }
        public float preferredWidth { get { Layout(); return unwrappedWidth; } }
        public float preferredHeight { get { Layout(); return wrappedHeight; } }
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) => Layout();

        void Layout()
        {
            string s = Tags.Replace(m_text ?? "", "");
            float em = m_fontSize * emScale, lineHeight = em * (1.2f + m_lineSpacing / 100f);
            Rect r = rectTransform.rect;
            float left = r.xMin + m_margin.x, maxWidth = r.width - m_margin.x - m_margin.z, top = r.yMax - m_margin.y;
            bool wrap = m_enableWordWrapping && maxWidth > 0;

            var chars = new TMP_CharacterInfo[Mathf.Max(8, (m_text ?? "").Length + 1)];
            var lineOf = new int[s.Length];
            var xOf = new float[s.Length];
            var advOf = new float[s.Length];
            var lineWidths = new List<float>();
            var lineTops = new List<float>();
            float x = 0, y = top, unwrapped = 0, unwrappedLine = 0;
            int line = 0, lineStart = 0, lastSpace = -1;
            lineTops.Add(y); lineWidths.Add(0);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '\n')
                {
                    lineOf[i] = line; xOf[i] = x;
                    lineWidths[line] = x; unwrapped = Mathf.Max(unwrapped, unwrappedLine); unwrappedLine = 0;
                    line++; x = 0; y -= lineHeight + em * m_paragraphSpacing / 100f; lineStart = i + 1; lastSpace = -1;
                    lineTops.Add(y); lineWidths.Add(0);
                    continue;
                }
                float adv = ch == '\r' ? 0 : (ch > 0x2E7F ? em : em * 0.5f) + em * m_characterSpacing / 100f + (ch == ' ' ? em * m_wordSpacing / 100f : 0);
                unwrappedLine += adv;
                if (wrap && x + adv > maxWidth && i > lineStart && ch != ' ')
                {
                    // Carry the word after the last space to a new line, or break here when the line has no space.
                    int from = lastSpace >= lineStart ? lastSpace + 1 : i;
                    lineWidths[line] = from > lineStart ? xOf[from - 1] + advOf[from - 1] : 0;
                    line++; y -= lineHeight; x = 0; lineStart = from; lastSpace = -1;
                    lineTops.Add(y); lineWidths.Add(0);
                    for (int j = from; j < i; j++) { lineOf[j] = line; xOf[j] = x; x += advOf[j]; }
                }
                if (ch == ' ') lastSpace = i;
                lineOf[i] = line; xOf[i] = x; advOf[i] = adv; x += adv;
                lineWidths[line] = x;
            }
            unwrapped = Mathf.Max(unwrapped, unwrappedLine);

            // Horizontal alignment within the rect; then the characters' corners and the bounds of the visible ones.
            int h = (int)m_textAlignment & 0xFF;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int i = 0; i < s.Length; i++)
            {
                float lw = lineWidths[lineOf[i]], shift = h == 2 ? (maxWidth - lw) / 2 : h == 4 ? maxWidth - lw : 0;
                float cx = left + Mathf.Max(0, shift) + xOf[i], ct = lineTops[lineOf[i]];
                chars[i].bottomLeft = new Vector3(cx, ct - em);
                chars[i].topRight = new Vector3(cx + advOf[i], ct);
                if (char.IsWhiteSpace(s[i])) continue;
                minX = Mathf.Min(minX, cx); maxX = Mathf.Max(maxX, cx + advOf[i]);
                minY = Mathf.Min(minY, ct - em); maxY = Mathf.Max(maxY, ct);
            }
            info.characterInfo = chars;
            info.lineCount = s.Length == 0 ? 0 : line + 1;
            bounds = minX > maxX ? new Bounds(Vector3.zero, Vector3.zero)
                : new Bounds(new Vector3((minX + maxX) / 2, (minY + maxY) / 2), new Vector3(maxX - minX, maxY - minY));
            unwrappedWidth = unwrapped;
            wrappedHeight = info.lineCount == 0 ? 0 : top - (lineTops[line] - em * 1.2f) + m_margin.y + m_margin.w;
            if (wrappedHeight < 0) wrappedHeight = 0;
        }
    }
}
