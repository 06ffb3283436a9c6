/*
 * Adds two extra skins to the DekuBody character and attaches physics-driven extra parts to them.
 * Start loads an embedded asset bundle, hooks language loading to add the two skin names, and
 * swaps the game's standard shader onto two bundle materials. It then has DynamicSkinExtension
 * build and register the dynamic-part data with the shared dynamic skin manager. Once the body
 * catalog is available, BodyCatalogInit builds each SkinDef, appends it to the body's skin list
 * and raises an event that hands the skin to that manager. The static assetBundle is shared by
 * every step, so it must be loaded before ReplaceShaders, AfterStart and the skin builders read
 * from it.
 */
using BepInEx;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using RoR2;
using MonoMod.RuntimeDetour;
using UnityEngine.AddressableAssets;
using RoR2.ContentManagement;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine.Rendering;
using System.IO;

namespace Hopoo_Space_Deku
{
    /// <summary>
    /// BepInEx loads this class as a plugin under the given identifier, name and version, and Unity
    /// then calls Start on it once as a MonoBehaviour.
    /// </summary>
    [BepInPlugin("com.SydeLin.Hopoo_Space_Deku", "Hopoo_Space_Deku", "1.0.0")]
    public class Hopoo_Space_DekuPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Parameterless delegate type used by the four staged callback chains below.
        /// </summary>
        public delegate void VoidDelegate();

        /// <summary>
        /// Read from the assembly's embedded resource in Start. Every material, mesh, sprite and
        /// prefab used in this file comes from it, so any asset load before Start assigns it would
        /// fail.
        /// </summary>
        private static AssetBundle assetBundle;

        /// <summary>
        /// Multicast callback chains for four stages. Each stage method first adds the extension's
        /// handler to its chain and then invokes the whole chain, so anything already on the chain
        /// runs as well.
        /// </summary>
        private static VoidDelegate BeforeStartDelegate;
        private static VoidDelegate AfterStartDelegate;
        private static VoidDelegate BeforeBodyCatalogDelegate;
        private static VoidDelegate AfterBodyCatalogDelegate;

        /// <summary>
        /// Set as the first step of Start so static code (the skin builders, the logger accessor
        /// and the event sender) can reach the plugin's Config and Logger.
        /// </summary>
        internal static Hopoo_Space_DekuPlugin Instance { get; private set; }
        /// <summary>
        /// Evaluates to null while Instance is unset, that is, before Start has run.
        /// </summary>
        internal static ManualLogSource InstanceLogger { get => Instance?.Logger; }

        /// <summary>
        /// Holds the materials whose shader was swapped in ReplaceShaders. Entries are only ever
        /// added.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        /// <summary>
        /// Single shared instances. The extension registers its data with the manager, and the
        /// manager's SkinDefApply is hooked onto SkinDef.Apply.
        /// </summary>
        private static DynamicSkinExtension _DynamicSkinExtension = new DynamicSkinExtension();
        private static RuneFoxMods.DynamicSkins.DynamicSkinManager _DynamicSkinManager = new RuneFoxMods.DynamicSkins.DynamicSkinManager();

