// Stand-in for the Unity engine's Shader and Material (UnityEngine).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A shader, known by name; property names map to ids shared by all shaders.
    /// </summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> PropertyIds = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (PropertyIds)
            {
                if (!PropertyIds.TryGetValue(name, out int id))
                {
                    id = PropertyIds.Count + 1;
                    PropertyIds.Add(name, id);
                }
                return id;
            }
        }
    }

    /// <summary>
    /// A material: a shader plus the property values and keywords set on it. A property
    /// exists once a value has been set for it. Floats and ints share one slot per property,
    /// as colours and vectors do.
    /// </summary>
    public class Material : Object
    {
        private enum Slot
        {
            Number,
            Vector,
            Texture,
            TextureScale,
            TextureOffset,
            VectorArray
        }

        private struct Property
        {
            public Slot Slot;
            public int Id;
            public float Number;
            public Vector4 Vector;
            public Texture Texture;
            public Vector4[] VectorArray;
        }

        // Lists of value entries, so that a copied material gets its own values.
        [SerializeField] private List<Property> Properties = new List<Property>();

        [SerializeField] private List<string> Keywords = new List<string>();

        [SerializeField] private Shader MaterialShader;

        [SerializeField] private int RenderQueue = -1;

        private Material()
        {
        }

        public Material(Shader shader)
        {
            MaterialShader = shader;
        }

        public Shader shader
        {
            get { return MaterialShader; }
            set { MaterialShader = value; }
        }

        /// <summary>
        /// The queue set on the material, or 2000 (geometry) when none was set.
        /// </summary>
        public int renderQueue
        {
            // Unity takes the shader's own queue when none is set on the material; this stub falls
            // back to 2000 whatever the shader is.
            get { return RenderQueue >= 0 ? RenderQueue : 2000; }
            set { RenderQueue = value; }
        }

        private int Find(Slot slot, int id)
        {
            for (int i = 0; i < Properties.Count; i++)
            {
                if (Properties[i].Slot == slot && Properties[i].Id == id)
                {
                    return i;
                }
            }
            return -1;
        }

        private Property Get(Slot slot, int id)
        {
            int index = Find(slot, id);
            return index >= 0 ? Properties[index] : new Property { Slot = slot, Id = id };
        }

        private void Set(Property property)
        {
            int index = Find(property.Slot, property.Id);
            if (index >= 0)
            {
                Properties[index] = property;
            }
            else
            {
                Properties.Add(property);
            }
        }

        public bool HasProperty(int nameID)
        {
            foreach (Property property in Properties)
            {
                if (property.Id == nameID)
                {
                    return true;
                }
            }
            return false;
        }

        public void SetFloat(int nameID, float value)
        {
            Set(new Property { Slot = Slot.Number, Id = nameID, Number = value });
        }

        public float GetFloat(int nameID)
        {
            return Get(Slot.Number, nameID).Number;
        }

        public void SetInt(int nameID, int value)
        {
            SetFloat(nameID, value);
        }

        public int GetInt(int nameID)
        {
            return (int)GetFloat(nameID);
        }

        public void SetVector(int nameID, Vector4 value)
        {
            Set(new Property { Slot = Slot.Vector, Id = nameID, Vector = value });
        }

        public Vector4 GetVector(int nameID)
        {
            return Get(Slot.Vector, nameID).Vector;
        }

        public void SetColor(int nameID, Color value)
        {
            SetVector(nameID, new Vector4(value.r, value.g, value.b, value.a));
        }

        public Color GetColor(int nameID)
        {
            Vector4 v = GetVector(nameID);
            return new Color(v.x, v.y, v.z, v.w);
        }

        public void SetTexture(int nameID, Texture value)
        {
            Set(new Property { Slot = Slot.Texture, Id = nameID, Texture = value });
        }

        public void SetTextureScale(int nameID, Vector2 value)
        {
            Set(new Property { Slot = Slot.TextureScale, Id = nameID, Vector = new Vector4(value.x, value.y, 0f, 0f) });
        }

        public void SetTextureOffset(int nameID, Vector2 value)
        {
            Set(new Property { Slot = Slot.TextureOffset, Id = nameID, Vector = new Vector4(value.x, value.y, 0f, 0f) });
        }

        public void SetVectorArray(int nameID, Vector4[] values)
        {
            // Each call replaces the stored array whole, at any length; Unity caps later arrays to
            // the length first set and ignores the extra items.
            Set(new Property { Slot = Slot.VectorArray, Id = nameID, VectorArray = (Vector4[])values.Clone() });
        }

        public void EnableKeyword(string keyword)
        {
            if (!Keywords.Contains(keyword))
            {
                Keywords.Add(keyword);
            }
        }

        public void DisableKeyword(string keyword)
        {
            Keywords.Remove(keyword);
        }

        public bool IsKeywordEnabled(string keyword)
        {
            return Keywords.Contains(keyword);
        }
    }
}
