// Stand-in for TextMesh Pro (TMPro): the world-space text component TextMeshPro and the UI text component TextMeshProUGUI.
using UnityEngine;

namespace TMPro
{
    public class TextMeshPro : TMP_Text
    {
        protected override float emScale => 0.1f;
        // The sorting of the mesh renderer that would draw it.
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        protected override float emScale => 1f;
    }
}
