// Stand-in for Unity (UnityEngine Camera, Light, Canvas, CanvasGroup, Cursor and their enums): nothing is rendered or lit;
// every setting is kept as set.
namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public float farClipPlane { get; set; } = 1000f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float fieldOfView { get; set; } = 60f;
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;

        // Width over height; until set it follows the target texture (1 when there is none).
        private float _aspect = -1f;
        public float aspect
        {
            get
            {
                if (_aspect > 0f) return _aspect;
                Rect px = pixelRect;
                return px.height > 0f ? px.width / px.height : 1f;
            }
            set => _aspect = value;
        }

        // The first enabled camera on an active object tagged "MainCamera", as the engine picks it.
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsOfType<Camera>())
                {
                    if (camera != null && camera.isActiveAndEnabled && camera.gameObject.tag == "MainCamera") return camera;
                }
                return null;
            }
        }

        // There is no screen: without a target texture the camera covers no pixels.
        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : 0f;
                float h = targetTexture != null ? targetTexture.height : 0f;
                Rect r = rect;
                return new Rect(r.x * w, r.y * h, r.width * w, r.height * h);
            }
        }

        public void Render() { }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public bool useColorTemperature { get; set; }
    }

    public class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        // Canvases are never rebuilt here, so nothing raises this; it only keeps its subscribers.
        public static event WillRenderCanvases preWillRenderCanvases;

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }

        public static void ForceUpdateCanvases() { }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    // There is no pointer; the settings are only kept.
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
