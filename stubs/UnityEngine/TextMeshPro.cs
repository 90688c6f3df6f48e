// Stand-in for the engine's text component (TMPro): the text a label shows.
namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text = "";
    }
}
