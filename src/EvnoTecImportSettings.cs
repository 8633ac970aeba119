using System;
using System.Collections.Generic;
using UnityEngine;

namespace VelraDex
{

    //! mesh quality of one level of detail, from the highest down
    public enum MeshQualityPresets
    {
        VERY_HIGH = 0,
        HIGH = 1,
        MEDIUM = 2,
        LOW = 3,
    }

    //! how the tree (or hierarchy) of the model is simplified at import
    public enum TreeProcessType
    {
        NONE = 0,
        CLEAN_INTERMEDIARY_NODES = 1,
        MERGE_BY_MATERIAL = 2,
        FLATTEN = 3,
    }

    //! where the levels of detail are put in the tree
    public enum LODsMode
    {
        NONE = 0,
        ROOT = 1,
        LEAVES = 2,
    }

    /// <summary>
    /// Serializable so Unity can store a list of these inside EvnoTecSettings; each entry holds
    /// one level of detail's start point and quality preset.
    /// </summary>
    [Serializable]
    public class PiXYZLODSettings
    {
        /// <summary>
        /// Prefix used when these fields are stored by name, kept apart from the "settings" prefix
        /// of EvnoTecSettings so keys do not collide.
        /// </summary>
        public const string serializePrefix = "lodSettings";
        public int index;
        public float startLod;
        [Tooltip("Choose your quality level")]
        public MeshQualityPresets preset;
    }

    //! basic structure to store import settings
    [Serializable]
    public class EvnoTecSettings
    {
        public const string serializePrefix = "settings";

        [Tooltip("")]
        public string originalFilename;
        public string prefabName;

        public bool orient;
        public bool mapUV;
        public float mapUV3dSize;
        public float scaleFactor;

        [Tooltip("Mirror CAD right or left")]
        public bool isRightHanded;

        [Tooltip("Use this setting to rotate model from Z-up axis to Y-up axis")]
        public bool isZUp;

        [Tooltip("Use these functions to simplify the tree (or hierarchy) of your model")]
        public TreeProcessType treeProcess;

        /// <summary>
        /// lodCurrentIndex and lodSettingCount are stored next to lodSettings, and nothing here
        /// keeps them in step with its length.
        /// </summary>
        public int lodCurrentIndex;
        public int lodSettingCount;
        public bool useLods;
        public LODsMode lodsMode;
        public List<PiXYZLODSettings> lodSettings;


        /// <summary>
        /// The field name says bytes, but the tooltip describes a 16-bit index buffer.
        /// </summary>
        [Tooltip("Use this setting if you wish to create meshes limited to 65k vertices. Meshes will be created with a 16 bit index buffer (32 bit by default).\nConsider using this setting if you wish to publish the model on platform with limited power.")]
        public bool splitTo16BytesIndex;

        [Tooltip("Use this setting to stitch together unconnected CAD surfaces prior to any data treatment at import")]
        public bool useMergeFinalAssemblies;

        [Tooltip("Use the specified scale rather than the file scale in the EvnoTec process (tesselation, reparation, decimation).\nConsider using this setting if your input file does not contain the model's units or if it could be wrong.\nThis settigns could have unexpected results if the input file contains tessellated parts.")]
        public bool useScaleOnTolerances;
    }

};
