// Stand-in for Unity's TextMeshPro package: a text and an input field that hold their text.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : Component
    {
        public string text { get; set; } = "";
    }

    public class TMP_InputField : Component
    {
        public string text { get; set; } = "";
    }
}
