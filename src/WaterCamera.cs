using UnityEngine;
using Five;

namespace Water
{
    /// <summary>
    /// Renders the water; its material carries the tint of the water in use.
    /// </summary>
    public class WaterCamera : SceneSingleton<WaterCamera>
    {
        public Material waterMaterial;

        public void SetColor(Color color)
        {
            waterMaterial.color = color;
        }
    }
}
