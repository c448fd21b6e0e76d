// Stand-in for TextMesh Pro (TMPro): the world-space text component TextMeshPro and the UI text component TextMeshProUGUI.
using UnityEngine;

namespace TMPro
{
    public class TextMeshPro : TMP_Text
    {
        protected override float emScale => 0.1f;
        protected override Vector2 defaultSize => new Vector2(20, 5);
        // The sorting of the renderer that would draw it.
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        protected override float emScale => 1f;
        protected override Vector2 defaultSize => new Vector2(200, 50);
    }
}
