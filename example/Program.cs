// Plays the part of the plug-in's Unity importer, which is not in this repo: imports a model
// through the wrapper, with the Unity and engine stand-ins, and prints the tree, meshes and
// materials it made.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;
using VelraDex;
using VelraDex.AssemblyCSharp;
using static VelraDex.AssemblyCSharp.EvnoTec4UnityWrapper;

static class Program
{
    /// <summary>
    /// Read from the JSON file in Main. walk and buildMesh use it for the scale and axis options.
    /// </summary>
    static EvnoTecSettings settings;
    /// <summary>
    /// Holds the part ids that already have a mesh. The same part node can be reached through
    /// several instances during the walk.
    /// </summary>
    static HashSet<int> builtParts = new HashSet<int>();

    /// <summary>
    /// Returns 0 when the import and the walk finish, and 1 after writing the message of any
    /// exception to standard error. args[0] is the model and args[1] is a JSON settings file.
    /// </summary>
    static int Main(string[] args)
    {
        try
        {
            string logFile = Path.Combine(Application.dataPath, "EvnoTec4Unity.log");
            setLogFile(logFile);
            setResourcesFolder(Application.dataPath + "/EvnoTec/Resources");
            initialize();
            Console.WriteLine("engine " + getVersion() + ", log file " + logFile);
            Console.WriteLine("licence " + (checkLicense() ? "valid" : "not valid"));

            if (args.Length < 2)
                throw new Exception("usage: example <model.obj> <settings.json>");
            // IncludeFields makes System.Text.Json fill public fields as well as properties. By
            // default it ignores fields.
            settings = JsonSerializer.Deserialize<EvnoTecSettings>(File.ReadAllText(args[1]), new JsonSerializerOptions { IncludeFields = true });
            // If mapUV is off, -1 goes in place of the UV size. If useLods is off, an empty LOD
            // list is passed. The index flag is passed inverted, so splitTo16BytesIndex = true
            // sends false.
            configure(settings.scaleFactor, settings.orient, settings.mapUV ? settings.mapUV3dSize : -1, settings.treeProcess,
                settings.lodsMode, settings.useLods ? settings.lodSettings : new(), !settings.splitTo16BytesIndex, settings.useMergeFinalAssemblies);

            int assemblyId;
            importFile(args[0], out assemblyId);
            Console.WriteLine("imported " + args[0] + ": progress " + getProgress() + ", status " + getProgressStatus());

            // The walk starts from a path that holds only the root. clear then drops the scene and
            // its materials before the exit.
            walk(new ScenePath(getSceneRoot()), 0);
            clear();
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Prints one line per node and recurses into each child with depth + 1. The indent is two
    /// spaces per level: depth 2 gives four spaces, and that node's mesh lines get six.
    /// </summary>
    static void walk(ScenePath path, int depth)
    {
        int node = path.node();
        string indent = new string(' ', 2 * depth);
        SceneNodeType type = getSceneNodeType(node);
        string line = indent + getNodeName(node) + " (" + type + ")";
        int count;
        double threshold;
        if (isLODGroup(node, out count))
            line += ", LOD group of " + count;
        if (isLOD(node))
            line += ", LOD " + getLODNumber(node, out threshold) + " from " + threshold.ToString("0.###");
        Console.WriteLine(line);

        // Only components of type PART get a mesh. Assemblies and instances are only printed.
        if (type == SceneNodeType.COMPONENT && getComponentType(node) == ComponentType.PART)
            buildMesh(node, indent + "  ");
        foreach (ScenePath child in getChildren(path))
            walk(child, depth + 1);
    }

    static void buildMesh(int part, string indent)
    {
        // HashSet.Add returns false for an id it already holds, so each part is tessellated once.
        if (!builtParts.Add(part))
        {
            Console.WriteLine(indent + "mesh built above");
            return;
        }
        List<Material> materials;
        // Goes from the part to its active shape, then to that shape's tessellation. The mesh is
        // built from the tessellation.
        uint tessellation = (uint)getTessellatedShapeTessellation((uint)getPartActiveShape(part));
        Mesh mesh = getTriangleTessellation(tessellation, true, out materials, settings.scaleFactor, settings.isRightHanded, settings.isZUp);
        // Releases the part straight after use, before the null check, so it is released even when
        // there are no triangles. Tessellating a released part again fails, which is why repeats
        // are caught above.
        afterPartUsed(part);
        if (mesh == null)
        {
            Console.WriteLine(indent + "no triangles");
            return;
        }
        Vector3 v = mesh.vertices[0];
        // triangles joins the indices of all submeshes, so 6 indices print as 2 triangles.
        Console.WriteLine(indent + "mesh: " + mesh.vertices.Length + " vertices, " + mesh.triangles.Length / 3 + " triangles, "
            + mesh.subMeshCount + " submeshes, first vertex (" + v.x + ", " + v.y + ", " + v.z + ")");
        foreach (Material material in materials)
        {
            Color c = material.color;
            // The key under which the material's main texture is stored. It gives null when the
            // material has no texture.
            Texture texture = material.GetTexture("_MainTex");
            Console.WriteLine(indent + "material " + material.name + ": colour (" + c.r + ", " + c.g + ", " + c.b + ", " + c.a + ")"
                + (texture != null ? ", texture " + texture.name : ""));
        }
    }
}
