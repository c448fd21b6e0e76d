// Stand-in for TextMesh Pro (TMPro): text components keep their text, colour, size and alpha; their measures come from the characters (nothing is drawn).
using System.Text;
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

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected float m_fontSize = 36;
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

        // Font units to local units: TextMeshPro (world space) draws an em of fontSize/10 units, UGUI text an em of fontSize pixels.
        protected abstract float emScale { get; }
        static readonly Regex Tags = new Regex("<[^>]*>");

        // What the text shows: rich-text tags removed.
        public string GetParsedText() => Tags.Replace(m_text ?? "", "");

        // Width and height of the text laid out without wrapping: half an em for narrow characters, a full em for wide ones
        // (CJK), 1.2 em a line.
        public Vector2 GetPreferredValues() => Measure(GetParsedText());
        public Vector2 GetPreferredValues(string s) => Measure(Tags.Replace(s ?? "", ""));
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;

        Vector2 Measure(string s)
        {
            if (s.Length == 0) return Vector2.zero;
            float em = fontSize * emScale, width = 0;
            var lines = s.Split('\n');
            foreach (var line in lines)
            {
                float w = 0;
                foreach (char ch in line) w += ch > 0x2E7F ? em : ch == '\r' ? 0 : em * 0.5f;
                width = Mathf.Max(width, w);
            }
            return new Vector2(width, lines.Length * em * 1.2f);
        }

        Bounds bounds;
        // Bounds of the text as last laid out (ForceMeshUpdate), centred on the object.
        public Bounds textBounds { get { if (!meshBuilt) ForceMeshUpdate(); return bounds; } }
        bool meshBuilt;
        public void ForceMeshUpdate() { bounds = new Bounds(Vector3.zero, GetPreferredValues()); meshBuilt = true; }
    }
}
