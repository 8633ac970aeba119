/*
 * Exposes a native scene-import and licensing library to Unity through P/Invoke declarations and
 * static helpers. The helpers turn native status codes into exceptions or booleans, and turn
 * native strings and buffers into managed copies. Each native pointer is copied with Marshal and
 * then handed back to the matching release function. Scene data flows from importFile through
 * getSceneRoot, getChildren and the node queries into getTriangleTessellation, which builds Unity
 * meshes and resolves materials through getMaterial. Managed state is a material cache keyed by
 * native id, a counter for placeholder names and the 32-bit index flag that configure records and
 * mesh building reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace VelraDex.AssemblyCSharp
{
    public class EvnoTec4UnityWrapper
    {
        /// <summary>
        /// Counter behind placeholder material names; it only grows and is not reset by initialize
        /// or clear, so generated names stay unique for the life of the process.
        /// </summary>
        static int noMaterialCount = 0;
        /// <summary>
        /// Becomes true once the native initialize call succeeds; after that, initialize only
        /// empties the material cache and does not start the library again.
        /// </summary>
        static bool initialized = false;

        /// <summary>
        /// Keyed by native material id, with id 0 holding the placeholder material. getMaterial
        /// fills it, and initialize and clear empty it, so materials built for one native scene are
        /// dropped when the scene is cleared.
        /// </summary>
        static Dictionary<int, Material> _materials = new Dictionary<int, Material>(); // materials create and store dynamically when loaded

        /// <summary>
        /// Stored by configure and read by getTriangleTessellation; while false, meshes above 65534
        /// vertices are rejected instead of being switched to 32-bit indices.
        /// </summary>
        static bool _support32BytesIndex = false;

        /// <summary>
        /// Returns the live dictionary, not a copy, so changes a caller makes to it alter what
        /// getMaterial returns later.
        /// </summary>
        public static Dictionary<int, Material> getCreatedMaterials() { return _materials; }

        /// <summary>
        /// Shared by every DllImport below; the runtime resolves this bare name to the platform's
        /// native library file.
        /// </summary>
        const string EvnoTec4Unity_dll = "EvnoTec4Unity";

        #region Imports

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern void EvnoTec4Unity_setLogFile([MarshalAs(UnmanagedType.LPStr)] string filePath);

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern void EvnoTec4Unity_setResourcesFolder([MarshalAs(UnmanagedType.LPStr)] string filePath);

        /// <summary>
        /// Returns a native string or a null pointer; the managed getLastError copies it and then
        /// releases it.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern IntPtr EvnoTec4Unity_getLastError();

        /// <summary>
        /// Queried only after a failed initialize, to decide which exception message to throw.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_batchMode();

        /// <summary>
        /// Returns nonzero on failure; the first flag tells the library whether the process command
        /// line contains -batchmode.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_initialize(bool b, bool editor);

        /// <summary>
        /// checkLicense maps a return of 0 to true and every other code to false.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_checkLicense();

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern IntPtr EvnoTec4Unity_getVersion();

        /// <summary>
        /// Writes two native strings, a version and a link; checkForUpdate reads 1 as an available
        /// update and treats -1 as an error.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern int EvnoTec4Unity_chekcForUpdate(out IntPtr version, out IntPtr link);

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern IntPtr EvnoTec4Unity_getCurrentLicenseVersion();

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern IntPtr EvnoTec4Unity_getCurrentLicenseStartDate();

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern IntPtr EvnoTec4Unity_getCurrentLicenseEndDate();

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern IntPtr EvnoTec4Unity_getCurrentLicenseCompany();

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern IntPtr EvnoTec4Unity_getCurrentLicenseName();

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern IntPtr EvnoTec4Unity_getCurrentLicenseEmail();

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern IntPtr EvnoTec4Unity_getHostID();

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern int EvnoTec4Unity_generateActivationCode([MarshalAs(UnmanagedType.LPStr)] string filePath);

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern int EvnoTec4Unity_generateDeactivationCode([MarshalAs(UnmanagedType.LPStr)] string filePath);

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern int EvnoTec4Unity_installActivationCode([MarshalAs(UnmanagedType.LPStr)] string filePath);

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern int EvnoTec4Unity_installLicense([MarshalAs(UnmanagedType.LPStr)] string filePath);

        /// <summary>
        /// The LOD settings arrive as two parallel arrays of nbLOD entries, quality presets and
        /// start thresholds, which configure builds from its list.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll)]
        private static extern void EvnoTec4Unity_configure(
            double scale,
            bool orient,
            double mapUV3dSize,
            int treeProcess,
            bool support32BytesIndex,
            bool useMergeFinalAssemblies,
            LODsMode lodsMode,
            int nbLOD,
            int[] lodQuality,
            double[] lodThresholds
        );

        /// <summary>
        /// The assembly id comes back in a pointer-sized out value, and importFile narrows it to
        /// int.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern int EvnoTec4Unity_importFile(
            [MarshalAs(UnmanagedType.LPStr)] string filePath,
            out IntPtr assemblyId);

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern int EvnoTec4Unity_importFile(
            [MarshalAs(UnmanagedType.LPStr)] string filePath,
            StringBuilder desc,
            ref int length);

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern IntPtr EvnoTec4Unity_getProductDocumentationURL();

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern IntPtr EvnoTec4Unity_getEvnoTecWebsiteURL();

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern IntPtr EvnoTec4Unity_GetImportStatus();

        [DllImport(EvnoTec4Unity_dll)]
        private static extern double EvnoTec4Unity_getProgress();

        /// <summary>
        /// Nonzero means the node is a LOD group, and count receives the number of levels.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_isLodGroup(int nodeId, out int count);

        /// <summary>
        /// A non-negative return is the node's LOD level, and threshold receives its value; isLOD
        /// and getLODNumber both wrap this call.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getLODNumber(int nodeId, out double threshold);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getAssemblableType(int assemblable);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getSceneNodeType(int SceneNode);

        /// <summary>
        /// A scene path is passed as a flat int array plus its length, which is exactly how
        /// ScenePath stores it.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getChildrenCount(
            [In, MarshalAs(UnmanagedType.LPArray)] int[] scenePath,
            int scenePathSize);

        /// <summary>
        /// Returns the child count and hands out two native arrays: per-child path lengths, and
        /// per-child pointers to path arrays. getChildren copies and releases every one of them.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getChildren(
            [In, MarshalAs(UnmanagedType.LPArray)] int[] scenePath,
            int scenePathSize,
            out IntPtr childrenSizes,
            out IntPtr childrens);

        /// <summary>
        /// Each release function frees one kind of native buffer. The release call must match the
        /// buffer's element type, and it runs only after the contents have been copied out.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll)]
        private static extern void EvnoTec4Unity_releaseIntArray(IntPtr arr);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern void EvnoTec4Unity_releaseIntPtrArray(IntPtr arr);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern void EvnoTec4Unity_releaseDoublePtrArray(IntPtr arr);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern void EvnoTec4Unity_releaseDoubleArray(IntPtr arr);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern void EvnoTec4Unity_releaseString(IntPtr str);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getComponentType(int component);

        /// <summary>
        /// Fills a caller-provided array of 16 doubles and returns nonzero on failure.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getLocalMatrix(int node, double[] matrix);

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern IntPtr EvnoTec4Unity_getNodeName(int node);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getPartActiveShape(int part);

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern IntPtr EvnoTec4Unity_getProperty(int entity
            , [MarshalAs(UnmanagedType.LPStr)] string propertyName);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getSceneRoot();

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getTessellatedShapeTessellation(uint tessShape);

        /// <summary>
        /// Nonzero means failure; clear then throws and keeps the material cache.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_clearScene();

        [DllImport(EvnoTec4Unity_dll)]
        private static extern void EvnoTec4Unity_deletePart(int part);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern void EvnoTec4Unity_afterPartUsed(int part);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern void EvnoTec4Unity_removeSymmetryMatrices(int component);

        /// <summary>
        /// Hands out native buffers for positions, triangle indices, normals, tangents, UV channel
        /// ids, per-channel UV counts and data pointers, and per-material ids, start triangles and
        /// triangle counts. The counts are in elements such as vertices or triangles, so the caller
        /// multiplies them by 3 or 2 to get array lengths.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getTessellation(
            uint tessellation,
            out IntPtr vtxCoordinates,
            out uint nbVertices,
            out IntPtr triangles,
            out uint nbTriangles,
            out IntPtr normals,
            out uint nbNormals,
            out IntPtr tangents,
            out uint nbTangents,
            out uint nbUVs,
            out IntPtr channels,
            out IntPtr texCoords,
            out IntPtr nbTexCoords,
            out int nbMaterials,
            out IntPtr materials,
            out IntPtr materialStartTri,
            out IntPtr materialTriCount);

        /// <summary>
        /// Returns the material id at the path, or a negative value that getOccurrenceMaterial
        /// turns into an exception.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getOccurrenceMaterial(
            [In, MarshalAs(UnmanagedType.LPArray)] int[] scenePath,
            int scenePathSize);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_isHidden(
            [In, MarshalAs(UnmanagedType.LPArray)] int[] scenePath,
            int scenePathSize);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getMaterialType(int materialId);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getColorInfo(int materialId, double[] color);

        /// <summary>
        /// Writes a native pointer for the texture name, and a channel whose pointer value is
        /// itself the channel number. It also fills two-element offset and tiling arrays.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getTextureInfo(int materialId, out IntPtr name, out IntPtr channel, double[] offset, double[] tilling);

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern IntPtr EvnoTec4Unity_getMaterialName(int materialId);

        /// <summary>
        /// connectToLicenseServer treats a return of 0 as success.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern int EvnoTec4Unity_retrieveAvailableLicenses([MarshalAs(UnmanagedType.LPStr)] string login, [MarshalAs(UnmanagedType.LPStr)] string password);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getAvailableLicensesCount();

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern IntPtr EvnoTec4Unity_getLicenseProduct(int index);

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern IntPtr EvnoTec4Unity_getLicenseValidity(int index);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getLicenseCount(int index);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getLicenseInUse(int index);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getLicenseOnMachine(int index);

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern int EvnoTec4Unity_requestLicense([MarshalAs(UnmanagedType.LPStr)] string login, [MarshalAs(UnmanagedType.LPStr)] string password, int index);

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern int EvnoTec4Unity_releaseLicense([MarshalAs(UnmanagedType.LPStr)] string login, [MarshalAs(UnmanagedType.LPStr)] string password, int index);

        /// <summary>
        /// Hands out a native int array of token ids along with its count; getTokens copies and
        /// releases it.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getTokens(out IntPtr tokenList, out int nbTokens);

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern IntPtr EvnoTec4Unity_getTokenName(int token);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_isMandatoryToken(int token);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_isTokenRequired(int token);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_isTokenValid(int token);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_addWantedToken(int token);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_removeWantedToken(int token);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_releaseToken(int token);

        /// <summary>
        /// Writes a native host string and a port; getLicenseServer treats a null host pointer as
        /// failure.
        /// </summary>
        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_getLicenseServer(out IntPtr serverHost, out int serverPort);

        [DllImport(EvnoTec4Unity_dll, CharSet = CharSet.Ansi)]
        private static extern int EvnoTec4Unity_configureLicenseServer([MarshalAs(UnmanagedType.LPStr)] string serverHost, int serverPort);

        [DllImport(EvnoTec4Unity_dll)]
        private static extern int EvnoTec4Unity_isFloatingLicense();

        #endregion

        #region Helper Methods

        /// <summary>
        /// Copies the native last-error message into a managed string and frees the native copy; a
        /// null pointer returns null without any release. The other helpers call it right after a
        /// failing native call to build their exception or log text.
        /// </summary>
        public static string getLastError()
        {
            IntPtr ret = EvnoTec4Unity_getLastError();

            if (ret == IntPtr.Zero)
            {
                return null;
            }

            // The copy has to come before releaseString, because the native memory is no longer
            // owned by this code once it is released.
            string retString = Marshal.PtrToStringAnsi(ret);
            EvnoTec4Unity_releaseString(ret);
            return retString;
        }

        public static void setLogFile(string filePath)
        {
            EvnoTec4Unity_setLogFile(filePath);
        }

        public static void setResourcesFolder(string folderPath)
        {
            EvnoTec4Unity_setResourcesFolder(folderPath);
        }

        /// <summary>
        /// Empties the material cache on every call, but starts the native library only once.
        /// initialized stays false if the native call fails and this throws, so a later call tries
        /// again.
        /// </summary>
        public static void initialize()
        {
            _materials.Clear();
            if (!initialized)
            {
                // Batch mode is detected by searching the process command line for -batchmode, and
                // the editor flag comes from Application.isEditor.
                if (EvnoTec4Unity_initialize(Environment.CommandLine.Contains("-batchmode"), Application.isEditor) != 0)
                {
                    // The batch-mode message is used only when Unity runs with -batchmode and the
                    // library's batchMode query also returns nonzero; every other failure throws
                    // the last native error.
                    if ((Environment.CommandLine.Contains("-batchmode")) && (EvnoTec4Unity_batchMode() != 0))
                    {
                        throw new Exception("Using EvnoTec4Unity in batchmode is a violation of the Terms & Conditions you accepted.");
                    }
                    else
                    {
                        throw new Exception(getLastError());
                    }
                }
                initialized = true;
            }
        }

        /// <summary>
        /// Imports a file into the native scene and returns the non-negative native status
        /// unchanged.
        /// </summary>
        public static int importFile(string filePath, out int assemblyId)
        {
            IntPtr id;
            var ret = EvnoTec4Unity_importFile(filePath, out id);
            // assemblyId is assigned before the status check, so it already holds the narrowed
            // value even when the method throws next.
            assemblyId = id.ToInt32();
            if (ret < 0)
                throw new Exception(getLastError());
            return ret;
        }

        /// <summary>
        /// Uses the same copy-then-release pattern as getLastError, except that a null pointer is
        /// logged with the last error instead of returning early. The conversion then yields null.
        /// </summary>
        public static string getProgressStatus()
        {
            IntPtr ret = EvnoTec4Unity_GetImportStatus();

            if (ret == IntPtr.Zero)
            {
                Debug.LogError(getLastError());
            }

            string retString = Marshal.PtrToStringAnsi(ret);
            EvnoTec4Unity_releaseString(ret);
            return retString;
        }

        /// <summary>
        /// Passes the native progress value through with no scaling or clamping.
        /// </summary>
        public static double getProgress()
        {
            return EvnoTec4Unity_getProgress();
        }


        /// <summary>
        /// Same log-then-convert pattern as getProgressStatus.
        /// </summary>
        public static string getProductDocumentationURL()
        {
            IntPtr ret = EvnoTec4Unity_getProductDocumentationURL();

            if (ret == IntPtr.Zero)
            {
                Debug.LogError(getLastError());
            }

            string retString = Marshal.PtrToStringAnsi(ret);
            EvnoTec4Unity_releaseString(ret);
            return retString;
        }


        /// <summary>
        /// Same log-then-convert pattern as getProgressStatus.
        /// </summary>
        public static string getEvnoTecWebsiteURL()
        {
            IntPtr ret = EvnoTec4Unity_getEvnoTecWebsiteURL();

            if (ret == IntPtr.Zero)
            {
                Debug.LogError(getLastError());
            }

            string retString = Marshal.PtrToStringAnsi(ret);
            EvnoTec4Unity_releaseString(ret);
            return retString;
        }

        /// <summary>
        /// The raw native code is cast without a range check, so an unknown code becomes an unnamed
        /// enum value rather than an error.
        /// </summary>
        public static AssemblableType getAssemblableType(int assemblable)
        {
            return (AssemblableType)EvnoTec4Unity_getAssemblableType(assemblable);
        }

        /// <summary>
        /// Unchecked cast like getAssemblableType; ScenePath.parentInstance relies on it to spot
        /// INSTANCE nodes.
        /// </summary>
        public static SceneNodeType getSceneNodeType(int SceneNode)
        {
            return (SceneNodeType)EvnoTec4Unity_getSceneNodeType(SceneNode);
        }


        /// <summary>
        /// A null pointer is logged with the id appended so the failing material can be identified;
        /// the returned name is then null.
        /// </summary>
        public static string getMaterialName(int id)
        {
            IntPtr result = EvnoTec4Unity_getMaterialName(id);

            if (result == IntPtr.Zero)
            {
                Debug.LogError(getLastError() + " (for id " + id + ")");
            }

            String materialName = Marshal.PtrToStringAnsi(result);
            EvnoTec4Unity_releaseString(result);
            return materialName;
        }

        /// <summary>
        /// Unchecked cast; getMaterial's switch sends any unlisted value to its color branch.
        /// </summary>
        public static MaterialType getMaterialType(int id)
        {
            return (MaterialType)EvnoTec4Unity_getMaterialType(id);
        }

        /// <summary>
        /// The counter is incremented before use, so the first call returns the prefix followed by
        /// 1 and the third call the prefix followed by 3.
        /// </summary>
        static string getUniqueMaterialName()
        {
            noMaterialCount++;
            return "EvnoTec_NO_MATERIAL_" + noMaterialCount;
        }

        /// <summary>
        /// Returns the Unity material for a native id and builds each one at most once per cache
        /// lifetime. The lookup order is the cache, then a project resource with the material's
        /// name, then a new instance of a template resource chosen by the native material type.
        /// cloned is true only when this call instantiated a new material.
        /// </summary>
        public static Material getMaterial(int id, out bool cloned)
        {
            Material mat;
            if (_materials.TryGetValue(id, out mat))
            {
                cloned = false;
                return mat;
            }

            string materialName;
            // Id 0 means no native material and gets a generated name. Because the result is
            // cached, a new placeholder name is made only after the cache has been emptied.
            if (id == 0)
                materialName = getUniqueMaterialName();
            else
                materialName = getMaterialName(id);

            // A material resource whose name matches the native material name takes precedence
            // over anything built from native data, and it is cached as is.
            mat = Resources.Load(materialName, typeof(Material)) as Material;

            if (mat != null)
            {
                cloned = false;
                if (!_materials.ContainsKey(id))
                {
                    _materials.Add(id, mat);
                }
                return mat;
            }

            MaterialType type = getMaterialType(id);
            // COLOR and every type not listed, including CUSTOM and RESERVED, fall into the color
            // branch.
            switch (type)
            {
                case MaterialType.COLOR:
                default:
                    // The four doubles are read in red, green, blue, alpha order and converted to
                    // float for the Unity color.
                    double[] color = new double[4];
                    EvnoTec4Unity_getColorInfo(id, color);

                    // Alpha picks the template: exactly 1 after the float conversion gives the
                    // opaque template, and anything else, such as 0.5, gives the transparent one.
                    // The template is instantiated so that edits do not change the shared resource
                    // asset.
                    mat = Material.Instantiate(Resources.Load((float)color[3] == 1f ? "ColorMaterial" : "TransparentMaterial", typeof(Material)) as Material);
                    mat.name = materialName;
                    mat.color = new Color((float)color[0], (float)color[1], (float)color[2], (float)color[3]);
                    cloned = true;
                    break;

                case MaterialType.LAMBERT:
                case MaterialType.PHONG:
                case MaterialType.UNLIT_TEXTURE:
                    IntPtr channel; IntPtr name;
                    double[] offset = new double[2];
                    double[] tilling = new double[2];
                    // Texture info is read before the template is instantiated, but the material
                    // is created either way, so a failed query still produces a texture material
                    // without a texture.
                    var ret = EvnoTec4Unity_getTextureInfo(id, out name, out channel, offset, tilling);

                    mat = Material.Instantiate(Resources.Load("TextureMaterial", typeof(Material)) as Material);
                    mat.name = materialName;
                    cloned = true;

                    // A -1 return is only logged, and the material keeps the template's texture
                    // settings.
                    if (ret == -1)
                        Debug.Log("-1 returned by getTextureInfo");
                    else
                    {
                        if (name == IntPtr.Zero)
                        {
                            Debug.LogError(getLastError());
                        }
                        // The name is copied before its native string is released; the copy
                        // becomes both the texture name and the stem of the file that is read.
                        string texName = Marshal.PtrToStringAnsi(name);
                        EvnoTec4Unity_releaseString(name);

                        // Offset is narrowed from the two native doubles into a Unity Vector2.
                        mat.mainTextureOffset = new Vector2((float)offset[0], (float)offset[1]);

                        /*
                        While we are loading textures from an additional jpg file, we cannot directly
                        assess the texture files because the file extensions would imply a too complex logic to find
                        the super binary texture file. It seems we already convert those into JPG in the process of exportation.
                        */

                        byte[] fileData = File.ReadAllBytes(Application.dataPath + "/EvnoTec/Resources/tmp/" + texName + ".jpg");
                        // The 1x1 size is only a starting value; LoadImage replaces both size and
                        // pixels with the image decoded from the file bytes read above.
                        Texture2D imageTexture = new Texture2D(1, 1);
                        imageTexture.name = texName;
                        imageTexture.LoadImage(fileData);
                        imageTexture.Apply();

                        // The channel number picks the shader texture slot, and any unknown value
                        // falls back to the main texture, the same as channel 0.
                        switch (channel.ToInt32())
                        {
                            case /* PXZ_COLOR: */ 0:
                                mat.SetTexture("_MainTex", imageTexture);
                                break;

                            case /* PXZ_NORMALMAP: */ 1:
                                mat.SetTexture("_BumpMap", imageTexture);
                                break;

                            case /* PXZ_LIGHTMAP: */ 2:
                                mat.SetTexture("_LightMap", imageTexture);
                                break;

                            case /* PXZ_CUBEMAP: */ 3:
                                mat.SetTexture("_CubeMap", imageTexture);
                                break;
                            default:
                                mat.SetTexture("_MainTex", imageTexture);
                                break;
                        }
                    }
                    break;

                // An INVALID material still yields a usable material: an opaque mid-gray instance
                // of the color template.
                case /* PXZ_INVALID: */ MaterialType.INVALID:
                    mat = Material.Instantiate(Resources.Load("ColorMaterial", typeof(Material)) as Material);
                    mat.name = materialName;
                    mat.color = new Color(0.5f, 0.5f, 0.5f, 1f);
                    cloned = true;
                    break;
            }

            // Every newly built material is cached under its id, so the next request for that id
            // returns the same instance with cloned set to false.
            _materials.Add(id, mat);
            return mat;
        }

        /// <summary>
        /// Flattens the LOD list into parallel arrays and sends every import setting to the native
        /// side in a single call. It also keeps the 32-bit index flag in managed state for
        /// getTriangleTessellation. An empty list sends a count of 0, and a null list throws before
        /// any state changes.
        /// </summary>
        public static void configure(
            double scale,
            bool orient,
            double mapUV3dSize,
            TreeProcessType treeProcess,
            LODsMode lodsMode,
            List<PiXYZLODSettings> lods,
            bool support32BytesIndex,
            bool useMergeFinalAssemblies
        )
        {
            int nbLod = lods.Count;
            int[] lodQuality = new int[nbLod];
            double[] lodThresholds = new double[nbLod];
            _support32BytesIndex = support32BytesIndex;

            for (int i = 0; i < nbLod; ++i)
            {
                // Index i in both arrays describes the same level, so lods[1] fills lodQuality[1]
                // and lodThresholds[1]; the preset enum is sent as its integer value.
                lodQuality[i] = (int)lods[i].preset;
                lodThresholds[i] = lods[i].startLod;
            }

            EvnoTec4Unity_configure(
                scale,
                orient,
                mapUV3dSize,
                (int)treeProcess,
                support32BytesIndex,
                useMergeFinalAssemblies,
                lodsMode,
                nbLod,
                lodQuality,
                lodThresholds
            );
        }

        public static void deletePart(int part)
        {
            EvnoTec4Unity_deletePart(part);
        }

        public static void afterPartUsed(int part)
        {
            EvnoTec4Unity_afterPartUsed(part);
        }

        /// <summary>
        /// A chain of node ids from the scene root down to a node, with the node itself last. It is
        /// kept as a flat array so it can be passed directly to the native path parameters.
        /// </summary>
        public class ScenePath
        {
            public int[] values; // Because Unity do not handle 2dimensional arrays

            public ScenePath() { this.values = new int[0]; }
            public ScenePath(int root) { this.values = new int[1]; this.values[0] = root; }
            /// <summary>
            /// Stores the given array by reference, so later changes through either reference are
            /// seen by both.
            /// </summary>
            public ScenePath(int[] path) { this.values = path; }
            public bool empty() { return values.Length == 0; }
            public int length() { return values.Length; }
            /// <summary>
            /// Returns the next-to-last id only when the native side reports it as an INSTANCE. For
            /// example, the path {root, inst, part} yields inst if inst is an instance, while any
            /// path shorter than two entries yields -1.
            /// </summary>
            public int parentInstance()
            {
                if (empty())
                    return -1;

                if (values.Length < 2)
                    return -1;
                int id = values[values.Length - 2];
                if (getSceneNodeType(id) == SceneNodeType.INSTANCE)
                    return id;

                return -1;
            }
            /// <summary>
            /// Returns the last id of the path, or -1 when the path is empty; -1 is also
            /// parentInstance's no-result value.
            /// </summary>
            public int node()
            {
                if (empty()) return -1;
                else return values[values.Length - 1];
            }
        }

        /// <summary>
        /// Negative native results throw with the last error, so any id that is returned is zero or
        /// greater.
        /// </summary>
        public static int getOccurrenceMaterial(ScenePath path)
        {
            int ret = EvnoTec4Unity_getOccurrenceMaterial(path.values, path.length());
            if (ret < 0)
                throw new Exception(getLastError());
            return ret;
        }

        /// <summary>
        /// A native 1 means hidden, any other non-negative value means visible, and a negative
        /// value throws.
        /// </summary>
        public static bool isHidden(ScenePath path)
        {
            int ret = EvnoTec4Unity_isHidden(path.values, path.length());
            if (ret < 0)
                throw new Exception(getLastError());
            return ret == 1;
        }

        /// <summary>
        /// The native count is returned as is, with no error check or exception.
        /// </summary>
        public static int getChildrenCount(ScenePath scenePath)
        {
            return EvnoTec4Unity_getChildrenCount(scenePath.values, scenePath.length());
        }

        /// <summary>
        /// Copies each child's full scene path out of native memory: first the length array, then
        /// the pointer array, then each path array, releasing every buffer right after its copy. A
        /// count of zero returns an empty list and leaves the out pointers untouched.
        /// </summary>
        public static List<ScenePath> getChildren(ScenePath scenePath)
        {
            var childrens = new List<ScenePath>();

            IntPtr sizesPtr, childrensPtr;

            int count = EvnoTec4Unity_getChildren(scenePath.values, scenePath.length(), out sizesPtr, out childrensPtr);

            if (count == 0)
                return childrens;

            int[] sizes = new int[count];
            Marshal.Copy(sizesPtr, sizes, 0, count);
            EvnoTec4Unity_releaseIntArray(sizesPtr);

            IntPtr[] childrenPtr = new IntPtr[count];
            Marshal.Copy(childrensPtr, childrenPtr, 0, count);
            EvnoTec4Unity_releaseIntPtrArray(childrensPtr);

            for (int i = 0; i < count; i++)
            {
                // Each child path has its own length, so sizes {2, 3} copies two ids for the first
                // child and three for the second.
                var length = sizes[i];
                ScenePath child = new ScenePath();
                child.values = new int[length];
                Marshal.Copy(childrenPtr[i], child.values, 0, length);
                EvnoTec4Unity_releaseIntArray(childrenPtr[i]);

                childrens.Add(child);
            }
            return childrens;
        }



        public static int getSceneRoot()
        {
            return EvnoTec4Unity_getSceneRoot();
        }

        public static void removeSymmetryMatrices(int component)
        {
            EvnoTec4Unity_removeSymmetryMatrices(component);
        }

        /// <summary>
        /// Unchecked cast of the native component code into ComponentType.
        /// </summary>
        public static ComponentType getComponentType(int component)
        {
            return (ComponentType)EvnoTec4Unity_getComponentType(component);
        }

        /// <summary>
        /// Any nonzero native result counts as a LOD group; count holds whatever the native call
        /// wrote.
        /// </summary>
        public static bool isLODGroup(int node, out int count)
        {
            return EvnoTec4Unity_isLodGroup(node, out count) != 0;
        }

        /// <summary>
        /// Discards the threshold and reports only whether the LOD number is non-negative, so level
        /// 0 counts as a LOD.
        /// </summary>
        public static bool isLOD(int node)
        {
            double threshold;
            return EvnoTec4Unity_getLODNumber(node, out threshold) >= 0;
        }

        public static int getLODNumber(int node, out double threshold)
        {
            return EvnoTec4Unity_getLODNumber(node, out threshold);
        }

        /// <summary>
        /// A nonzero native status throws before anything is built. Otherwise each of the 16
        /// doubles is narrowed to float, with element k going to row k / 4 and column k % 4. The
        /// buffer is therefore read as row-major, so index 7 lands in m13.
        /// </summary>
        public static Matrix4x4 getLocalMatrix(int node)
        {
            double[] mtx = new double[16];
            if (EvnoTec4Unity_getLocalMatrix(node, mtx) != 0)
                throw new Exception(getLastError());

            Matrix4x4 m = new Matrix4x4();

            m.m00 = (float)mtx[0]; m.m01 = (float)mtx[1]; m.m02 = (float)mtx[2]; m.m03 = (float)mtx[3];
            m.m10 = (float)mtx[4]; m.m11 = (float)mtx[5]; m.m12 = (float)mtx[6]; m.m13 = (float)mtx[7];
            m.m20 = (float)mtx[8]; m.m21 = (float)mtx[9]; m.m22 = (float)mtx[10]; m.m23 = (float)mtx[11];
            m.m30 = (float)mtx[12]; m.m31 = (float)mtx[13]; m.m32 = (float)mtx[14]; m.m33 = (float)mtx[15];

            return m;
        }

        /// <summary>
        /// Same log-then-convert pattern as getProgressStatus.
        /// </summary>
        public static string getHostID()
        {
            IntPtr ret = EvnoTec4Unity_getHostID();

            if (ret == IntPtr.Zero)
            {
                Debug.LogError(getLastError());
            }

            string retString = Marshal.PtrToStringAnsi(ret);
            EvnoTec4Unity_releaseString(ret);
            return retString;
        }

        /// <summary>
        /// Returns the native status code unchanged, as do the three activation helpers that
        /// follow.
        /// </summary>
        public static int installLicense(string path)
        {
            return EvnoTec4Unity_installLicense(path);
        }

        public static int installActivationCode(string path)
        {
            return EvnoTec4Unity_installActivationCode(path);
        }

        public static int generateActivationCode(string path)
        {
            return EvnoTec4Unity_generateActivationCode(path);
        }

        public static int generateDeactivationCode(string path)
        {
            return EvnoTec4Unity_generateDeactivationCode(path);
        }

        /// <summary>
        /// Same log-then-convert pattern; a null name pointer gives a null string after the error
        /// is logged.
        /// </summary>
        public static string getNodeName(int node)
        {
            IntPtr result = EvnoTec4Unity_getNodeName(node);

            if (result == IntPtr.Zero)
            {
                Debug.LogError(getLastError());
            }

            string retString = Marshal.PtrToStringAnsi(result);
            EvnoTec4Unity_releaseString(result);
            return retString;
        }


        /// <summary>
        /// Returns the raw native id with no error check.
        /// </summary>
        public static int getPartActiveShape(int part)
        {
            return EvnoTec4Unity_getPartActiveShape(part);
        }

        public static int getTessellatedShapeTessellation(uint tessShape)
        {
            return EvnoTec4Unity_getTessellatedShapeTessellation(tessShape);
        }

        /// <summary>
        /// A null result is logged with the last error and comes back as a null string.
        /// </summary>
        public static string getProperty(int entity, string propertyName)
        {
            IntPtr result = EvnoTec4Unity_getProperty(entity, propertyName);

            if (result == IntPtr.Zero)
            {
                Debug.LogError(getLastError());
            }

            string retString = Marshal.PtrToStringAnsi(result);
            EvnoTec4Unity_releaseString(result);
            return retString;
        }

        /// <summary>
        /// Builds a Unity mesh from one native tessellation: vertices, triangles, optional normals,
        /// tangents and UV sets, and, when loadMaterial is set, one submesh per native material.
        /// Those materials are returned in unityMaterials, which stays null unless loadMaterial is
        /// true. Coordinates are multiplied by scale. mirrorX negates X and reverses triangle
        /// winding, and zup swaps Y and Z and then negates the new Z. Returns null when there are
        /// no triangles.
        /// </summary>
        public static Mesh getTriangleTessellation(uint tessellation, bool loadMaterial, out List<Material> unityMaterials, float scale, bool mirrorX, bool zup)
        {
            unityMaterials = null;
            Mesh mesh = new Mesh();
            IntPtr vtxCoordinates, normales, tangentes, uvChannels, texCoords, tris, matStartTri, matTriCount, matList, nbTexCoords;
            uint nbVertices, nbNormals, nbTangents, nbUVs, nbTriangles;
            int nbMaterials;

            // A nonzero native status throws before any buffer is read.
            if (EvnoTec4Unity_getTessellation(tessellation,
                out vtxCoordinates, out nbVertices, out tris, out nbTriangles,
                out normales, out nbNormals, out tangentes, out nbTangents, out nbUVs, out uvChannels, out texCoords,
                out nbTexCoords, out nbMaterials, out matList, out matStartTri, out matTriCount) != 0)
            {
                throw new Exception("Tessellation failed with error : \"" + getLastError() + "\"");
            }

            // A tessellation without triangles gives no mesh: the vertex buffer is released when
            // vertices exist, and null is returned.
            if (nbTriangles == 0)
            {
                if (nbVertices > 0)
                    EvnoTec4Unity_releaseDoubleArray(vtxCoordinates);
                return null;
            }

            // The index format is chosen before vertices and triangles are assigned, so large
            // index values are accepted. Without it the mesh keeps Unity's 16-bit indices, so
            // vertex counts above 65534 throw here instead.
            if (_support32BytesIndex)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; // 32 bytes indexes; currently limited to Standalone platform (win/mac/linux), WebGL (2.0 only) and consoles.
            else if (nbVertices > 65534)
                throw new Exception("Number of vertices > 65534 (vertices = " + nbVertices + " and triangles = " + nbTriangles + ")");

            double[] vtxArray = new double[3 * nbVertices];
            Marshal.Copy(vtxCoordinates, vtxArray, 0, vtxArray.Length);
            EvnoTec4Unity_releaseDoubleArray(vtxCoordinates);
            Vector3[] vertices = new Vector3[nbVertices];

            // swapMap picks the source component for each output axis; with zup it reads x, z, y,
            // so native (1, 2, 3) is taken as (1, 3, 2) before signs and scale are applied.
            int[] swapMap = zup ? new int[] { 0, 2, 1 } : new int[] { 0, 1, 2 };

            for (uint i = 0; i < nbVertices; i++)
            {
                // Worked example with scale 2, mirrorX and zup: native (1, 2, 3) becomes (-2, 6,
                // -4).
                vertices[i] = new Vector3(
                    (float)vtxArray[i * 3 + swapMap[0]] * scale * (mirrorX ? -1 : 1), // X inverted since left-handed to right-handed y-up to z-up.. lol
                    (float)vtxArray[i * 3 + swapMap[1]] * scale,
                    (float)vtxArray[i * 3 + swapMap[2]] * scale * (zup ? -1 : 1)
                );
            }
            mesh.vertices = vertices;

            int[] triangles = new int[nbTriangles * 3];
            Marshal.Copy(tris, triangles, 0, triangles.Length);
            EvnoTec4Unity_releaseIntArray(tris);
            // Negating a single axis flips handedness, so swapping the last two indices of each
            // triangle keeps faces oriented the same way; for example, (0, 1, 2) becomes (0, 2,
            // 1).
            if (mirrorX)
            {
                for (int i = 0; i < triangles.Length / 3; i++)
                {
                    var tmp = triangles[i * 3 + 1];
                    triangles[i * 3 + 1] = triangles[i * 3 + 2];
                    triangles[i * 3 + 2] = tmp;
                }
            }
            mesh.triangles = triangles;

            // Normals go through the same swap, mirror and sign flip as positions, and they are
            // also multiplied by scale.
            if (nbNormals > 0)
            {
                double[] normalsArray = new double[3 * nbNormals];
                Marshal.Copy(normales, normalsArray, 0, normalsArray.Length);
                Vector3[] normals = new Vector3[nbNormals];
                EvnoTec4Unity_releaseDoubleArray(normales);
                for (uint ui = 0; ui < nbNormals; ui++)
                {
                    normals[ui] = new Vector3(
                        (float)normalsArray[ui * 3 + swapMap[0]] * scale * (mirrorX ? -1 : 1), // X inverted since left-handed to right-handed y-up to z-up.. lol
                        (float)normalsArray[ui * 3 + swapMap[1]] * scale,
                        (float)normalsArray[ui * 3 + swapMap[2]] * scale * (zup ? -1 : 1)
                    );
                }
                mesh.normals = normals;
            }

            // Tangents get the same transform as positions with a w of 1; the native buffer holds
            // three doubles per tangent.
            if (nbTangents > 0)
            {
                double[] tangentsArray = new double[3 * nbTangents];
                Marshal.Copy(tangentes, tangentsArray, 0, tangentsArray.Length);
                Vector4[] tangents = new Vector4[nbTangents];
                EvnoTec4Unity_releaseDoubleArray(tangentes);
                for (uint i = 0; i < nbTangents; i++)
                {
                    tangents[i] = new Vector4(
                       (float)tangentsArray[i * 3 + swapMap[0]] * scale * (mirrorX ? -1 : 1), // X inverted since left-handed to right-handed y-up to z-up.. lol
                       (float)tangentsArray[i * 3 + swapMap[1]] * scale,
                       (float)tangentsArray[i * 3 + swapMap[2]] * scale * (zup ? -1 : 1),
                       1
                    );
                }
                mesh.tangents = tangents;
            }

            // Channel ids, per-channel counts and data pointers are three parallel arrays. For
            // example, channels {0, 2} with counts {100, 100} fill mesh UV channels 0 and 2, each
            // with 100 pairs.
            if (nbUVs > 0)
            {
                int[] channels = new int[nbUVs];
                Marshal.Copy(uvChannels, channels, 0, channels.Length);
                EvnoTec4Unity_releaseIntArray(uvChannels);

                int[] channelSize = new int[nbUVs];
                Marshal.Copy(nbTexCoords, channelSize, 0, channelSize.Length);
                EvnoTec4Unity_releaseIntArray(nbTexCoords);

                IntPtr[] uvCoordsArrayPtr = new IntPtr[nbUVs];
                Marshal.Copy(texCoords, uvCoordsArrayPtr, 0, uvCoordsArrayPtr.Length);
                EvnoTec4Unity_releaseDoublePtrArray(texCoords);
                for (int i = 0; i < nbUVs; i++)
                {
                    int count = channelSize[i];
                    int channel = channels[i];
                    if (count > 0)
                    {
                        // Each UV is stored as two doubles, so count pairs take 2 * count values.
                        double[] uvCoordsArray = new double[2 * count];
                        Marshal.Copy(uvCoordsArrayPtr[i], uvCoordsArray, 0, 2 * count);
                        EvnoTec4Unity_releaseDoubleArray(uvCoordsArrayPtr[i]);
                        List<Vector2> uv = new List<Vector2>();
                        for (uint ui = 0; ui < count; ui++)
                        {
                            uv.Add(new Vector2((float)uvCoordsArray[ui * 2], (float)uvCoordsArray[ui * 2 + 1]));
                        }
                        mesh.SetUVs(channel, uv);
                    }

                }
            }

            // Three material cases follow. Requested and present materials build submeshes.
            // Requested but absent materials use the id 0 placeholder. Materials that are present
            // but not requested only have their native buffers released.
            if (loadMaterial && nbMaterials > 0)
            {
                bool cloned = false;
                unityMaterials = new List<Material>();
                int[] materialArray = new int[nbMaterials];
                Marshal.Copy(matList, materialArray, 0, materialArray.Length);
                EvnoTec4Unity_releaseIntArray(matList);

                // A single material keeps the whole mesh as one submesh with no vertex colors, and
                // its range buffers are released without being read.
                if (nbMaterials == 1)
                {
                    Material pixyzmat = getMaterial(materialArray[0], out cloned);
                    unityMaterials.Add(pixyzmat);
                    EvnoTec4Unity_releaseIntArray(matTriCount);
                    EvnoTec4Unity_releaseIntArray(matStartTri);
                    return mesh;
                }

                // The range buffers are copied and released before the loop: matStartTab holds the
                // first triangle of each material and matCountTab its triangle count.
                mesh.subMeshCount = nbMaterials;
                int[] matCountTab = new int[nbMaterials];
                Marshal.Copy(matTriCount, matCountTab, 0, matCountTab.Length);
                EvnoTec4Unity_releaseIntArray(matTriCount);

                int[] matStartTab = new int[nbMaterials];
                Marshal.Copy(matStartTri, matStartTab, 0, matStartTab.Length);
                EvnoTec4Unity_releaseIntArray(matStartTri);

                // Holds one color per vertex; a vertex not covered by any submesh keeps the
                // default transparent black.
                Color[] colors = new Color[mesh.vertices.Length];

                Material tmat = null;
                for (int i = 0; i < nbMaterials; i++)
                {
                    tmat = getMaterial(materialArray[i], out cloned);
                    unityMaterials.Add(tmat);
                    if (tmat != null)
                    {
                        int[] submesh = new int[matCountTab[i] * 3];
                        Color color;
                        // If the material's shader has no _Color property, its vertices are tinted
                        // gray.
                        if (tmat.HasProperty("_Color"))
                        {
                            color = tmat.color;
                        }
                        else
                        {
                            color = Color.gray;
                        }
                        // A vertex shared by two materials ends up with the color of the later
                        // material in list order.
                        fillMeshColor(submesh, colors, mesh, triangles, matStartTab[i], matCountTab[i], color);
                        mesh.SetTriangles(submesh, i);
                    }
                }
                if (unityMaterials.Count != 0)
                {
                    mesh.colors = colors;
                }
            }
            else if (loadMaterial)
            {
                // With no native materials, the id 0 placeholder stands in, so a caller asking for
                // materials always receives a list with at least one entry.
                unityMaterials = new List<Material>();
                bool cloned = false;
                unityMaterials.Add(getMaterial(0, out cloned));
            }
            else if (nbMaterials > 0)
            {
                // Without loadMaterial the material arrays are never read, and they are only
                // released.
                EvnoTec4Unity_releaseIntArray(matList);
                EvnoTec4Unity_releaseIntArray(matTriCount);
                EvnoTec4Unity_releaseIntArray(matStartTri);
            }
            return mesh;
        }

        /// <summary>
        /// Copies one material's triangle range into its submesh array and paints the range's
        /// vertices. The range starts at triangle start and spans count triangles, so start 4 and
        /// count 2 copies index entries 12 to 17. submesh must hold count * 3 ints, and colors
        /// needs one entry per vertex.
        /// </summary>
        static void fillMeshColor(int[] submesh, Color[] colors, Mesh mesh, int[] triangles, int start, int count, Color color)
        {
            int index = 0;
            for (int id = start; id < start + count; ++id)
            {
                colors[triangles[id * 3 + 0]] = color;
                colors[triangles[id * 3 + 1]] = color;
                colors[triangles[id * 3 + 2]] = color;

                submesh[index + 0] = triangles[id * 3 + 0];
                submesh[index + 1] = triangles[id * 3 + 1];
                submesh[index + 2] = triangles[id * 3 + 2];
                index += 3;
            }
        }

        /// <summary>
        /// Clears the native scene first. On failure it throws and keeps the material cache;
        /// otherwise the cache is emptied so ids from the old scene do not map to old materials.
        /// </summary>
        public static void clear()
        {
            if (EvnoTec4Unity_clearScene() != 0)
                throw new Exception(getLastError());
            _materials.Clear();
        }

        #endregion


        //LICENSE
        public static bool checkLicense()
        {
            // A native status of 0 maps to true, and every other code to false.
            return (EvnoTec4Unity_checkLicense() == 0);
        }

        /// <summary>
        /// Same log-then-convert pattern as the other string getters.
        /// </summary>
        public static string getVersion()
        {
            IntPtr res = EvnoTec4Unity_getVersion();

            if (res == IntPtr.Zero)
            {
                Debug.LogError(getLastError());
            }

            string retString = Marshal.PtrToStringAnsi(res);
            EvnoTec4Unity_releaseString(res);
            return retString;
        }

        /// <summary>
        /// Calls initialize first, which also empties the material cache. With automaticUpdate set,
        /// nothing throws or logs: a -1 status passes through and null strings become null. Returns
        /// true only when the native status is 1.
        /// </summary>
        public static bool checkForUpdate(out string version, out string link, bool automaticUpdate)
        {
            initialize();
            IntPtr vString, lString;
            int ret = EvnoTec4Unity_chekcForUpdate(out vString, out lString);

            if (ret == -1 && !automaticUpdate)
            {
                throw new Exception(getLastError());
            }

            if (vString == IntPtr.Zero && !automaticUpdate)
            {
                Debug.LogError(getLastError());

            }
            // A null version pointer, logged only when automaticUpdate is false, converts to a
            // null string.
            version = Marshal.PtrToStringAnsi(vString);
            EvnoTec4Unity_releaseString(vString);

            if (lString == IntPtr.Zero && !automaticUpdate)
            {
                Debug.LogError(getLastError());
            }
            // The link follows the same rule as the version: a null pointer is logged only when
            // automaticUpdate is false and converts to null.
            link = Marshal.PtrToStringAnsi(lString);
            EvnoTec4Unity_releaseString(lString);

            return ret == 1;
        }

        /// <summary>
        /// The current-license getters below all share the log-then-convert string pattern.
        /// </summary>
        public static string getCurrentLicenseVersion()
        {
            IntPtr ret = EvnoTec4Unity_getCurrentLicenseVersion();
            if (ret == IntPtr.Zero)
            {
                Debug.LogError(getLastError());
            }

            string retString = Marshal.PtrToStringAnsi(ret);
            EvnoTec4Unity_releaseString(ret);
            return retString;
        }

        public static string getCurrentLicenseStartDate()
        {
            IntPtr ret = EvnoTec4Unity_getCurrentLicenseStartDate();
            if (ret == IntPtr.Zero)
            {
                Debug.LogError(getLastError());
            }

            string retString = Marshal.PtrToStringAnsi(ret);
            EvnoTec4Unity_releaseString(ret);
            return retString;
        }

        public static string getCurrentLicenseEndDate()
        {
            IntPtr ret = EvnoTec4Unity_getCurrentLicenseEndDate();
            if (ret == IntPtr.Zero)
            {
                Debug.LogError(getLastError());
            }

            string retString = Marshal.PtrToStringAnsi(ret);
            EvnoTec4Unity_releaseString(ret);
            return retString;
        }

        public static string getCurrentLicenseCompany()
        {
            IntPtr ret = EvnoTec4Unity_getCurrentLicenseCompany();
            if (ret == IntPtr.Zero)
            {
                Debug.LogError(getLastError());
            }

            string retString = Marshal.PtrToStringAnsi(ret);
            EvnoTec4Unity_releaseString(ret);
            return retString;
        }

        public static string getCurrentLicenseName()
        {
            IntPtr ret = EvnoTec4Unity_getCurrentLicenseName();
            if (ret == IntPtr.Zero)
            {
                Debug.LogError(getLastError());
            }

            string retString = Marshal.PtrToStringAnsi(ret);
            EvnoTec4Unity_releaseString(ret);
            return retString;
        }

        public static string getCurrentLicenseEmail()
        {
            IntPtr ret = EvnoTec4Unity_getCurrentLicenseEmail();
            if (ret == IntPtr.Zero)
            {
                Debug.LogError(getLastError());
            }

            string retString = Marshal.PtrToStringAnsi(ret);
            EvnoTec4Unity_releaseString(ret);
            return retString;
        }


        /// <summary>
        /// True only when the native retrieval call returns 0.
        /// </summary>
        public static bool connectToLicenseServer(string login, string password)
        {
            return EvnoTec4Unity_retrieveAvailableLicenses(login, password) == 0;
        }

        public static int availableLicensesCount()
        {
            return EvnoTec4Unity_getAvailableLicensesCount();
        }

        /// <summary>
        /// The index is passed straight to the native call without any range check here.
        /// </summary>
        public static string licenseProduct(int index)
        {
            IntPtr ret = EvnoTec4Unity_getLicenseProduct(index);
            if (ret == IntPtr.Zero)
            {
                Debug.LogError(getLastError());
            }

            string retString = Marshal.PtrToStringAnsi(ret);
            EvnoTec4Unity_releaseString(ret);
            return retString;
        }

        public static string licenseValidity(int index)
        {
            IntPtr ret = EvnoTec4Unity_getLicenseValidity(index);
            if (ret == IntPtr.Zero)
            {
                Debug.LogError(getLastError());
            }

            string retString = Marshal.PtrToStringAnsi(ret);
            EvnoTec4Unity_releaseString(ret);
            return retString;
        }

        /// <summary>
        /// Returns the raw native integer with no error handling, as does licenseInUse.
        /// </summary>
        public static int licenseCount(int index)
        {
            return EvnoTec4Unity_getLicenseCount(index);
        }

        public static int licenseInUse(int index)
        {
            return EvnoTec4Unity_getLicenseInUse(index);
        }

        /// <summary>
        /// A nonzero native result means true here, unlike the request, release, token and server
        /// helpers, where 0 means true.
        /// </summary>
        public static bool licenseOnMachine(int index)
        {
            return EvnoTec4Unity_getLicenseOnMachine(index) != 0;
        }

        /// <summary>
        /// True only when the native request returns 0; releaseLicense follows the same rule.
        /// </summary>
        public static bool requestLicense(string username, string password, int index)
        {
            return EvnoTec4Unity_requestLicense(username, password, index) == 0;
        }

        public static bool releaseLicense(string username, string password, int index)
        {
            return EvnoTec4Unity_releaseLicense(username, password, index) == 0;
        }

        /// <summary>
        /// Copies nbTokens ids out of the native list and then releases the list.
        /// </summary>
        public static int[] getTokens()
        {
            IntPtr tokenList;
            int nbTokens;
            EvnoTec4Unity_getTokens(out tokenList, out nbTokens);

            int[] tokenArray = new int[nbTokens];
            Marshal.Copy(tokenList, tokenArray, 0, nbTokens);
            EvnoTec4Unity_releaseIntArray(tokenList);
            return tokenArray;
        }

        /// <summary>
        /// Same log-then-convert pattern as the other string getters.
        /// </summary>
        public static string getTokenName(int token)
        {
            IntPtr res = EvnoTec4Unity_getTokenName(token);
            if (res == IntPtr.Zero)
            {
                Debug.LogError(getLastError());
            }

            string retString = Marshal.PtrToStringAnsi(res);
            EvnoTec4Unity_releaseString(res);
            return retString;
        }

        /// <summary>
        /// For every token query and token action here, a native 0 maps to true and any other value
        /// to false.
        /// </summary>
        public static bool isMandatoryToken(int token)
        {
            return EvnoTec4Unity_isMandatoryToken(token) == 0;
        }

        public static bool isTokenRequired(int token)
        {
            return EvnoTec4Unity_isTokenRequired(token) == 0;
        }

        public static bool isTokenValid(int token)
        {
            return EvnoTec4Unity_isTokenValid(token) == 0;
        }

        public static bool addWantedToken(int token)
        {
            return EvnoTec4Unity_addWantedToken(token) == 0;
        }

        public static bool removeWantedToken(int token)
        {
            return EvnoTec4Unity_removeWantedToken(token) == 0;
        }

        public static bool releaseToken(int token)
        {
            return EvnoTec4Unity_releaseToken(token) == 0;
        }

        /// <summary>
        /// Unlike the other string getters, a null host pointer counts as failure: it logs, sets
        /// the host to an empty string and returns false. serverPort keeps whatever the native call
        /// wrote.
        /// </summary>
        public static bool getLicenseServer(out string serverHost, out int serverPort)
        {
            IntPtr res;
            EvnoTec4Unity_getLicenseServer(out res, out serverPort);
            if (res == IntPtr.Zero)
            {
                Debug.LogError(getLastError());
                serverHost = "";
                return false;
            }

            serverHost = Marshal.PtrToStringAnsi(res);
            EvnoTec4Unity_releaseString(res);
            return true;
        }

        /// <summary>
        /// True only when the native configuration call returns 0.
        /// </summary>
        public static bool configureLicenseServer(string serverHost, int serverPort)
        {
            return EvnoTec4Unity_configureLicenseServer(serverHost, serverPort) == 0;
        }

        /// <summary>
        /// A native 0 maps to true, the same convention as the token helpers.
        /// </summary>
        public static bool isFloatingLicense()
        {
            return EvnoTec4Unity_isFloatingLicense() == 0;
        }

        /// <summary>
        /// Values match the native integer codes that getAssemblableType casts.
        /// </summary>
        public enum AssemblableType
        {
            COMPONENT = 0,
            INSTANCE = 1,
        }

        /// <summary>
        /// Values match the native codes cast by getComponentType.
        /// </summary>
        public enum ComponentType
        {
            PART = 0,
            ASSEMBLY = 1,
            CAMERA = 2,
            LIGHT = 3,
        }

        /// <summary>
        /// INVALID is -1, so a negative native code casts to it, and getMaterial gives it a gray
        /// fallback; CUSTOM and RESERVED take the color branch.
        /// </summary>
        public enum MaterialType
        {
            INVALID = -1,
            CUSTOM = 0,
            RESERVED = 1,
            COLOR = 2,
            LAMBERT = 3,
            PHONG = 4,
            UNLIT_TEXTURE = 5,
        }

        /// <summary>
        /// Values match the native codes cast by getSceneNodeType; ScenePath.parentInstance checks
        /// for INSTANCE.
        /// </summary>
        public enum SceneNodeType
        {
            COMPONENT = 0,
            INSTANCE = 1,
            ASSEMPLY = 2,
        }
    }
}
