// Stand-in for the Unity engine's canvas UI: UnityEngine.UI (Graphic, Image, CanvasScaler),
// UnityEngine.EventSystems (UIBehaviour) and TextMesh Pro's text components. Nothing is drawn;
// each keeps its text, colour and settings.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class CanvasScaler : EventSystems.UIBehaviour
    {
        // The canvas's scale: 1 is one unit a pixel.
        public float scaleFactor { get; set; } = 1f;
    }
}

namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
