// Stand-in for Unity's UnityEngine: the few types the plug-in and its host use. Not Unity.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
    }

    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    /// <summary>
    /// Unity's Time.time has no setter, but this stub's does.
    /// </summary>
    public static class Time
    {
        /// <summary>Seconds since the start; the host advances it every frame.</summary>
        public static float time { get; set; }
    }

    public class Object
    {
        public string name { get; set; } = "";
    }

    public class Component : Object
    {
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components;

        /// <summary>
        /// Takes component instances, whereas Unity's constructor takes component types and adds
        /// new components of them.
        /// </summary>
        public GameObject(string name, params Component[] components)
        {
            this.name = name;
            _components = components.ToList();
        }

        public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();
    }
}
