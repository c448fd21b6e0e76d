using TMPro;

namespace Managers
{
    /// <summary>
    /// 多语言文字设置
    /// </summary>
    public static class LanguageUtils
    {
        /// <summary>
        /// 设置文字（content 为 null 时保留原文字）。itemName 是文字所属的设置项（"Language" 时各项是各语言自己的名字）；
        /// 文字已由 DataManager 按当前语言取出，这里不再换字体
        /// </summary>
        public static void TextMeshChange(this TMP_Text text, string content = null, string itemName = "")
        {
            if (text == null)
                return;
            if (content != null)
                text.text = content;
        }
    }
}
