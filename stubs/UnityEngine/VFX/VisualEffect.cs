// Stand-in for the Unity engine's VisualEffect and VisualEffectAsset (UnityEngine.VFX).
using System.Collections.Generic;

namespace UnityEngine.VFX
{
    /// <summary>
    /// A compiled effect graph asset.
    /// </summary>
    public class VisualEffectAsset : Object
    {
    }

    /// <summary>
    /// A graph-driven particle effect. It keeps its exposed values and play state; no
    /// particles are simulated, so aliveParticleCount stays 0.
    /// </summary>
    public class VisualEffect : Behaviour
    {
        private readonly Dictionary<string, float> Floats = new Dictionary<string, float>();

        private readonly Dictionary<string, Vector2> Vectors2 = new Dictionary<string, Vector2>();

        private readonly Dictionary<string, Texture> Textures = new Dictionary<string, Texture>();

        private bool Playing = true;

        private int Reinits;

        public VisualEffectAsset visualEffectAsset { get; set; }

        public float playRate { get; set; } = 1f;

        public int aliveParticleCount
        {
            get { return 0; }
        }

        public void Play()
        {
            Playing = true;
        }

        public void Stop()
        {
            Playing = false;
        }

        public void Reinit()
        {
            Reinits++;
        }

        public void SetFloat(string name, float value)
        {
            Floats[name] = value;
        }

        public void SetVector2(string name, Vector2 value)
        {
            Vectors2[name] = value;
        }

        public void SetTexture(string name, Texture value)
        {
            Textures[name] = value;
        }
    }
}
