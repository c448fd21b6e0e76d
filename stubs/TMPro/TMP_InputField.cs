// Stand-in for TextMesh Pro (TMPro): TMP_InputField keeps its text (shown through its text component), takes focus on a
// click (loses it on a press elsewhere) and, while it has it, the characters typed (Input.inputString; '\b' erases one).
using UnityEngine;
using UnityEngine.EventSystems;

namespace TMPro
{
    public class TMP_InputField : UnityEngine.UI.Selectable, IPointerClickHandler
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
        // Focus: whether typing goes into the field.
        public override void Select() { isFocused = true; }
        public void ActivateInputField() { isFocused = true; }
        public void DeactivateInputField() { isFocused = false; }
        public void OnPointerClick(PointerEventData eventData) { if (IsInteractable()) isFocused = true; }

        void Update()
        {
            if (Input.GetMouseButtonDown(0) && (Input.PointerObject == null || !Input.PointerObject.transform.IsChildOf(transform))) isFocused = false;
            if (!isFocused || Input.inputString == "") return;
            string t = m_Text;
            foreach (char c in Input.inputString)
                if (c == '\b') { if (t.Length > 0) t = t.Substring(0, t.Length - 1); }
                else if (c == '\n' || c == '\r') { isFocused = false; break; }
                else t += c;
            text = t;
        }
    }
}
