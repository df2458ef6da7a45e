/*
 * Renders the main camera's view into a render texture and returns it as a Base64 PNG string. In
 * the default path a separate CopyCamera copies the main camera's settings and renders into the
 * texture, leaving the main camera's own target untouched; in the runtime path the main camera
 * renders into the texture and its target is set back to null afterward. The copy camera is
 * switched on by each default render and switched off at Start and after every completed game
 * save.
 */
using System;
using Sirenix.OdinInspector;
using UnityEngine;
using Zenject;
using PC.TerrainGrid;

namespace PC
{
    public class PCScreenshotManager : SerializedMonoBehaviour
    {
        [Inject]
        private IGameManager GameManager;
        
        public Camera CopyCamera;
        public RenderTexture TargetRenderTexture;
        
        private Camera _MainCamera;
        public Camera MainCamera
        {
            get
            {
                // Unity's bool check on an Object treats a destroyed camera as missing, so a
                // destroyed main camera is replaced by querying Camera.main again.
                if (!_MainCamera)
                {
                    _MainCamera = Camera.main;
                }

                return _MainCamera;
            }
        }

        private void Start()
        {
            // Removing before adding keeps the handler from being attached twice if Start runs
            // again.
            GameManager.EventAfterGameSaveCompleted -= OnGameSaved;
            GameManager.EventAfterGameSaveCompleted += OnGameSaved;
            if (MainCamera)
            {
                UpdateRenderTexture();
                ToggleMapCamera(false);
            }
        }

        public void UpdateRenderTexture(bool runtime = false)
        {
            if (!MainCamera)
            {
                return;
            }

            if (runtime)
            {
                MainCamera.targetTexture = TargetRenderTexture;
                MainCamera.Render();
            }
            else
            {
                // The copy camera stays enabled after this render until ToggleMapCamera(false)
                // runs, for example after a save.
                CopyCamera.enabled = true;
                CopyCamera.CopyFrom(MainCamera);
                CopyCamera.focalLength = 0.0f;
                CopyCamera.targetTexture = TargetRenderTexture;
                CopyCamera.Render();
            }
        }

        public string GetMapScreenshotData(bool runtime)
        {
            UpdateRenderTexture(runtime);
            // ReadPixels reads from RenderTexture.active, so the rendered texture is made active
            // only for the read and the previous one is restored afterward.
            RenderTexture rtBackup = RenderTexture.active;
            RenderTexture.active = runtime ? MainCamera.targetTexture : CopyCamera.targetTexture;
            Texture2D screenshotTexture = CaptureScreenshot(TargetRenderTexture.width, TargetRenderTexture.height);
            RenderTexture.active = rtBackup;
            if (runtime)
            {
                // The main camera is returned to rendering to the screen; without this it would
                // keep drawing into the render texture.
                MainCamera.targetTexture = null;
            }
            byte[] bytes = screenshotTexture.EncodeToPNG();
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Reads a rectangle from the origin of whatever render target is active when called, so
        /// callers must set RenderTexture.active first, as GetMapScreenshotData does.
        /// </summary>
        public static Texture2D CaptureScreenshot(int width, int height)
        {
            // Create a new Texture2D with the given size
            Texture2D screenshotTexture = new Texture2D(width, height, TextureFormat.ARGB32, false);

            // Read the pixels from the active render target into the Texture2D
            screenshotTexture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            // Apply uploads the read pixels to the texture; the pixel data is already readable for
            // EncodeToPNG without it.
            screenshotTexture.Apply();

            return screenshotTexture;
        }

        private void OnGameSaved()
        {
            ToggleMapCamera(false);
        }

        public void ToggleMapCamera(bool toggleState)
        {
            CopyCamera.enabled = toggleState;
        }
    
        private void OnDisable()
        {
            GameManager.EventAfterGameSaveCompleted -= OnGameSaved;
        }  
    }   
}
