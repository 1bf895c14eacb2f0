/*
 * Builds a sky material from the DordaLin/Sky shader and the colour, cover and exposure fields,
 * then makes it the scene skybox. It also sets trilight ambient light and exponential-squared fog
 * to match. Build runs in Awake and is public, so it can be run again after the fields change.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace DordaLin
{
    /// Sky, ambient light and fog: the sky material is built from the colours below and the
    /// scene's render settings are set to match.
    public sealed class WESky : MonoBehaviour
    {
        public Color Zenith      = new Color(0.22f, 0.34f, 0.54f);
        public Color Horizon     = new Color(0.66f, 0.63f, 0.56f);
        public Color Dust        = new Color(0.55f, 0.46f, 0.36f);
        public Vector3 Centre;
        public float CloudCover  = 0.6f;
        public float Exposure    = 1f;
        public float CityDistance = 760f;
        public float LandFrom    = 680f;

        Material sky;

        void Awake() => Build();

        public void Build()
        {
            var sh = Shader.Find("DordaLin/Sky");
            if (sh && sh.isSupported)
            {
                // Made once and kept, so a later Build call updates the same material instead of
                // creating another.
                if (!sky) sky = new Material(sh) { name = "DordaLin sky" };
                sky.SetColor("_Zenith", Zenith);
                sky.SetColor("_Horizon", Horizon);
                sky.SetColor("_Dust", Dust);
                sky.SetFloat("_Cover", CloudCover);
                sky.SetFloat("_Exposure", Exposure);
                RenderSettings.skybox = sky;
            }
            // The ambient and fog settings below are applied even when the sky shader is missing
            // or unsupported, and the ambient colours are fixed rather than taken from the fields.
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(0.52f, 0.56f, 0.62f);
            RenderSettings.ambientEquatorColor = new Color(0.42f, 0.41f, 0.38f);
            RenderSettings.ambientGroundColor = new Color(0.2f, 0.18f, 0.15f);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = 0.0042f;
            // Fog lies 30% of the way from Horizon toward Dust; with the defaults its red is 0.66
            // + 0.3 × (0.55 − 0.66) ≈ 0.63.
            RenderSettings.fogColor = Color.Lerp(Horizon, Dust, 0.3f);
            RenderSettings.defaultReflectionMode = DefaultReflectionMode.Skybox;
        }
    }
}
