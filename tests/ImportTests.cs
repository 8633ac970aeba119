/*
 * Runs whole imports through the wrapper's static calls and checks what comes out. Each test hands
 * OBJ text, and sometimes MTL text, to import. import writes the files into one temporary folder,
 * restarts and configures the engine on a cleared scene, and imports the model, so each test
 * starts from its own scene. The tests then reach parts through ScenePath and firstPart, build
 * Unity meshes and materials with meshOf, and compare node names, counts, colours and error
 * messages with fixed values. The folder is public so that the licence tests write their files
 * there too.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using VelraDex;
using Xunit;
using static VelraDex.AssemblyCSharp.EvnoTec4UnityWrapper;

// The wrapper and the engine keep state for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvnoTec.Tests
{
    public class ImportTests
    {
        /// <summary>
        /// Created once, when the class is first used. A later import under the same name
        /// overwrites the earlier files.
        /// </summary>
        public static readonly string folder = Directory.CreateTempSubdirectory("evnotec").FullName;

        const string TRIANGLE = "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n";

        //! starts the engine on an empty scene, configures it and imports <name>.obj (and <name>.mtl) written from the given text
        static int import(string name, string obj, string mtl = "", EvnoTecSettings s = null)
        {
            // The default is scale 1 with an empty LOD list. UV mapping is always off, since
            // configure gets -1 for it below.
            s = s ?? new EvnoTecSettings { scaleFactor = 1, lodSettings = new() };
            setResourcesFolder(Application.dataPath + "/EvnoTec/Resources");
            initialize();
            clear();
            // As in the example program, the index flag is passed inverted.
            configure(s.scaleFactor, s.orient, -1, s.treeProcess, s.lodsMode, s.lodSettings, !s.splitTo16BytesIndex, s.useMergeFinalAssemblies);
            File.WriteAllText(Path.Combine(folder, name + ".obj"), obj);
            File.WriteAllText(Path.Combine(folder, name + ".mtl"), mtl);
            int assemblyId;
            importFile(Path.Combine(folder, name + ".obj"), out assemblyId);
            return assemblyId;
        }

        /// <summary>
        /// Follows the first child at each level until it reaches a COMPONENT node. In these scenes
        /// that is the part under the first instance.
        /// </summary>
        static ScenePath firstPart(int root)
        {
            ScenePath path = new ScenePath(root);
            while (getSceneNodeType(path.node()) != SceneNodeType.COMPONENT)
                path = getChildren(path)[0];
            return path;
        }

        /// <summary>
        /// Goes from the part to its active shape, then to its tessellation, then to a Unity mesh.
        /// Scale, mirrorX and zup go to getTriangleTessellation after the materials list.
        /// </summary>
        static Mesh meshOf(int part, out List<Material> materials, float scale = 1, bool mirrorX = false, bool zup = false)
        {
            uint tessellation = (uint)getTessellatedShapeTessellation((uint)getPartActiveShape(part));
            return getTriangleTessellation(tessellation, true, out materials, scale, mirrorX, zup);
        }

        [Fact]
        public void StartsTheEngineAndLogsItsErrors()
        {
            string log = Path.Combine(folder, "engine.log");
            setLogFile(log);
            import("start", TRIANGLE);
            Assert.False(string.IsNullOrEmpty(getVersion()));
            Assert.Throws<Exception>(() => importFile(Path.Combine(folder, "absent.obj"), out _));
            setLogFile("");
            // After an import, and after an import that failed, the log names the file in each
            // case.
            Assert.Contains("import: " + Path.Combine(folder, "start.obj"), File.ReadAllText(log));
            Assert.Contains("absent.obj", File.ReadAllText(log));
        }

        [Fact]
        public void RefusesBatchMode()
        {
            // Runs the built example as a child process with the single argument -batchmode.
            // Program.Main turns any exception into its message on standard error and exit code 1.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll") + " -batchmode") { RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process example = Process.Start(start))
            {
                string error = example.StandardError.ReadToEnd();
                example.WaitForExit();
                Assert.Equal(1, example.ExitCode);
                Assert.Contains("batchmode is a violation", error);
            }
        }

        [Fact]
        public void GivesEachObjectALodGroupFromTheLodSettings()
        {
            var s = new EvnoTecSettings { scaleFactor = 1, lodsMode = LODsMode.ROOT };
            // There are two LOD settings: index 0 from 0.5, and index 1 from 0.25 with the LOW
            // preset. 0.25 is exact in float, so comparing the double threshold with 0.25 holds.
            s.lodSettings = new() { new() { startLod = 0.5f }, new() { index = 1, startLod = 0.25f, preset = MeshQualityPresets.LOW } };
            ScenePath group = getChildren(new ScenePath(import("lods", TRIANGLE, "", s)))[0];
            int count;
            double threshold;
            Assert.True(isLODGroup(group.node(), out count));
            Assert.Equal(2, count);
            Assert.False(isLOD(group.node()));
            List<ScenePath> lods = getChildren(group);
            Assert.Equal("LOD1", getNodeName(lods[1].node()));
            Assert.Equal(1, getLODNumber(lods[1].node(), out threshold));
            Assert.Equal(0.25, threshold);
            Assert.Equal(ComponentType.PART, getComponentType(getChildren(lods[1])[0].node()));

            // Without LODs, the object's node is no group and its child is no LOD.
            s.lodsMode = LODsMode.NONE;
            group = getChildren(new ScenePath(import("lods", TRIANGLE, "", s)))[0];
            Assert.False(isLODGroup(group.node(), out count));
            Assert.False(isLOD(getChildren(group)[0].node()));
        }

        [Fact]
        public void ImportsAFileAndNamesWhatItCannotRead()
        {
            // TrimEnd drops the final newline, so this checks that a last line without one is
            // still read.
            int root = import("import", TRIANGLE.TrimEnd());
            Assert.Equal(getSceneRoot(), root);
            Assert.Equal(1.0, getProgress());
            Assert.Equal("done", getProgressStatus());

            string absent = Path.Combine(folder, "absent.obj");
            Assert.Contains(absent, Assert.Throws<Exception>(() => importFile(absent, out _)).Message);
            Assert.Contains("model.stl", Assert.Throws<Exception>(() => importFile(Path.Combine(folder, "model.stl"), out _)).Message);
            Assert.Contains("broken.obj:2: face index 4", Assert.Throws<Exception>(() => import("broken", "v 0 0 0\nf 1 1 4\n")).Message);
        }

        [Fact]
        public void WalksTheSceneOfTwoObjects()
        {
            // Left gets the first face. The object Empty has no face of its own, and "g Right"
            // names the second. Only Left and Right are expected as children, so an object without
            // faces gives no node.
            int root = import("walk", "v 0 0 0\nv 1 0 0\nv 0 1 0\no Left\nf 1 2 3\no Empty\ng Right\nf 3 2 1\n");
            ScenePath rootPath = new ScenePath(root);
            Assert.Equal(SceneNodeType.ASSEMPLY, getSceneNodeType(root));
            Assert.Equal(ComponentType.ASSEMBLY, getComponentType(root));
            Assert.Equal(2, getChildrenCount(rootPath));
            List<ScenePath> instances = getChildren(rootPath);
            Assert.Equal(new[] { "Left", "Right" }, instances.Select(i => getNodeName(i.node())));

            ScenePath right = instances[1];
            Assert.Equal(AssemblableType.INSTANCE, getAssemblableType(right.node()));
            // The path holds only the root and this instance, so there is no instance above it and
            // -1 is expected.
            Assert.Equal(-1, right.parentInstance());
            Assert.Equal(1f, getLocalMatrix(right.node()).m11);
            ScenePath part = getChildren(right)[0];
            Assert.Equal(right.node(), part.parentInstance());
            Assert.Equal(SceneNodeType.COMPONENT, getSceneNodeType(part.node()));
            Assert.Equal(AssemblableType.COMPONENT, getAssemblableType(part.node()));
            Assert.Equal(ComponentType.PART, getComponentType(part.node()));
            Assert.Equal("Right", getProperty(part.node(), "Name"));
            Assert.Null(getProperty(part.node(), "Colour"));
            Assert.False(isHidden(part));
            Assert.Equal(0, getOccurrenceMaterial(part));
            removeSymmetryMatrices(part.node());

            // The path skips the instance and puts the part right under the root, so each call on
            // it has to throw.
            ScenePath bad = new ScenePath(new[] { root, part.node() });
            Assert.Contains("not a child", Assert.Throws<Exception>(() => isHidden(bad)).Message);
            Assert.Throws<Exception>(() => getOccurrenceMaterial(bad));
            Assert.Throws<Exception>(() => getLocalMatrix(-5));
        }

        [Fact]
        public void BuildsAUnityMeshFromAPart()
        {
            // Two faces with different materials on four vertices. Vertex 1 is only in the Red
            // face and vertex 4 only in the Blue one. All vertices share UV (0.25, 0.75) and
            // normal (0, 0, 1).
            ScenePath part = firstPart(import("mesh", "mtllib mesh.mtl\nv 1 2 3\nv 4 5 6\nv 7 8 9\nv 1 1 1\nvt 0.25 0.75\nvn 0 0 1\n"
                + "usemtl Red\nf 1/1/1 2/1/1 3/1/1\nusemtl Blue\nf 2/1/1 4/1/1 3/1/1\n", "newmtl Red\nKd 1 0 0\nnewmtl Blue\nKd 0 0 1\n"));
            List<Material> materials;
            Mesh mesh = meshOf(part.node(), out materials, 2, true, true);

            // Scale 2 with mirrorX and zup. From the expected values, (1, 2, 3) becomes (2, 4, 6),
            // then x is negated and y and z are exchanged with z negated: (-2, 6, -4).
            Assert.Equal(new Vector3(-2, 6, -4), mesh.vertices[0]);
            // The normal (0, 0, 1) comes out as y = 2, so normals are expected to be scaled and
            // turned like positions.
            Assert.Equal(2f, mesh.normals[0].y);
            var uvs = new List<Vector2>();
            mesh.GetUVs(0, uvs);
            Assert.Equal(new Vector2(0.25f, 0.75f), uvs[3]);
            Assert.Equal(2, mesh.subMeshCount);
            // One submesh per usemtl. In each face the last two indices swap: 1 2 3 becomes 0 2 1,
            // and 2 4 3 becomes 1 2 3.
            Assert.Equal(new[] { 0, 2, 1 }, mesh.GetTriangles(0));
            Assert.Equal(new[] { 1, 2, 3 }, mesh.GetTriangles(1));
            Assert.Equal(new[] { "Red", "Blue" }, materials.Select(m => m.name));
            // Vertex colours come from each face's Kd: red for vertex 1, blue for vertex 4.
            Assert.Equal(new Color(1, 0, 0, 1), mesh.colors[0]);
            Assert.Equal(new Color(0, 0, 1, 1), mesh.colors[3]);

            afterPartUsed(part.node());
            // Once afterPartUsed has run, the part can no longer be tessellated. deletePart then
            // removes it from its instance.
            Assert.Contains("freed", Assert.Throws<Exception>(() => meshOf(part.node(), out materials)).Message);
            deletePart(part.node());
            Assert.Equal(0, getChildrenCount(new ScenePath(part.parentInstance())));
        }

        [Fact]
        public void RejectsMoreThan65534VerticesUnless32BitIndices()
        {
            var obj = new StringBuilder();
            // 65535 vertices, and faces at i = 1, 4, …, 65533, which is 21845 faces. The last face
            // uses vertex 65535, one more than 65534.
            for (int i = 0; i < 65535; i++)
                obj.Append("v ").Append(i).Append(" 0 0\n");
            for (int i = 1; i < 65535; i += 3)
                obj.Append("f ").Append(i).Append(' ').Append(i + 1).Append(' ').Append(i + 2).Append('\n');
            var s = new EvnoTecSettings { scaleFactor = 1, lodSettings = new(), splitTo16BytesIndex = true };
            List<Material> materials;
            int part = firstPart(import("large", obj.ToString(), "", s)).node();
            // With splitTo16BytesIndex set, configure gets false, and building the mesh must fail
            // naming the 65534 limit.
            Assert.Contains("65534", Assert.Throws<Exception>(() => meshOf(part, out materials)).Message);

            s.splitTo16BytesIndex = false;
            part = firstPart(import("large", obj.ToString(), "", s)).node();
            Assert.Equal(UnityEngine.Rendering.IndexFormat.UInt32, meshOf(part, out materials).indexFormat);
        }

        [Fact]
        public void MakesUnityMaterials()
        {
            // wood.png holds three raw bytes that the texture must hand back unchanged.
            File.WriteAllBytes(Path.Combine(folder, "wood.png"), new byte[] { 1, 2, 3 });
            string resources = Path.Combine(Application.dataPath, "Project", "Resources");
            Directory.CreateDirectory(resources);
            // Resources.Load searches every folder named Resources under Application.dataPath, so
            // Brand.mat is found there.
            File.WriteAllText(Path.Combine(resources, "Brand.mat"), "Material:\n  m_Colors:\n  - _Color: {r: 0, g: 1, b: 0, a: 1}\n");
            // One face per material, in this order: Paint, Glass, Wood, Unknown, Brand. So m[0] to
            // m[4] follow the same order.
            string faces = string.Concat(new[] { "Paint", "Glass", "Wood", "Unknown", "Brand" }.Select(m => "usemtl " + m + "\nf 1 2 3\n"));
            ScenePath part = firstPart(import("materials", "mtllib materials.mtl\nv 0 0 0\nv 1 0 0\nv 0 1 0\n" + faces,
                "newmtl Paint\nKd 1 0 0\nnewmtl Glass\nd 0.5\nnewmtl Wood\nmap_Kd wood.png\nnewmtl Brand\nKd 0 0 1\n"));
            List<Material> m;
            meshOf(part.node(), out m);

            // Paint is opaque red and has no _Mode. Glass has d 0.5, gets _Mode and alpha 0.5.
            Assert.False(m[0].HasProperty("_Mode"));
            Assert.Equal(new Color(1, 0, 0, 1), m[0].color);
            Assert.True(m[1].HasProperty("_Mode"));
            Assert.Equal(0.5f, m[1].color.a);
            var texture = (Texture2D)m[2].GetTexture("_MainTex");
            Assert.Equal("wood", texture.name);
            Assert.Equal(new byte[] { 1, 2, 3 }, texture.data);
            // Unknown is used but never defined in the MTL, so it keeps its name and is gray.
            Assert.Equal("Unknown", m[3].name);
            Assert.Equal(Color.gray, m[3].color);
            // The MTL gives Brand blue, but the green of Brand.mat is expected, so a material
            // found through Resources wins over the MTL colour.
            Assert.Equal(new Color(0, 1, 0, 1), m[4].color);

            bool cloned;
            // Each material in the created list must come back from getMaterial as the same
            // object, not a clone.
            foreach (var created in getCreatedMaterials())
            {
                Assert.Same(created.Value, getMaterial(created.Key, out cloned));
                Assert.False(cloned);
            }

            // Without mtllib or usemtl, the single material gets a generated name with that prefix
            // and is gray.
            meshOf(firstPart(import("plain", TRIANGLE)).node(), out m);
            Assert.StartsWith("EvnoTec_NO_MATERIAL_", m[0].name);
            Assert.Equal(Color.gray, m[0].color);
        }

        [Fact]
        public void ClearsTheSceneAndTheMaterials()
        {
            int root = import("clear", "mtllib clear.mtl\nusemtl Paint\n" + TRIANGLE, "newmtl Paint\nKd 1 0 0\n");
            ScenePath part = firstPart(root);
            List<Material> materials;
            meshOf(part.node(), out materials);
            Assert.NotEmpty(getCreatedMaterials());

            // After clear there is no error, no created material and no child under the root. The
            // old part id no longer has a name.
            clear();
            Assert.Null(getLastError());
            Assert.Empty(getCreatedMaterials());
            Assert.Equal(0, getChildrenCount(new ScenePath(getSceneRoot())));
            Assert.Null(getNodeName(part.node()));
        }
    }
}