        /// <summary>
        /// The order here matters. BeforeStart only installs the Apply hook and needs no assets,
        /// while the bundle load must come before ReplaceShaders and AfterStart, which both read
        /// from it. Skin building waits for the body catalog callback because it needs BodyCatalog
        /// lookups.
        /// </summary>
        private void Start()
        {
            Instance = this;
            BeforeStart();
            // GetManifestResourceStream returns null when no embedded resource has exactly this
            // name (default namespace plus file name), and loading the bundle then fails.
            using (Stream assetStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Hopoo_Space_Deku.sydelinhopoo_space_deku"))
            {
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }
            // Defers BodyCatalogInit until the game's body catalog is available, because the skin
            // builders look up the body prefab and write into BodyCatalog.skins.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // Installs a MonoMod detour on Language.LoadStrings. The handler receives the original
            // method as orig, so the two skin names are set every time a language's strings are
            // loaded.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>)LanguageLoadStrings);
            ReplaceShaders();
            AfterStart();
        }

        /// <summary>
        /// Adds the extension's BeforeStart to the chain and runs it, which installs the
        /// SkinDef.Apply hook before any skin from this file exists.
        /// </summary>
        private void BeforeStart()
        {
            BeforeStartDelegate += new VoidDelegate(_DynamicSkinExtension.BeforeStart);
            BeforeStartDelegate?.Invoke();
        }

        /// <summary>
        /// Runs after the bundle is loaded, because the extension builds its Modification objects
        /// from bundle assets.
        /// </summary>
        private void AfterStart()
        {
            AfterStartDelegate += new VoidDelegate(_DynamicSkinExtension.AfterStart);
            AfterStartDelegate?.Invoke();
        }

        /// <summary>
        /// Called first in BodyCatalogInit, so the extension subscribes to both skin-added events
        /// before either skin is built and the event is raised.
        /// </summary>
        private static void BeforeBodyCatalogInit()
        {

            BeforeBodyCatalogDelegate += new VoidDelegate(_DynamicSkinExtension.BeforeBodyCatalogInit);
            BeforeBodyCatalogDelegate?.Invoke();
        }

        /// <summary>
        /// Called after both skins are built and the temporary Awake hook is removed. The
        /// extension's handler for this stage does nothing.
        /// </summary>
        private static void AfterBodyCatalogInit()
        {

            AfterBodyCatalogDelegate += new VoidDelegate(_DynamicSkinExtension.AfterBodyCatalogInit);
            AfterBodyCatalogDelegate?.Invoke();
        }

        /// <summary>
        /// Only these two bundle materials get the game's HGStandard shader. The mastery flame
        /// material used later is taken from the bundle unchanged.
        /// </summary>
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader",
                "Assets/Skins/Modded/Deku/DekuNeo/Baseprefab/SpaceDekuMat.mat",
                "Assets/Skins/Modded/Deku/DekuNeo/Masprefab/SpaceDekuMasMat.mat");
        }

        /// <summary>
        /// Loads the shader through Addressables and blocks until it is ready, then assigns it to
        /// each named bundle material and records that material. A path missing from the bundle
        /// yields a null material, so the shader assignment throws, ending the loop and the rest of
        /// Start.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            Shader newShader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (string path in materialPaths)
            {
                Material material = assetBundle.LoadAsset<Material>(path);
                material.shader = newShader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// Calls the original loader first, so setting the two tokens afterwards makes these names
        /// replace any value loaded for the same token.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig.Invoke(self);
            self.SetStringByToken("SYDELIN_SKIN_SPACEDEKU_NAME", "Bonnabell");
            self.SetStringByToken("SYDELIN_SKIN_SPACEDEKUMASTERY_NAME", "Vigilante");
        }

        /// <summary>
        /// Replacement for SkinDef.Awake that never calls orig, so while this hook is installed a
        /// newly created SkinDef skips the body of its Awake.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {
            //do nothing
        }

        /// <summary>
        /// Order: subscribe to the events, block SkinDef.Awake, build both skins, unhook, then run
        /// the after stage. ScriptableObject.CreateInstance calls Awake, so both skins are created
        /// without running it. Removing the same delegate afterwards restores the original Awake
        /// for every later SkinDef.
        /// </summary>
        private static void BodyCatalogInit()
        {
            BeforeBodyCatalogInit();

            MethodInfo skinDefAwake = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            HookEndpointManager.Add(skinDefAwake, (Action<Action<SkinDef>, SkinDef>)Nothing);
            AddDekuBodySpaceDekuSkin();
            AddDekuBodySpaceDekuMasterySkin();
            HookEndpointManager.Remove(skinDefAwake, (Action<Action<SkinDef>, SkinDef>)Nothing);

            AfterBodyCatalogInit();
        }

        /// <summary>
        /// Holds the dynamic-part data for both skins. It builds eight Modification objects from
        /// bundle prefabs, gives each its DynamicBoneData, and registers them with the shared
        /// manager under their skin's name token. It also provides the event handler that passes
        /// each built SkinDef to the manager.
        /// </summary>
        public class DynamicSkinExtension
        {
            /// <summary>
            /// Two entries belong to the base skin and six to the mastery skin. They are set in
            /// InitializeModifications and read by the two steps after it, so they stay null until
            /// AfterStart runs.
            /// </summary>
            private RuneFoxMods.DynamicSkins.Modification SpaceDekuDekuEar_LModification;
            private RuneFoxMods.DynamicSkins.Modification SpaceDekuDekuEar_RModification;
            private RuneFoxMods.DynamicSkins.Modification SpaceDekuMasteryEarbaseModification;
            private RuneFoxMods.DynamicSkins.Modification SpaceDekuMasteryNeckAddbaseModification;
            private RuneFoxMods.DynamicSkins.Modification SpaceDekuMasterySpineTailBottomBase_LModification;
            private RuneFoxMods.DynamicSkins.Modification SpaceDekuMasterySpineTailBottomBase_RModification;
            private RuneFoxMods.DynamicSkins.Modification SpaceDekuMasterySpineTailTopBase_LModification;
            private RuneFoxMods.DynamicSkins.Modification SpaceDekuMasterySpineTailTopBase_RModification;

            internal void BeforeStart()
            {
                // The manager logs through the plugin's logger, so Instance must already be set,
                // which Start does before anything else.
                _DynamicSkinManager.InstanceLogger = Hopoo_Space_DekuPlugin.Instance.Logger;
                // Hooks the public SkinDef.Apply so every call, including calls for skins not
                // defined here, goes through the manager's SkinDefApply.
                new Hook(
                    typeof(SkinDef).GetMethod("Apply"),
                    (Action<Action<SkinDef, GameObject>, SkinDef, GameObject>)_DynamicSkinManager.SkinDefApply
                    ).Apply();
            }

            internal void AfterStart()
            {
                // This order is required. The dynamic-bone step writes into the Modification
                // objects the first step creates, and registration hands those same objects to the
                // manager.
                InitializeModifications();
                InitializeDynamicBones();
                AddModificationsToList();
            }

            internal void BeforeBodyCatalogInit()
            {
                // Both events share one handler. Subscribing here, before the skins are built, is
                // what lets the manager receive each SkinDef.
                Hopoo_Space_DekuPlugin.DekuBodySpaceDekuSkinAddedEvent += onSkinAdded;
                Hopoo_Space_DekuPlugin.DekuBodySpaceDekuMasterySkinAddedEvent += onSkinAdded;
            }

            internal void AfterBodyCatalogInit()
            {
                //do nothing
            }

            private void InitializeModifications()
            {
                // Each Modification takes a bundle prefab name, a body part name, the body name,
                // the skin's name token, a number, a flag and the bundle. The base skin's two ear
                // entries use negative numbers with false, and the mastery entries use positive
                // numbers with true.
                SpaceDekuDekuEar_LModification = new RuneFoxMods.DynamicSkins.Modification("DekuEar_L.prefab", "Head", "DekuBody", "SYDELIN_SKIN_SPACEDEKU_NAME", -1, false, assetBundle);
                SpaceDekuDekuEar_RModification = new RuneFoxMods.DynamicSkins.Modification("DekuEar_R.prefab", "Head", "DekuBody", "SYDELIN_SKIN_SPACEDEKU_NAME", -2, false, assetBundle);

                SpaceDekuMasteryEarbaseModification = new RuneFoxMods.DynamicSkins.Modification("Earbase.prefab", "Head", "DekuBody", "SYDELIN_SKIN_SPACEDEKUMASTERY_NAME", 85, true, assetBundle);
                SpaceDekuMasteryNeckAddbaseModification = new RuneFoxMods.DynamicSkins.Modification("NeckAddbase.prefab", "Chest", "DekuBody", "SYDELIN_SKIN_SPACEDEKUMASTERY_NAME", 142, true, assetBundle);
                SpaceDekuMasterySpineTailBottomBase_LModification = new RuneFoxMods.DynamicSkins.Modification("SpineTailBottomBase_L.prefab", "Chest", "DekuBody", "SYDELIN_SKIN_SPACEDEKUMASTERY_NAME", 160, true, assetBundle);
                SpaceDekuMasterySpineTailBottomBase_RModification = new RuneFoxMods.DynamicSkins.Modification("SpineTailBottomBase_R.prefab", "Chest", "DekuBody", "SYDELIN_SKIN_SPACEDEKUMASTERY_NAME", 178, true, assetBundle);
                SpaceDekuMasterySpineTailTopBase_LModification = new RuneFoxMods.DynamicSkins.Modification("SpineTailTopBase_L.prefab", "Chest", "DekuBody", "SYDELIN_SKIN_SPACEDEKUMASTERY_NAME", 151, true, assetBundle);
                SpaceDekuMasterySpineTailTopBase_RModification = new RuneFoxMods.DynamicSkins.Modification("SpineTailTopBase_R.prefab", "Chest", "DekuBody", "SYDELIN_SKIN_SPACEDEKUMASTERY_NAME", 169, true, assetBundle);
            }
            /// <summary>
            /// Each DynamicBoneData starts with a bone name from the prefab, then six floats
            /// separated by five nulls, with the last three floats zero. After that come three
            /// vectors, an empty collider list, an empty string list and a freeze axis.
            /// </summary>
            private void InitializeDynamicBones()
            {
                // Both ear entries use identical values and freeze the X axis. Only the bone name
                // differs between left and right.
                SpaceDekuDekuEar_LModification.dynamicBoneData = new RuneFoxMods.DynamicSkins.DynamicBoneData(
                    "EarBase_L",
                    0.8f,
                    null,
                    0.3f,
                    null,
                    0.2f,
                    null,
                    0.0f,
                    null,
                    0.0f,
                    null,
                    0.0f,
                    Vector3.zero,
                    Vector3.zero,
                    Vector3.zero,
                    new List<RuneFoxMods.DynamicSkins.DynamicBoneColliderData>
                    {
                    },
                    new List<string>
                    {
                    },
                    DynamicBone.FreezeAxis.X
                    );
                SpaceDekuDekuEar_RModification.dynamicBoneData = new RuneFoxMods.DynamicSkins.DynamicBoneData(
                    "EarBase_R",
                    0.8f,
                    null,
                    0.3f,
                    null,
                    0.2f,
                    null,
                    0.0f,
                    null,
                    0.0f,
                    null,
                    0.0f,
                    Vector3.zero,
                    Vector3.zero,
                    Vector3.zero,
                    new List<RuneFoxMods.DynamicSkins.DynamicBoneColliderData>
                    {
                    },
                    new List<string>
                    {
                    },
                    DynamicBone.FreezeAxis.X
                    );

                // Mastery entries use FreezeAxis.None. This one lowers the first float and raises
                // the second compared with the ears.
                SpaceDekuMasteryEarbaseModification.dynamicBoneData = new RuneFoxMods.DynamicSkins.DynamicBoneData(
                    "Earbase_1",
                    0.4f,
                    null,
                    0.6f,
                    null,
                    0.1f,
                    null,
                    0.0f,
                    null,
                    0.0f,
                    null,
                    0.0f,
                    Vector3.zero,
                    Vector3.zero,
                    Vector3.zero,
                    new List<RuneFoxMods.DynamicSkins.DynamicBoneColliderData>
                    {
                    },
                    new List<string>
                    {
                    },
                    DynamicBone.FreezeAxis.None
                    );
                // The third vector here is (0, -0.04, 0). The ears and the ear base leave it at
                // zero, and the tail chains use (0, 0, -0.01).
                SpaceDekuMasteryNeckAddbaseModification.dynamicBoneData = new RuneFoxMods.DynamicSkins.DynamicBoneData(
                    "Scarf_1",
                    0.8f,
                    null,
                    0.15f,
                    null,
                    0.05f,
                    null,
                    0.0f,
                    null,
                    0.0f,
                    null,
                    0.0f,
                    Vector3.zero,
                    Vector3.zero,
                    new Vector3(0.0f, -0.04f, 0.0f),
                    new List<RuneFoxMods.DynamicSkins.DynamicBoneColliderData>
                    {
                    },
                    new List<string>
                    {
                    },
                    DynamicBone.FreezeAxis.None
                    );

                // The four tail chains share identical values and differ only in bone name.
                SpaceDekuMasterySpineTailBottomBase_LModification.dynamicBoneData = new RuneFoxMods.DynamicSkins.DynamicBoneData(
                    "SpineTailBottom_1_L",
                    0.7f,
                    null,
                    0.2f,
                    null,
                    0.1f,
                    null,
                    0.0f,
                    null,
                    0.0f,
                    null,
                    0.0f,
                    Vector3.zero,
                    Vector3.zero,
                    new Vector3(0.0f, 0.0f, -0.01f),
                    new List<RuneFoxMods.DynamicSkins.DynamicBoneColliderData>
                    {
                    },
                    new List<string>
                    {
                    },
                    DynamicBone.FreezeAxis.None
                    );
                SpaceDekuMasterySpineTailBottomBase_RModification.dynamicBoneData = new RuneFoxMods.DynamicSkins.DynamicBoneData(
                    "SpineTailBottom_1_R",
                    0.7f,
                    null,
                    0.2f,
                    null,
                    0.1f,
                    null,
                    0.0f,
                    null,
                    0.0f,
                    null,
                    0.0f,
                    Vector3.zero,
                    Vector3.zero,
                    new Vector3(0.0f, 0.0f, -0.01f),
                    new List<RuneFoxMods.DynamicSkins.DynamicBoneColliderData>
                    {
                    },
                    new List<string>
                    {
                    },
                    DynamicBone.FreezeAxis.None
                    );

                SpaceDekuMasterySpineTailTopBase_LModification.dynamicBoneData = new RuneFoxMods.DynamicSkins.DynamicBoneData(
                    "SpineTailTop_1_L",
                    0.7f,
                    null,
                    0.2f,
                    null,
                    0.1f,
                    null,
                    0.0f,
                    null,
                    0.0f,
                    null,
                    0.0f,
                    Vector3.zero,
                    Vector3.zero,
                    new Vector3(0.0f, 0.0f, -0.01f),
                    new List<RuneFoxMods.DynamicSkins.DynamicBoneColliderData>
                    {
                    },
                    new List<string>
                    {
                    },
                    DynamicBone.FreezeAxis.None
                    );
                SpaceDekuMasterySpineTailTopBase_RModification.dynamicBoneData = new RuneFoxMods.DynamicSkins.DynamicBoneData(
                    "SpineTailTop_1_R",
                    0.7f,
                    null,
                    0.2f,
                    null,
                    0.1f,
                    null,
                    0.0f,
                    null,
                    0.0f,
                    null,
                    0.0f,
                    Vector3.zero,
                    Vector3.zero,
                    new Vector3(0.0f, 0.0f, -0.01f),
                    new List<RuneFoxMods.DynamicSkins.DynamicBoneColliderData>
                    {
                    },
                    new List<string>
                    {
                    },
                    DynamicBone.FreezeAxis.None
                    );
            }

            /// <summary>
            /// Each call repeats the skin token and number passed to that Modification's
            /// constructor. Changing one place without the other makes the registration key and the
            /// object's own data disagree.
            /// </summary>
            private void AddModificationsToList()
            {
                _DynamicSkinManager.AddModification("SYDELIN_SKIN_SPACEDEKU_NAME", -1, SpaceDekuDekuEar_LModification);
                _DynamicSkinManager.AddModification("SYDELIN_SKIN_SPACEDEKU_NAME", -2, SpaceDekuDekuEar_RModification);

                _DynamicSkinManager.AddModification("SYDELIN_SKIN_SPACEDEKUMASTERY_NAME", 85, SpaceDekuMasteryEarbaseModification);
                _DynamicSkinManager.AddModification("SYDELIN_SKIN_SPACEDEKUMASTERY_NAME", 142, SpaceDekuMasteryNeckAddbaseModification);
                _DynamicSkinManager.AddModification("SYDELIN_SKIN_SPACEDEKUMASTERY_NAME", 160, SpaceDekuMasterySpineTailBottomBase_LModification);
                _DynamicSkinManager.AddModification("SYDELIN_SKIN_SPACEDEKUMASTERY_NAME", 178, SpaceDekuMasterySpineTailBottomBase_RModification);
                _DynamicSkinManager.AddModification("SYDELIN_SKIN_SPACEDEKUMASTERY_NAME", 151, SpaceDekuMasterySpineTailTopBase_LModification);
                _DynamicSkinManager.AddModification("SYDELIN_SKIN_SPACEDEKUMASTERY_NAME", 169, SpaceDekuMasterySpineTailTopBase_RModification);
            }

            /// <summary>
            /// Static handler attached to both events. It forwards only the SkinDef and not the
            /// body prefab.
            /// </summary>
            private static void onSkinAdded(object sender, SkinAddedArgs e)
            {
                _DynamicSkinManager.AddSkinDef(
                    e.skinDef
                    );
            }
        }

        /// <summary>
        /// Event payload created by the two raise helpers. Both properties are read-only once
        /// constructed.
        /// </summary>
        public class SkinAddedArgs : EventArgs
        {
            public SkinDef skinDef { get; }
            public GameObject bodyPrefab { get; }
            public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject)
            {
                skinDef = newSkinDef;
                bodyPrefab = newGameObject;
            }
        }

        #region Skins
        /// <summary>
        /// Raised once per successful build of the base skin, after the skin is already in the
        /// controller's array and in BodyCatalog.
        /// </summary>
        private static event EventHandler<SkinAddedArgs> DekuBodySpaceDekuSkinAddedEvent;

        private static event EventHandler<SkinAddedArgs> DekuBodySpaceDekuMasterySkinAddedEvent;

        private static void DekuBodySpaceDekuSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            DekuBodySpaceDekuSkinAddedEvent(
                Instance,
                new SkinAddedArgs(skinDef, bodyPrefab)
                );
        }
        /// <summary>
        /// Builds the base DekuBody skin. It checks a config switch, finds the body prefab, model
        /// and skin controller, then creates the SkinDef from bundle assets and appends it to the
        /// controller and the catalog before raising the event. A missing prefab or component logs
        /// a warning and returns with nothing changed, and any exception is logged rather than
        /// propagated.
        /// </summary>
        private static void AddDekuBodySpaceDekuSkin()
        {
            // Bind creates the "SpaceDeku" / "Enabled" entry, defaulting to true, in the plugin's
            // config file. Setting it to false skips this skin entirely.
            if (!Instance.Config.Bind<bool>("SpaceDeku", "Enabled", true).Value)
            {
                return;
            }
            string bodyName = "DekuBody";
            string skinName = "SpaceDeku";
            try
            {
                // Uses Unity's overloaded bool conversion, so a destroyed object also counts as
                // missing.
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }
                CharacterBody charBody = bodyPrefab.GetComponent<CharacterBody>();
                // Sets the portrait on the prefab's shared CharacterBody rather than on the
                // SkinDef. Because it runs before the skin is built, the change stays even if a
                // later step fails.
                charBody.portraitIcon = assetBundle.LoadAsset<Sprite>("assets/skins/modded/deku/dekuneo/newtexspacedekuicon.png").texture;
                ModelLocator modelLoc = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLoc)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }
                GameObject model = modelLoc.modelTransform.gameObject;
                ModelSkinController skinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }
                // Passing true includes inactive children, so the name lookups below also find
                // disabled renderers.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                // Each field assignment goes through TryCatchThrow, so a failure is rethrown as a
                // FieldException labeled with that field and handled by the first catch. The name,
                // nameToken and rootObject assignments are not wrapped, so their failures reach
                // the generic catch.
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\Hopoo_Space_Deku\\Icons\\SpaceDekuIcon.png"));
                skin.name = skinName;
                skin.nameToken = "SYDELIN_SKIN_SPACEDEKU_NAME";
                skin.rootObject = model;
                // The controller's first skin becomes this skin's only base skin.
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[]
                {
                    skinController.skins[0]
                });
                // Left null, so no unlockable is attached to this skin.
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[] { });
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        // The renderer lookup finds the child named "Body". First throws when none
                        // exists, which surfaces as a "Renderer Infos" FieldException.
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Modded/Deku/DekuNeo/Baseprefab/SpaceDekuMat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers.First(r => r.name == "Body")
                    }
                });
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement
                    {
                        // This lookup must find the same "Body" renderer as the renderer info
                        // above, so the mesh and material land on one renderer.
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\Hopoo_Space_Deku\\Meshes\\DekuBody.mesh"),
                        renderer = renderers.First(r => r.name == "Body")
                    }
                });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = new SkinDef.MinionSkinReplacement[]{ });
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[] { });

                // Appends by growing the array by one and writing the last slot: with 4 existing
                // skins the array becomes length 5 and the new skin sits at index 4. Resize
                // creates a new array and stores it in the controller's field, so the catalog
                // entry is pointed at that same new array next.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                // The body index from FindBodyIndex is cast to int to pick this body's slot in
                // BodyCatalog.skins.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
                // Raised only once the skin is fully set up and registered, so subscribers receive
                // a complete SkinDef.
                DekuBodySpaceDekuSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                // The Message holds the field label given to TryCatchThrow, and InnerException
                // holds the error the assignment actually threw.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Raises the mastery event with the plugin instance as sender, in the same way as the base
        /// skin helper.
        /// </summary>
        private static void DekuBodySpaceDekuMasterySkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            DekuBodySpaceDekuMasterySkinAddedEvent(
                Instance,
                new SkinAddedArgs(skinDef, bodyPrefab)
                );
        }
        /// <summary>
        /// Follows the same steps as the base builder, but with its own config section, an
        /// unlockable lookup, and two renderer and mesh pairs. Unlike the base builder it leaves
        /// the body's portrait icon unchanged.
        /// </summary>
        private static void AddDekuBodySpaceDekuMasterySkin()
        {
            // Separate config section, so each skin can be turned off on its own.
            if (!Instance.Config.Bind<bool>("SpaceDekuMastery", "Enabled", true).Value)
            {
                return;
            }
            string bodyName = "DekuBody";
            string skinName = "SpaceDekuMastery";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }
                ModelLocator modelLoc = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLoc)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }
                GameObject model = modelLoc.modelTransform.gameObject;
                ModelSkinController skinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\Hopoo_Space_Deku\\Icons\\SpaceDekuMasteryIcon.png"));
                skin.name = skinName;
                skin.nameToken = "SYDELIN_SKIN_SPACEDEKUMASTERY_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[]
                {
                    skinController.skins[0]
                });
                // Searches the loaded unlockable definitions by cached name. FirstOrDefault
                // returns null when none matches, which leaves the skin without an unlockable, the
                // same state the base skin sets explicitly.
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "TEAL_DEKU_MASTERY_UNLOCKABLE_ACHIEVEMENT_NAME"));
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[] { });
                // The second entry targets renderers[0], the first renderer in hierarchy order
                // including inactive ones, so the flame material's target depends on the model's
                // child order.
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Modded/Deku/DekuNeo/Masprefab/SpaceDekuMasMat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers.First(r => r.name == "Body")
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Modded/Deku/DekuNeo/DekuSpaceMasteryFlameMat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[0]
                    }
                });
                // The mesh pairs mirror the renderer infos: the body mesh goes to "Body" and the
                // flame mesh to renderers[0].
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\Hopoo_Space_Deku\\Meshes\\DekuMBody.mesh"),
                        renderer = renderers.First(r => r.name == "Body")
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\Hopoo_Space_Deku\\Meshes\\DekuMHeadFlame.mesh"),
                        renderer = renderers[0]
                    }
                });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = new SkinDef.MinionSkinReplacement[] { });
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[] { });

                // BodyCatalogInit runs this builder after the base one, so when both skins are
                // enabled this one sits in the slot right after the base skin.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
                DekuBodySpaceDekuMasterySkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Runs the action, doing nothing when it is null. Any exception is wrapped in a
        /// FieldException whose Message is the label and whose InnerException is the original,
        /// which lets the builders report which field failed.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                throw new FieldException(message, e);
            }
        }

        /// <summary>
        /// Private type that lets the builders' first catch tell field assignment failures apart
        /// from every other exception.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException) { }
        }
        #endregion
    }
}
