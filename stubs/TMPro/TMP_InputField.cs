// Stand-in for TextMesh Pro (TMPro): TMP_InputField keeps its text (shown through its text component) and whether it has focus.
using UnityEngine;

namespace TMPro
{
    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        [SerializeField] string m_Text = "";
        [SerializeField] TMP_Text m_TextComponent;
        public TMP_Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }
        public string text
        {
            get => m_Text;
            set { m_Text = value ?? ""; if (m_TextComponent != null) m_TextComponent.text = m_Text; }
        }
        bool isFocused;
        // Focus: whether typing would go into the field.
        public override void Select() { isFocused = true; }
        public void ActivateInputField() { isFocused = true; }
        public void DeactivateInputField() { isFocused = false; }
    }
}
