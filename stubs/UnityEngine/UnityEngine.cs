// Stand-in for the Unity engine, which can't run here: only the members that the plug-in's
// scripts, its tests and its example call. It stores what it is given and renders nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// Here Log writes to standard output and LogError to standard error. Unity sends both to
        /// its Console and log.
        /// </summary>
        public static void Log(object message) { Console.Out.WriteLine(message); }
        public static void LogError(object message) { Console.Error.WriteLine(message); }
    }

    public static class Application
    {
        /// <summary>
        /// Here this is the program's own folder, without a trailing separator. In the Unity editor
        /// it is the project's Assets folder.
        /// </summary>
        public static string dataPath { get { return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar); } }
        /// <summary>
        /// Always false here, unlike Unity, where it is true inside the editor.
        /// </summary>
        public static bool isEditor { get { return false; } }
    }

    public static class Resources
    {
        //! reads <path>.mat from any folder named Resources under Application.dataPath
        public static Object Load(string path, Type systemTypeInstance)
        {
            // This Load finds only materials, parsed from .mat text, and gives null for any other
            // type. Unity loads any asset type from Resources folders.
            if (systemTypeInstance != typeof(Material))
                return null;
            foreach (string folder in Directory.EnumerateDirectories(Application.dataPath, "Resources", SearchOption.AllDirectories))
            {
                string file = Path.Combine(folder, path + ".mat");
                if (File.Exists(file))
                    return new Material(Path.GetFileNameWithoutExtension(file), File.ReadAllLines(file));
            }
            return null;
        }
    }

    public class Object
    {
        public string name { get; set; }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)original.Copy();
        }

        internal virtual Object Copy() { return (Object)MemberwiseClone(); }
    }

    public class Material : Object
    {
        HashSet<string> properties = new HashSet<string>();
        Dictionary<string, Color> colors = new Dictionary<string, Color>();
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        static readonly Regex property = new Regex(@"^\s*-\s*(\w+):\s*(.*)$");
        static readonly Regex colorValue = new Regex(@"\{r:\s*([-\d.eE]+),\s*g:\s*([-\d.eE]+),\s*b:\s*([-\d.eE]+),\s*a:\s*([-\d.eE]+)\}");

        //! a material read from the lines of a Unity .mat file
        internal Material(string name, string[] lines)
        {
            this.name = name;
            foreach (string line in lines)
            {
                Match p = property.Match(line);
                if (!p.Success)
                    continue;
                properties.Add(p.Groups[1].Value);
                Match c = colorValue.Match(p.Groups[2].Value);
                if (c.Success)
                    colors[p.Groups[1].Value] = new Color(number(c, 1), number(c, 2), number(c, 3), number(c, 4));
            }
        }

        static float number(Match m, int group) { return float.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture); }

        internal override Object Copy()
        {
            Material copy = (Material)MemberwiseClone();
            copy.properties = new HashSet<string>(properties);
            copy.colors = new Dictionary<string, Color>(colors);
            copy.textures = new Dictionary<string, Texture>(textures);
            return copy;
        }

        public bool HasProperty(string name) { return properties.Contains(name); }

        public Color color
        {
            get { Color c; colors.TryGetValue("_Color", out c); return c; }
            set { colors["_Color"] = value; properties.Add("_Color"); }
        }

        public Vector2 mainTextureOffset { get; set; }

        public void SetTexture(string name, Texture value) { textures[name] = value; properties.Add(name); }

        public Texture GetTexture(string name) { Texture t; textures.TryGetValue(name, out t); return t; }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        public byte[] data;

        /// <summary>
        /// Width and height are ignored here. Unity creates a texture of that size.
        /// </summary>
        public Texture2D(int width, int height) { }

        /// <summary>
        /// The bytes are kept undecoded and true is returned. Unity decodes PNG or JPG data and
        /// returns false when it cannot.
        /// </summary>
        public bool LoadImage(byte[] data) { this.data = data; return true; }

        public void Apply() { }
    }

    public class Mesh : Object
    {
        List<int[]> subMeshes = new List<int[]> { new int[0] };
        Dictionary<int, List<Vector2>> uvs = new Dictionary<int, List<Vector2>>();

        public Vector3[] vertices { get; set; }
        public Vector3[] normals { get; set; }
        public Vector4[] tangents { get; set; }
        public Color[] colors { get; set; }
        public Rendering.IndexFormat indexFormat { get; set; }

        public int[] triangles
        {
            get { return subMeshes.SelectMany(s => s).ToArray(); }
            set { subMeshes = new List<int[]> { value }; }
        }

        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }

        public void SetTriangles(int[] triangles, int submesh) { subMeshes[submesh] = triangles; }

        public int[] GetTriangles(int submesh) { return subMeshes[submesh]; }

        public void SetUVs(int channel, List<Vector2> uvs) { this.uvs[channel] = new List<Vector2>(uvs); }

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            List<Vector2> set;
            if (this.uvs.TryGetValue(channel, out set))
                uvs.AddRange(set);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color gray { get { return new Color(0.5f, 0.5f, 0.5f, 1f); } }
    }

    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }
}
