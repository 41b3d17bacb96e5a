// Stand-in for Unity's assets and screen-space helpers (UnityEngine): textures, sprites, camera,
// canvas, CanvasRenderer, RectTransformUtility, JsonUtility.FromJson (handing on to System.Text.Json
// with fields) and Resources.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; set; } = 64;
        public int height { get; set; } = 64;
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D whiteTexture => _white ??= new Texture2D(4, 4) { name = "UnityWhite" };
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Only a name is kept: rect, pivot and pixelsPerUnit are ignored and the sprite holds no
        /// texture. Unity's Sprite keeps all of these.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { name = texture != null ? texture.name : "Sprite" };
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Returns the first Camera found, whatever its tag. Unity returns the first enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main => FindFirstObjectByType<Camera>();
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public Camera worldCamera { get; set; }


        public Canvas rootCanvas
        {
            get
            {
                Canvas found = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.gameObject.GetComponent<Canvas>();
                    if (c != null) found = c;
                }
                return found;
            }
        }

        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasRenderer : Component
    {
        private float _alpha = 1f;
        public void SetAlpha(float alpha) => _alpha = alpha;
    }

    public static class RectTransformUtility
    {
        // Overlay canvas only: a screen point is the world point.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);

        /// <summary>
        /// Subtracts the rect's world position and ignores the camera, rotation and scale, then
        /// always returns true. Unity maps the point into the rect's local space and returns false
        /// when the point cannot reach the rect's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 p = rect.position;
            localPoint = new Vector2(screenPoint.x - p.x, screenPoint.y - p.y);
            return true;
        }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            return JsonSerializer.Deserialize<T>(json, Options);
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, assets and inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.Live.Values.OrderBy(o => o.GetInstanceID()).OfType<T>().ToArray();
    }
}
