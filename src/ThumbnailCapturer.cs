/*
 * Captures a square 512x512 snapshot from this object's camera. Capture starts a coroutine that
 * waits for the end of the frame and renders the camera into a temporary render texture with the
 * background canvas hidden. It then copies the pixels into a new Texture2D, restores the camera
 * and hands the texture to the callback. Pressing Space captures one, keeping only the latest in
 * lastCapture.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Water
{
    public class ThumbnailCapturer : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the last instance to wake is the one returned.
        /// </summary>
        static ThumbnailCapturer instance;
        public Texture2D lastCapture;

        public static ThumbnailCapturer Instance
        {
            get
            {
                return instance;
            }
        }

        void Awake()
        {
            instance = this;
        }

        public void Capture(Action<Texture2D> callback)
        {
            StartCoroutine(CaptureCoroutine(callback));
        }

        IEnumerator CaptureCoroutine(Action<Texture2D> callback)
        {
            yield return Five.Wait.ForEndOfFrame;

            var camera = GetComponent<Camera>();
            var ortho = camera.orthographicSize;
            var rt = RenderTexture.GetTemporary(512, 512);

            RenderTexture.active = rt;
            camera.targetTexture = rt;
            // On a square target the view's half-width equals orthographicSize. Multiplying by
            // width/height makes that equal to the screen's original half-width, so the full width
            // fits: size 10 on a 1080x1920 screen becomes 5.625.
            camera.orthographicSize = ortho * ((float)Screen.width / Screen.height);
            // The background canvas is hidden only for this one Render call.
            Five.SceneSingleton<MainController>.Instance.backgroundCanvas.gameObject.SetActive(false);
            camera.Render();
            Five.SceneSingleton<MainController>.Instance.backgroundCanvas.gameObject.SetActive(true);

            var texture = new Texture2D(rt.width, rt.height, TextureFormat.ARGB32, false);
            // ReadPixels copies from RenderTexture.active, which is rt at this point; Apply
            // uploads the pixels to the GPU.
            texture.ReadPixels(new Rect(0f, 0f, rt.width, rt.height), 0, 0);
            texture.Apply();

            // The active target, camera target and size are restored before the callback, so the
            // camera draws to the screen again.
            RenderTexture.active = null;
            camera.targetTexture = null;
            RenderTexture.ReleaseTemporary(rt);
            camera.orthographicSize = ortho;

            // The caller now owns the texture and must Destroy it. Update destroys the previous
            // capture before storing the new one.
            callback(texture);
        }

        void Update()
        {
            if (Input.GetKeyUp(KeyCode.Space))
            {
                Capture((tex) =>
                {
                    if (lastCapture != null)
                    {
                        Destroy(lastCapture);
                    }
                    lastCapture = tex;
                });
            }
        }
    }
}
