/*
 * Keeps a static registry of every camera renderer that has run Awake, so a caller can switch all
 * renderers tagged with the given identifiers on or off at once. Both registration and the
 * toggling loop lock the shared list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Display.LED
{
    public class CameraRenderer : MonoBehaviour
    {
        private static readonly List<CameraRenderer> renderers = new List<CameraRenderer>();

        [SerializeField] private CameraRendererCameraIdentifier identifier;

        private void Awake()
        {
            lock (renderers)
            {
                renderers.Add(this);
            }
        }

        public static void SetRenderAllowedStateForCameras(List<CameraRendererCameraIdentifier> cameras, bool allowed)
        {
            lock (renderers)
            {
                foreach (var renderer in renderers)
                {
                    if (cameras.Contains(renderer.identifier))
                    {
                        // Disabling the component stops Unity's per-frame callbacks on it;
                        // renderers whose identifiers are not in the list are left as they are.
                        renderer.enabled = allowed;
                    }
                }
            }
        }
    }
}
