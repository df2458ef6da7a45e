using System;
using ModestTree;
using UnityEngine;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Defines a bitmask used for specifying rendering layers in a RenderPipeline.
    /// Supports layer-based operations to enable fine-grained rendering control.
    /// </summary>
    [Serializable]
    public struct RenderingLayerMask
    {
        /// <summary>
        /// Internal integer value used to store the rendering layer mask as a bitmask.
        /// </summary>
        [SerializeField]
        private int m_Mask;

        /// <summary>
        /// Converts the RenderingLayerMask to its underlying integer value.
        /// </summary>
        /// <param name="mask">The RenderingLayerMask instance to convert.</param>
        /// <returns>The integer value representing the RenderingLayerMask.</returns>
        public static implicit operator int(RenderingLayerMask mask) { return mask.m_Mask; }

        /// <summary>
        /// Implicitly converts an integer value to a RenderingLayerMask.
        /// </summary>
        /// <param name="intVal">The integer value to be converted.</param>
        /// <returns>A RenderingLayerMask instance initialized with the specified integer value.</returns>
        public static implicit operator RenderingLayerMask(int intVal) { RenderingLayerMask renderingLayerMask; renderingLayerMask.m_Mask = intVal; return renderingLayerMask; }

        /// <summary>
        /// Represents the value of the rendering layer mask.
        /// This property is used to get or set the bitmask that determines rendering layers.
        /// </summary>
        public int value { get => m_Mask; set => m_Mask = value; }

        /// <summary>
        /// Converts a layer index to its corresponding name from the currently active Scriptable Render Pipeline's 
        /// rendering layer mask names.
        /// </summary>
        /// <param name="layer">The index of the layer to be converted.</param>
        /// <returns>The name of the layer as defined in the current Scriptable Render Pipeline.</returns>
        public static string LayerToName(int layer) { return GraphicsSettings.currentRenderPipeline.renderingLayerMaskNames[layer]; }

        /// <summary>
        /// Converts the name of a rendering layer to its corresponding layer index based on the currently active 
        /// Scriptable Render Pipeline's rendering layer mask names.
        /// </summary>
        /// <param name="layerName">The name of the rendering layer to find the index for.</param>
        /// <returns>The index of the rendering layer if it exists; otherwise, returns -1.</returns>
        public static int NameToLayer(string layerName) { return GraphicsSettings.currentRenderPipeline.renderingLayerMaskNames.IndexOf(layerName); }

        /// <summary>
        /// Given a set of layer names, returns the corresponding rendering layer mask that includes 
        /// the layers represented by the given names.
        /// </summary>
        /// <param name="layerNames">An array of layer names to be included in the resulting rendering layer mask.</param>
        /// <returns>A rendering layer mask representing the specified layers.</returns>
        public static int GetMask(params string[] layerNames)
        {
            // A null array is rejected, while an empty array returns 0.
            if (layerNames == null)
                throw new ArgumentNullException("layerNames");

            int mask = 0;
            foreach (string name in layerNames)
            {
                // Names missing from the pipeline's list are ignored rather than treated as an
                // error.
                var layer = NameToLayer(name);
                if (layer != -1)
                    mask |= (1 << layer);
            }
            return mask;
        }

        /// <summary>
        /// Converts the current rendering layer mask into a comma-separated string of active layer names,
        /// based on the names defined in the current Scriptable Render Pipeline.
        /// </summary>
        public string GetPrintableString()
        {
            string retVal = "";

            string[] layers = GraphicsSettings.currentRenderPipeline.renderingLayerMaskNames;

            for (int i = 0; i < layers.Length; ++i)
            {
                // The index comes back from the name. If a name appears twice in the list, IndexOf
                // returns the first index for both.
                int layerMaskValue = (1 << NameToLayer(layers[i]));
                // A layer is listed only when its bit is fully set in the mask.
                if ((layerMaskValue & m_Mask) == layerMaskValue)
                {
                    if (retVal.Length > 0)
                    {
                        retVal += ", ";
                    }
                    retVal += layers[i];
                }
            }
            // An empty mask, or one with no named bits, prints as "None".
            return retVal.Length > 0 ? retVal : "None";
        }
    }
}
