// Stand-in for the High Definition Render Pipeline (UnityEngine.Rendering.HighDefinition): light extras, local fog volumes and decal projectors hold their settings.
using UnityEngine;

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }

    /// <summary>HDRP's extra light data; intensity and range are also written to the Light beside it.</summary>
    public partial class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity { get; private set; }
        public LightUnit lightUnit { get; set; } = LightUnit.Candela;
        public float range { get; private set; } = 10f;
        public bool affectDiffuse = true;
        public bool affectSpecular = true;
        public float lightDimmer = 1f;
        public float volumetricDimmer = 1f;
        public float fadeDistance = 10000f;

        public void SetIntensity(float intensity, LightUnit unit)
        {
            this.intensity = intensity;
            lightUnit = unit;
            Light light = GetComponent<Light>();
            if (light != null) light.intensity = intensity;
        }

        public void SetRange(float range)
        {
            this.range = range;
            Light light = GetComponent<Light>();
            if (light != null) light.range = range;
        }
    }

    public partial struct LocalVolumetricFogArtistParameters
    {
        public Color albedo;
        public float meanFreePath;
        public Vector3 size;
        public float distanceFadeStart, distanceFadeEnd;

        public LocalVolumetricFogArtistParameters(Color color, float fogDistance, float extinction)
        {
            albedo = color;
            meanFreePath = fogDistance;
            size = Vector3.one;
            distanceFadeStart = 10000f;
            distanceFadeEnd = 10000f;
        }
    }

    public partial class LocalVolumetricFog : MonoBehaviour
    {
        public LocalVolumetricFogArtistParameters parameters = new LocalVolumetricFogArtistParameters(Color.white, 10f, 0f);
    }

    /// <summary>Projects a material onto surfaces within its box; here it only holds the settings.</summary>
    public partial class DecalProjector : MonoBehaviour
    {
        public Material material;
        public Vector3 size = new Vector3(1f, 1f, 1f);
        public float fadeFactor = 1f;
        public float drawDistance = 1000f;
    }
}
