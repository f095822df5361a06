// Stand-in for TextMeshPro (TMPro): the members the plug-in uses, plain. Not TextMeshPro.
namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic { public string text; }
    public class TextMeshProUGUI : TMP_Text { }
    public class TMP_InputField : UnityEngine.UI.Selectable { }
}
