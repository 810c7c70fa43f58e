// Stand-in for Unity's UI, event, and scene modules (UnityEngine.UI, .EventSystems, .SceneManagement, .Events): plain objects, no rendering.
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        readonly List<UnityAction> calls = new();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (var c in calls.ToList()) c(); }
    }
}
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current => FindObjectsOfType<EventSystem>().FirstOrDefault();
        /// <summary>
        /// Selection is not recorded in this stub, unlike Unity, which makes the given object the
        /// selected one.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) { }
    }
}
namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name { get; internal set; } }
    /// <summary>
    /// Always a scene named "main" here, whereas Unity returns whichever scene is actually active.
    /// </summary>
    public static class SceneManager { public static Scene GetActiveScene() => new() { name = "main" }; }
}
namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// Only clears the helper in this stub, while Unity's default fills it with a quad covering
        /// the rect in the graphic's color.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }
    public abstract class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { }
    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
    }
    public class VertexHelper
    {
        readonly List<(Vector3, Color32, Vector2)> verts = new(); readonly List<int> indices = new();
        public int currentVertCount => verts.Count;
        public void Clear() { verts.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => verts.Add((position, color, uv0));
        public void AddTriangle(int idx0, int idx1, int idx2) => indices.AddRange(new[] { idx0, idx1, idx2 });
    }
    public struct ColorBlock { public Color normalColor { get; set; } public Color highlightedColor { get; set; } public Color pressedColor { get; set; } public Color selectedColor { get; set; } public Color disabledColor { get; set; } }
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = new() { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.white };
    }
    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new();
    }
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
    public class GraphicRaycaster : UIBehaviour { }
}
