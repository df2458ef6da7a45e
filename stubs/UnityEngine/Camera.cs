// Stand-in for the Unity engine's Camera (UnityEngine).
namespace UnityEngine
{
    /// <summary>
    /// A camera: it keeps its projection settings and computes screen-space conversions from
    /// them and its transform, but renders nothing (a render leaves the target texture as it
    /// was).
    /// </summary>
    public class Camera : Behaviour
    {
        [SerializeField] private float FieldOfView = 60f;

        [SerializeField] private float NearClip = 0.3f;

        [SerializeField] private float FarClip = 1000f;

        [SerializeField] private bool Orthographic;

        [SerializeField] private float OrthographicSize = 5f;

        [SerializeField] private float FocalLength = 50f;

        [SerializeField] private RenderTexture TargetTexture;

        /// <summary>
        /// The first enabled camera tagged "MainCamera", or null.
        /// </summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsOfType<Camera>())
                {
                    if (camera.enabled && camera.gameObject.tag == "MainCamera")
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        public float nearClipPlane
        {
            get { return NearClip; }
            set { NearClip = value; }
        }

        public float farClipPlane
        {
            get { return FarClip; }
            set { FarClip = value; }
        }

        public float orthographicSize
        {
            get { return OrthographicSize; }
            set { OrthographicSize = value; }
        }

        public float focalLength
        {
            get { return FocalLength; }
            set { FocalLength = value; }
        }

        public RenderTexture targetTexture
        {
            get { return TargetTexture; }
            set { TargetTexture = value; }
        }

        private int PixelWidth
        {
            get { return TargetTexture != null ? TargetTexture.width : Screen.width; }
        }

        private int PixelHeight
        {
            get { return TargetTexture != null ? TargetTexture.height : Screen.height; }
        }

        private float Aspect
        {
            get { return PixelHeight > 0 ? (float)PixelWidth / PixelHeight : 1f; }
        }

        /// <summary>
        /// Copies the other camera's settings (not its transform's parent or target).
        /// </summary>
        public void CopyFrom(Camera other)
        {
            FieldOfView = other.FieldOfView;
            NearClip = other.NearClip;
            FarClip = other.FarClip;
            Orthographic = other.Orthographic;
            OrthographicSize = other.OrthographicSize;
            FocalLength = other.FocalLength;
            TargetTexture = other.TargetTexture;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
        }

        /// <summary>
        /// The body is empty, so nothing is drawn and the target texture keeps its pixels, unlike
        /// Unity, where Render draws the camera's view into its target texture or the screen.
        /// </summary>
        public void Render()
        {
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            return new Vector3(position.x / PixelWidth, position.y / PixelHeight, position.z);
        }

        /// <summary>
        /// The ray from the camera through a screen point, starting on the near plane.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            float x = position.x / PixelWidth * 2f - 1f;
            float y = position.y / PixelHeight * 2f - 1f;
            Quaternion rotation = transform.rotation;
            if (Orthographic)
            {
                Vector3 local = new Vector3(x * OrthographicSize * Aspect, y * OrthographicSize, NearClip);
                return new Ray(transform.position + rotation * local, rotation * Vector3.forward);
            }
            float halfHeight = (float)System.Math.Tan(FieldOfView * 0.5f * System.Math.PI / 180.0);
            Vector3 direction = new Vector3(x * halfHeight * Aspect, y * halfHeight, 1f);
            Vector3 worldDirection = (rotation * direction).normalized;
            return new Ray(transform.position + worldDirection * (NearClip / Vector3.Dot(worldDirection, rotation * Vector3.forward)), worldDirection);
        }
    }
}
