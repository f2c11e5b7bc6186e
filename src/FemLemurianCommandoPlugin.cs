/*
 * Adds extra skins to the Commando body and attaches a swinging tail and breast accessory to any
 * model wearing one of them. Start loads an asset bundle embedded in the assembly and swaps the
 * shaders on its materials. Once the body catalog is ready, it builds three SkinDefs, and the Skin
 * Version setting picks the leotard variants. A hook on SkinDef.Apply adds or strips the
 * accessories whenever a skin is applied: it splices the accessory bones into the body renderers'
 * bone arrays and records each change per model, so the changes can be undone in reverse. Holding
 * B with comma or period rescales the breast bones on the last model given accessories.
 */
using System;
using BepInEx;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using System.Linq;
using BepInEx.Configuration;
using System.Reflection;
using System.Collections.Generic;
using System.Collections;
using RoR2;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;


namespace FemLemurianCommando
{
	/// <summary>
	/// The GUID string is this plugin's identity for the BepInEx loader and names its config file,
	/// so changing it detaches any saved Skin Version setting.
	/// </summary>
	[BepInPlugin("com.CylaLin.FemLemurianCommando", "FemLemurianCommando", "1.0.2")]
    public class FemLemurianCommandoPlugin : BaseUnityPlugin
    {

        #region Misc
        /// <summary>
        /// Templates built once in AfterAwake. ApplySkinModifications applies a copy of each, so
        /// per-model instance fields are written on the copies and never on these entries.
        /// </summary>
        private static List<Modification> ModificationList = new List<Modification>();
        /// <summary>
        /// Maps each model object that has accessories to the record of what was added to it.
        /// SkinDefApply treats a present key as already modified, and destroyed models are purged
        /// before each lookup.
        /// </summary>
        private static Dictionary<GameObject, AppliedModifications> ModifiedObjects = new Dictionary<GameObject, AppliedModifications>();
        /// <summary>
        /// Holds a static reference to each bundle material whose shader ReplaceShaders swapped.
        /// </summary>
        private readonly static List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// Assigned at the start of Start, and again in BeforeAwake, so the static hook callbacks
        /// can reach the plugin's logger.
        /// </summary>
        internal static FemLemurianCommandoPlugin Instance { get; private set; }
        /// <summary>
        /// Null until Instance is assigned; after Start it is this plugin's BepInEx log source.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;

        /// <summary>
        /// Bound in Awake and read once in BodyCatalogInit to choose which leotard variants get
        /// built.
        /// </summary>
        public static ConfigEntry<int> SkinVersion { get; private set; }


        /// <summary>
        /// Set by whichever of the three normal builders BodyCatalogInit ran; SkinDefApply compares
        /// applied skins against it to decide whether to add accessories.
        /// </summary>
        public static SkinDef SkinDef_normal { get; private set; }
        /// <summary>
        /// Elder counterpart of SkinDef_normal, set by whichever elder builder ran.
        /// </summary>
        public static SkinDef SkinDef_elder { get; private set; }
        /// <summary>
        /// Set by AddCommandoBodyLemaCroftSkin, which runs for every Skin Version value.
        /// </summary>
        public static SkinDef SkinDef_laura { get; private set; }


        /// <summary>
        /// One accessory to attach under a named bone of the model. It pairs the bundle prefab with
        /// its swing settings. Each model gets its own copy, which records what was created there so
        /// clearModification can undo it.
        /// </summary>
        private class Modification
        {
            public string prefabpath; // path to asset in bundle
            public string bodyname; // target body name (CommandoBody in this case)
            public string parentname; // Parent's name of target bone (example: "chest" for breasts)

            /// <summary>
            /// Loaded from the bundle in the constructor. A wrong path leaves it null with only a
            /// log line to show for it.
            /// </summary>
            public GameObject prefab;
            public bool affectsbasemodel; // Should a bone array be generated (for meshes/skinmeshrenderers)

            public DynamicBoneData dynamicBoneData; // custom class to track variables used in setting up the dynamic bone
            public int boneIndex; // what number in the bonearray for the base model things start at (for removal)
            public int boneCount; // number of bones in bone array (for removal)

            public GameObject instance; // Object of instantiated prefab
            public GameObject inst_armature; // armature of instantiated prefab
            /// <summary>
            /// The DynamicBone component added to this model's instance; clearModification destroys
            /// it.
            /// </summary>
            public DynamicBone inst_dynamicBone;
            /// <summary>
            /// Colliders added to the model's own bones for this modification. ApplyModification
            /// replaces this list, so after application a copy no longer shares the template's
            /// list.
            /// </summary>
            public List<DynamicBoneCollider> inst_DB_colliders = new List<DynamicBoneCollider>();

            /// <summary>
            /// Loads the prefab immediately, so assetBundle must already be loaded; AfterAwake
            /// calls this only after Start has read the bundle.
            /// </summary>
            public Modification(string PrefabPath, string ParentName, string BodyName, bool AffectsBaseModel, AssetBundle assetBundle)
            {
                bodyname = BodyName;
                prefabpath = PrefabPath;
                parentname = ParentName;
                affectsbasemodel = AffectsBaseModel;
                prefab = assetBundle.LoadAsset<GameObject>(prefabpath);
                if (prefab == null)
                {
                    Debug.Log("Asset at " + PrefabPath + " was not loaded");
                }
            }

            /// <summary>
            /// MemberwiseClone is a shallow copy: prefab, names and dynamicBoneData stay shared
            /// with the template, while the instance fields and bone range set later belong to this
            /// copy alone. Each model needs its own copy because clearModification reads those
            /// recorded values.
            /// </summary>
            public Modification Copy() => (Modification)MemberwiseClone();
        }

        /// <summary>
        /// Per-model record of applied accessories. Every applied modification goes into
        /// OtherModifications, and those that spliced bones are also pushed onto
        /// BaseModelModifications so their bone ranges come off in reverse order of insertion.
        /// </summary>
        private class AppliedModifications
        {
            /// <summary>
            /// Last in, first out: removing the newest bone range first restores the list that each
            /// older boneIndex was recorded against. Example: tail inserted at 7 with 4 bones, then
            /// breasts at 5; popping the breasts first puts the tail's range back at 7.
            /// </summary>
            public Stack<Modification> BaseModelModifications = new Stack<Modification>();
            /// <summary>
            /// Holds every modification applied to the model, base-model ones included;
            /// clearModification removes entries from here and logs an error if one is missing.
            /// </summary>
            public List<Modification> OtherModifications = new List<Modification>();
        }

        /// <summary>
        /// Setup values for one DynamicBone, copied onto the component in ApplyModification.
        /// Transforms are stored as names because the bones exist only once a model and its
        /// accessory instance do: m_Root is resolved inside the accessory, collider parents inside
        /// the model, and exclusions under the swing root.
        /// </summary>
        private class DynamicBoneData
        {
            public string m_Root;
            public float m_Damping;
            /// <summary>
            /// Any distribution curve may be null; it is passed to the component as is.
            /// </summary>
            public AnimationCurve m_DampingDistrib;
            public float m_Elasticity;
            public AnimationCurve m_ElasticityDistrib;
            public float m_Stiffness;
            public AnimationCurve m_StiffnessDistrib;
            public float m_Inert;
            public AnimationCurve m_InertDistrib;
            public float m_Radius;
            public AnimationCurve m_RadiusDistrib;
            public float m_EndLength;
            public Vector3 m_EndOffset;
            public Vector3 m_Gravity;
            public Vector3 m_Force;
            public List<DynamicBoneColliderData> m_Colliders;
            public List<string> m_Exclusions;
            public DynamicBone.FreezeAxis m_FreezeAxis;

            public DynamicBoneData(
                string root,
                float damping,
                AnimationCurve damping_dist,
                float elasticity,
                AnimationCurve elasticity_dist,
                float stiffness,
                AnimationCurve stiffness_dist,
                float inert,
                AnimationCurve inert_dist,
                float radius,
                AnimationCurve radius_dist,
                float end_length,
                Vector3 end_offset,
                Vector3 gravity,
                Vector3 force,
                List<DynamicBoneColliderData> colliders,
                List<string> exclusions,
                DynamicBone.FreezeAxis freeze_axis
            )
            {
                m_Root = root;
                m_Damping = damping;
                m_DampingDistrib = damping_dist;
                m_Elasticity = elasticity;
                m_ElasticityDistrib = elasticity_dist;
                m_Stiffness = stiffness;
                m_StiffnessDistrib = stiffness_dist;
                m_Inert = inert;
                m_InertDistrib = inert_dist;
                m_Radius = radius;
                m_RadiusDistrib = radius_dist;
                m_EndLength = end_length;
                m_EndOffset = end_offset;
                m_Gravity = gravity;
                m_Force = force;
                m_Colliders = colliders;
                m_Exclusions = exclusions;
                m_FreezeAxis = freeze_axis;
            }
        }
        /// <summary>
        /// Describes a collider to add on an existing model bone named m_parent_name; the other
        /// fields are copied onto the new DynamicBoneCollider unchanged.
        /// </summary>
        private class DynamicBoneColliderData
        {
            public string m_parent_name;
            public DynamicBoneCollider.Direction m_Direction;
            public Vector3 m_Center;
            public DynamicBoneCollider.Bound m_Bound;
            public float m_Radius;
            public float m_Height;

            public DynamicBoneColliderData(string parent_name, DynamicBoneCollider.Direction direction, Vector3 Center, DynamicBoneCollider.Bound bound, float radius, float height)
            {
                m_parent_name = parent_name;
                m_Direction = direction;
                m_Center = Center;
                m_Bound = bound;
                m_Radius = radius;
                m_Height = height;
            }
        }
        #endregion Misc

        #region Replace Stuff
        /// <summary>
        /// The model most recently given accessories by ApplySkinModifications. The size hotkeys
        /// act on this one only and do nothing while it is null or destroyed.
        /// </summary>
        private static GameObject LastModelObject;
        /// <summary>
        /// Step count, kept between 0 and maxIncrement by Update. It is a float so it multiplies
        /// straight into the scale values.
        /// </summary>
        private float currentSizeModifier = 0f;
        /// <summary>
        /// Scale added to the breast root per step; the two child bones get a quarter of it.
        /// </summary>
        private float increaseIncrement = 0.1f;
        /// <summary>
        /// Upper step limit: 20 steps of 0.1 cap the root scale at 3.0.
        /// </summary>
        private int maxIncrement = 20;

        /// <summary>
        /// Polled every frame. Comma and period only count while B is held, and GetKeyDown fires
        /// once per press, so each press moves one step.
        /// </summary>
        private void Update()
        {
            if (Input.GetKey(KeyCode.B))
            {
                if (Input.GetKeyDown(KeyCode.Comma)) // Less boobs
                {
                    currentSizeModifier--;
                    // The clamp keeps the step at 0 or above, so pressing comma at 0 just
                    // reapplies scale 1.
                    currentSizeModifier = Mathf.Clamp(currentSizeModifier, 0, maxIncrement);
                     ModifyBreastSize();
                }
                if (Input.GetKeyDown(KeyCode.Period)) // More Boobs
                {
                    currentSizeModifier++;
                    // Clamped at maxIncrement, so further presses reapply the same scale.
                    currentSizeModifier = Mathf.Clamp(currentSizeModifier, 0, maxIncrement);
                    ModifyBreastSize();
                }
            }
        }
        /// <summary>
        /// Scales BreastRoot uniformly to 1 + 0.1 × step and its first two children to 1 + 0.025 ×
        /// step. Example: step 5 gives 1.5 on the root and 1.125 on each child; step 20 gives 3.0
        /// and 1.5. The child scale multiplies with the root's in world space.
        /// </summary>
        private void ModifyBreastSize()
        {
            if (LastModelObject == null) return;

            // Searched by name through the whole model tree, which reaches the instance
            // ApplyModification attached under the chest bone. When the model has no accessories,
            // nothing is found and nothing changes.
            Transform breasts = BriteFenMods.Utils.FindChildInTree(LastModelObject.transform, "BreastRoot");
            if (breasts)
            {
                breasts.localScale = Vector3.one + new Vector3(increaseIncrement * currentSizeModifier, increaseIncrement * currentSizeModifier, increaseIncrement * currentSizeModifier);
                // GetChild(0) and GetChild(1) require the breast prefab to have at least two
                // direct children.
                breasts.GetChild(0).localScale = Vector3.one + new Vector3(increaseIncrement * currentSizeModifier, increaseIncrement * currentSizeModifier, increaseIncrement * currentSizeModifier) * .25f;
                breasts.GetChild(1).localScale = Vector3.one + new Vector3(increaseIncrement * currentSizeModifier, increaseIncrement * currentSizeModifier, increaseIncrement * currentSizeModifier) * .25f;
            }
        }
        #endregion Replace Stuff


        /// <summary>
        /// Loaded once in Start from the assembly's embedded resource. Every asset lookup in this
        /// class reads from it, so nothing that loads assets may run before Start assigns it.
        /// </summary>
        private static AssetBundle assetBundle;

        #region Startup
        /// <summary>
        /// Templates built in AfterAwake and added to ModificationList; nothing else reads these
        /// fields.
        /// </summary>
        private Modification TailModification;
        private Modification BreastModification;

        private void Awake() // Binds the Config file stuff, which can not happen in 'Start()' since the config file needs to exist before Start is ran
        {
            // AcceptableValueList limits the setting to 0, 1 or 2; BodyCatalogInit also falls back
            // to the long variant for any other value.
            ConfigDescription Description = new ConfigDescription(
                "0 - No Leotard, 1 - Leotard with short tail covering, 2 - Leotard with long tail covering",
                new AcceptableValueList<int>(new int[] { 0, 1, 2 })
            );

            // Default 2 is the long-leotard variant, matching the switch's default case.
            SkinVersion = Config.Bind("Config", "Skin Version", 2, Description);
        }
        /// <summary>
        /// Order matters here. The Apply hook goes in first. The bundle must be loaded before
        /// ReplaceShaders and AfterAwake read assets from it. The catalog callback registered here
        /// builds the skins from that same bundle.
        /// </summary>
        private void Start()
        {
            Instance = this;
            BeforeAwake();
            // The resource name must match the embedded bundle's name exactly.
            using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FemLemurianCommando.cylalinfemlemuriancommando"))
            {
                assetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
            }
            // The skins are built only once BodyCatalog can find the Commando body prefab.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // Hooks Language.LoadStrings through its reflected MethodInfo so the skin name tokens
            // are set each time a language's strings load.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>)LanguageLoadStrings);
            ReplaceShaders();
            AfterAwake();
        }
        /// <summary>
        /// Routes every SkinDef.Apply call through SkinDefApply, which runs the original first and
        /// then adds or strips accessories.
        /// </summary>
        private void BeforeAwake()
        {
            Instance = this;
            new Hook(typeof(SkinDef).GetMethod("Apply"), (Action<Action<SkinDef, GameObject>, SkinDef, GameObject>)SkinDefApply).Apply();
        }
        /// <summary>
        /// Builds the two accessory templates and their swing settings. Each distribution curve is
        /// sampled from 0 at the chain's root to 1 at its tip and scales the matching base value.
        /// ClampForever holds the end keys' values outside that range.
        /// </summary>
        private void AfterAwake()
        {
            // pelvis is the bone the tail attaches under. affectsbasemodel true means the tail's
            // bones are spliced into the body mesh's bone array.
            TailModification = new Modification("TailRoot.prefab", "pelvis", "CommandoBody", true, assetBundle); // Just gonna hardcode the setup here for now
            string tail_m_Root = "TailRoot";
            float tail_m_Damping = 0.5f;
            // The damping factor runs from 1 to 0.5 along the tail, so with base 0.5 the root
            // damps at 0.5 and the tip at 0.25.
            AnimationCurve tail_m_DampingDistrib = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 0.5f)) { postWrapMode = WrapMode.ClampForever, preWrapMode = WrapMode.ClampForever };
            float tail_m_Elasticity = 0.1f;
            float tail_m_Stiffness = 1f;
            // Stiffness falls from 1 at the root to 0 at the tip, so the tip keeps none of its
            // pose and swings freely.
            AnimationCurve tail_m_StiffnessDistrib = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 0)) { postWrapMode = WrapMode.ClampForever, preWrapMode = WrapMode.ClampForever };
            float tail_m_Inert = 0.5f;
            AnimationCurve tail_m_InertDistrib = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 0.5f)) { postWrapMode = WrapMode.ClampForever, preWrapMode = WrapMode.ClampForever };
            float tail_m_Radius = 0.1f;
            // The collision radius goes from 0.1 at the root to 0.03 at the tip (0.1 × 0.3).
            AnimationCurve tail_m_RadiusDistrib = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 0.3f)) { postWrapMode = WrapMode.ClampForever, preWrapMode = WrapMode.ClampForever };
            float tail_m_EndLength = 0;
            Vector3 tail_m_EndOffset = new Vector3(0, 0, 0);
            Vector3 tail_m_Gravity = new Vector3(0, 0, 0);
            Vector3 tail_m_Force = new Vector3(0, 0, 0);
            // Two Y-axis capsules on the thighs, mirrored in X at ±0.07, radius 0.125 and height
            // 0.4. The Outside bound keeps the tail out of the legs.
            List<DynamicBoneColliderData> tail_m_Colliders = new List<DynamicBoneColliderData>
            {
                new DynamicBoneColliderData("thigh.l", DynamicBoneCollider.Direction.Y, new Vector3(0.07f, 0.21f, 0f), DynamicBoneCollider.Bound.Outside, 0.125f, 0.4f),
                new DynamicBoneColliderData("thigh.r", DynamicBoneCollider.Direction.Y, new Vector3(-0.07f, 0.21f, 0f), DynamicBoneCollider.Bound.Outside, 0.125f, 0.4f)
            };
            List<string> tail_m_Exclusions = new List<string>();
            DynamicBone.FreezeAxis tail_m_FreezeAxis = DynamicBone.FreezeAxis.None;
            TailModification.dynamicBoneData = new DynamicBoneData(
                tail_m_Root,
                tail_m_Damping,
                tail_m_DampingDistrib,
                tail_m_Elasticity,
                null,
                tail_m_Stiffness,
                tail_m_StiffnessDistrib,
                tail_m_Inert,
                tail_m_InertDistrib,
                tail_m_Radius,
                tail_m_RadiusDistrib,
                tail_m_EndLength,
                tail_m_EndOffset,
                tail_m_Gravity,
                tail_m_Force,
                tail_m_Colliders,
                tail_m_Exclusions,
                tail_m_FreezeAxis
                );


            // chest is the attach bone; the breast bones are spliced into the body's bone array
            // the same way as the tail's.
            BreastModification = new Modification("BreastRoot.prefab", "chest", "CommandoBody", true, assetBundle);
            // The stiffness curve has one key, so with ClampForever it stays 1 along the chain and
            // stiffness is 0.2 everywhere. Radius is 0, so its curve changes nothing, and the
            // breasts get no colliders or exclusions.
            BreastModification.dynamicBoneData = new DynamicBoneData(
                "BreastRoot",
                0.2f, // Damping
                null, // Damping Distrib
                0.2f, // elasticity
                null, // elasticity distrib
                0.2f, // stiffness
                new AnimationCurve(new Keyframe(0, 1)) { postWrapMode = WrapMode.ClampForever, preWrapMode = WrapMode.ClampForever },
                0.7f, // inert
                null, // inert distrib
                0, // radius
                new AnimationCurve(new Keyframe(1, 1)) { postWrapMode = WrapMode.ClampForever, preWrapMode = WrapMode.ClampForever },
                0, // end length
                Vector3.zero, // end offset
                Vector3.zero, // gravity
                Vector3.zero, // force
                new List<DynamicBoneColliderData>(), // dbcolliders
                new List<string>(), // exclusions
                DynamicBone.FreezeAxis.None // freeze axis
                );



            // This order is the order ApplySkinModifications attaches them in: tail first, then
            // breasts.
            ModificationList.Add(TailModification);
            ModificationList.Add(BreastModification);
        }

        /// <summary>
        /// Gives each bundle material used by the skins the game's deferred standard shader, found
        /// by name, in place of the shader stored in the bundle. The skin builders later load these
        /// same material paths.
        /// </summary>
        private static void ReplaceShaders()
        {
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/Mats/FemLem_NoLeo.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/Mats/LauraGunMat.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/Mats/FemLem_Leo.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/Mats/FemLem_LongLeo.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/Mats/ElderFemLem_NoLeo.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/Mats/ElderFemLem_Leo.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/Mats/ElderFemLem_LongLeo.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/Mats/LemaCroft.mat", "Hopoo Games/Deferred/Standard"));
        }
        /// <summary>
        /// A wrong material path returns null from LoadAsset, and setting the shader on it then
        /// throws. That ends Start before AfterAwake runs.
        /// </summary>
        private static Material LoadMaterialWithReplacedShader(string materialPath, string shaderName)
        {
            Material mat = assetBundle.LoadAsset<Material>(materialPath);
            mat.shader = Shader.Find(shaderName);
            return mat;
        }
        #endregion Startup

        #region Skin
        /// <summary>
        /// Runs the original loader first and then sets each skin's name token. All three leotard
        /// variants of a line share one display name, so the skin list looks the same whatever Skin
        /// Version is.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);
            self.SetStringByToken("CYLALIN_SKIN_LEM_GF_(NO_LEOTARD)_NAME", "Lemurian GF");
            self.SetStringByToken("CYLALIN_SKIN_LEM_GF_(SHORT_LEOTARD)_NAME", "Lemurian GF");
            self.SetStringByToken("CYLALIN_SKIN_LEM_GF_(LONG_LEOTARD)_NAME", "Lemurian GF");

            self.SetStringByToken("CYLALIN_SKIN_ELDER_LEM_GF_(NO_LEOTARD)_NAME", "Elder Lemurian GF");
            self.SetStringByToken("CYLALIN_SKIN_ELDER_LEM_GF_(SHORT_LEOTARD)_NAME", "Elder Lemurian GF");
            self.SetStringByToken("CYLALIN_SKIN_ELDER_LEM_GF_(LONG_LEOTARD)_NAME", "Elder Lemurian GF");

            self.SetStringByToken("CYLALIN_SKIN_LEMA_CROFT_NAME", "Lema Croft");
        }

        /// <summary>
        /// Empty replacement for SkinDef.Awake, installed only while BodyCatalogInit builds skins.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self) { }
        /// <summary>
        /// Builds the skins once the body catalog is ready. While the Awake hook is in place,
        /// SkinDef objects from ScriptableObject.CreateInstance run no Awake logic before their
        /// fields are filled; the hook is removed after the last skin. One normal and one elder
        /// variant are built, plus Lema Croft for every setting.
        /// </summary>
        private static void BodyCatalogInit()
        {
            MethodInfo skinDefAwakeMethod = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            HookEndpointManager.Add(skinDefAwakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);

            // Case 2 shares its code with default, so an out-of-range value builds the long
            // variants.
            switch (SkinVersion.Value)
            {
                case 0: // No Leotard
                    AddCommandoBodyLemGFNoLeotardSkin();
                    AddCommandoBodyElderLemGFNoLeotardSkin();
                    break;
                case 1: // Short Leotard (Same as old version)
                    AddCommandoBodyLemGFShortLeotardSkin();
                    AddCommandoBodyElderLemGFShortLeotardSkin();
                    break;
                case 2: // Long Leotard
                default:
                    AddCommandoBodyLemGFLongLeotardSkin();
                    AddCommandoBodyElderLemGFLongLeotardSkin();
                    break;
            }
            // Added last, so its SkinDef sits after the two variant skins in the controller's
            // array.
            AddCommandoBodyLemaCroftSkin();
            // The delegate is created anew here. It compares equal to the one added because both
            // wrap the same static method, and that lets the hook be found for removal.
            HookEndpointManager.Remove(skinDefAwakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);
        }

        /// <summary>
        /// Stores the no-leotard SkinDef as SkinDef_normal, the value SkinDefApply compares applied
        /// skins against.
        /// </summary>
        private static void CommandoBodyLemGFNoLeotardSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            SkinDef_normal = skinDef;
        }

        /// <summary>
        /// Builds the no-leotard skin and appends it to Commando's skins. Each asset step runs
        /// through TryCatchThrow, so a failure is rethrown with the step's name and reported by the
        /// catch below. In that case the skin is not appended.
        /// </summary>
        private static void AddCommandoBodyLemGFNoLeotardSkin()
        {
            string bodyName = "CommandoBody";
            string skinName = "Lem GF (No Leotard)";
            try
            {
                // Looks up the body prefab by its catalog name; the model under its ModelLocator
                // is what the skin's renderers and rootObject refer to.
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject modelObject = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = modelObject.GetComponent<ModelSkinController>();
                // Includes inactive renderers. Indices 6, 0 and 3 below depend on the model's
                // hierarchy order: 6 receives the body mesh and material, and 0 and 3 the left and
                // right gun meshes.
                Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);
                // CreateInstance runs SkinDef.Awake, which does nothing here because
                // BodyCatalogInit has hooked it.
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>(); // Main stuff for the new skin
                TryCatchThrow("Icon", () =>
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\FemLemurianCommando\\Icons\\Lem GF (No Leotard)Icon.png");
                });
                skin.name = skinName;
                skin.nameToken = "CYLALIN_SKIN_LEM_GF_(NO_LEOTARD)_NAME";
                skin.rootObject = modelObject;
                TryCatchThrow("Base Skins", () =>
                {
                    skin.baseSkins = Array.Empty<SkinDef>();
                });
                TryCatchThrow("Unlockable Name", () =>
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", () =>
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", () =>
                {
                    // Each RendererInfo pairs a renderer with the material it uses under this
                    // skin; both gun renderers share one material.
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/FemLem_NoLeo.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[6]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/LauraGunMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[0]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/LauraGunMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[3]
                        }
                    };
                });
                TryCatchThrow("Mesh Replacements", () =>
                {
                    // Each MeshReplacement swaps the mesh on the same renderer index that got a
                    // material above, keeping meshes and materials paired.
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LemurianMesh.mesh"),
                            renderer = renderers[6]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LauraGunL.mesh"),
                            renderer = renderers[0]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LauraGunR.mesh"),
                            renderer = renderers[3]
                        }
                    };
                });
                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });
                // Array.Resize allocates a new array and writes it back to skinController.skins
                // through ref; the new skin fills the last slot.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                // Points the catalog's entry for this body at the same new array, so the catalog
                // and the controller list the same skins.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;

                // Reached only if every step above succeeded.
                CommandoBodyLemGFNoLeotardSkinAdded(skin, bodyPrefab);
            }
            catch (Exception ex)
            {
                // ex.Message is the step name from TryCatchThrow and InnerException the underlying
                // error. For a failure outside those wrappers, Message is the raw error and
                // InnerException is null.
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + ex.Message);
                InstanceLogger.LogError(ex.InnerException);
            }
        }

        /// <summary>
        /// Also stores into SkinDef_normal; only one normal variant is built per run, chosen by
        /// Skin Version.
        /// </summary>
        private static void CommandoBodyLemGFShortLeotardSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            SkinDef_normal = skinDef;
        }
        /// <summary>
        /// Same steps as the no-leotard builder; only the name, token, icon and body material
        /// (FemLem_Leo) differ.
        /// </summary>
        private static void AddCommandoBodyLemGFShortLeotardSkin()
        {
            string bodyName = "CommandoBody";
            string skinName = "Lem GF (Short Leotard)";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject modelObject = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = modelObject.GetComponent<ModelSkinController>();
                Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>(); // Main stuff for the new skin
                TryCatchThrow("Icon", () =>
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\FemLemurianCommando\\Icons\\Lem GF (Short Leotard)Icon.png");
                });
                skin.name = skinName;
                skin.nameToken = "CYLALIN_SKIN_LEM_GF_(SHORT_LEOTARD)_NAME";
                skin.rootObject = modelObject;
                TryCatchThrow("Base Skins", () =>
                {
                    skin.baseSkins = Array.Empty<SkinDef>();
                });
                TryCatchThrow("Unlockable Name", () =>
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", () =>
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", () =>
                {
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            // Short-leotard body material; the meshes are the same as in the
                            // no-leotard skin.
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/FemLem_Leo.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[6]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/LauraGunMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[0]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/LauraGunMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[3]
                        }
                    };
                });
                TryCatchThrow("Mesh Replacements", () =>
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LemurianMesh.mesh"),
                            renderer = renderers[6]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LauraGunL.mesh"),
                            renderer = renderers[0]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LauraGunR.mesh"),
                            renderer = renderers[3]
                        }
                    };
                });
                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;

                CommandoBodyLemGFShortLeotardSkinAdded(skin, bodyPrefab);
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + ex.Message);
                InstanceLogger.LogError(ex.InnerException);
            }
        }

        /// <summary>
        /// The third writer of SkinDef_normal, used when Skin Version is 2 or any unlisted value.
        /// </summary>
        private static void CommandoBodyLemGFLongLeotardSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            SkinDef_normal = skinDef;
        }
        /// <summary>
        /// Same steps as the other normal builders, with the FemLem_LongLeo body material.
        /// </summary>
        private static void AddCommandoBodyLemGFLongLeotardSkin()
        {
            string bodyName = "CommandoBody";
            string skinName = "Lem GF (Long Leotard)";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject modelObject = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = modelObject.GetComponent<ModelSkinController>();
                Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>(); // Main stuff for the new skin
                TryCatchThrow("Icon", () =>
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\FemLemurianCommando\\Icons\\Lem GF (Long Leotard)Icon.png");
                });
                skin.name = skinName;
                skin.nameToken = "CYLALIN_SKIN_LEM_GF_(LONG_LEOTARD)_NAME";
                skin.rootObject = modelObject;
                TryCatchThrow("Base Skins", () =>
                {
                    skin.baseSkins = Array.Empty<SkinDef>();
                });
                TryCatchThrow("Unlockable Name", () =>
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", () =>
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", () =>
                {
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/FemLem_LongLeo.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[6]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/LauraGunMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[0]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/LauraGunMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[3]
                        }
                    };
                });
                TryCatchThrow("Mesh Replacements", () =>
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LemurianMesh.mesh"),
                            renderer = renderers[6]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LauraGunL.mesh"),
                            renderer = renderers[0]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LauraGunR.mesh"),
                            renderer = renderers[3]
                        }
                    };
                });
                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                // Each builder that runs rewrites this catalog entry with the grown array, so
                // after BodyCatalogInit it holds three more skins.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;

                CommandoBodyLemGFLongLeotardSkinAdded(skin, bodyPrefab);
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + ex.Message);
                InstanceLogger.LogError(ex.InnerException);
            }
        }


        /// <summary>
        /// Stores the no-leotard elder SkinDef as SkinDef_elder.
        /// </summary>
        private static void CommandoBodyElderLemGFNoLeotardSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            SkinDef_elder = skinDef;
        }
        /// <summary>
        /// Elder variant of the no-leotard skin: same body mesh as the normal skins, with the
        /// ElderFemLem_NoLeo material and its own icon and token.
        /// </summary>
        private static void AddCommandoBodyElderLemGFNoLeotardSkin()
        {
            string bodyName = "CommandoBody";
            string skinName = "Elder Lem GF (No Leotard)";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject modelObject = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = modelObject.GetComponent<ModelSkinController>();
                Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>(); // Main stuff for the new skin
                TryCatchThrow("Icon", () =>
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\FemLemurianCommando\\Icons\\Elder Lem GF (No Leotard)Icon.png");
                });
                skin.name = skinName;
                skin.nameToken = "CYLALIN_SKIN_ELDER_LEM_GF_(NO_LEOTARD)_NAME";
                skin.rootObject = modelObject;
                TryCatchThrow("Base Skins", () =>
                {
                    skin.baseSkins = Array.Empty<SkinDef>();
                });
                TryCatchThrow("Unlockable Name", () =>
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", () =>
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", () =>
                {
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            // Only this material and the texts differ from the normal no-leotard
                            // builder.
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/ElderFemLem_NoLeo.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[6]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/LauraGunMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[0]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/LauraGunMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[3]
                        }
                    };
                });
                TryCatchThrow("Mesh Replacements", () =>
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LemurianMesh.mesh"),
                            renderer = renderers[6]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LauraGunL.mesh"),
                            renderer = renderers[0]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LauraGunR.mesh"),
                            renderer = renderers[3]
                        }
                    };
                });
                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;

                CommandoBodyElderLemGFNoLeotardSkinAdded(skin, bodyPrefab);
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + ex.Message);
                InstanceLogger.LogError(ex.InnerException);
            }
        }

        /// <summary>
        /// Stores the short-leotard elder SkinDef as SkinDef_elder.
        /// </summary>
        private static void CommandoBodyElderLemGFShortLeotardSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            SkinDef_elder = skinDef;
        }
        /// <summary>
        /// Elder short-leotard skin, built when Skin Version is 1; its body uses ElderFemLem_Leo.
        /// </summary>
        private static void AddCommandoBodyElderLemGFShortLeotardSkin()
        {
            string bodyName = "CommandoBody";
            string skinName = "Elder Lem GF (Short Leotard)";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject modelObject = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = modelObject.GetComponent<ModelSkinController>();
                Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>(); // Main stuff for the new skin
                TryCatchThrow("Icon", () =>
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\FemLemurianCommando\\Icons\\Elder Lem GF (Short Leotard)Icon.png");
                });
                skin.name = skinName;
                skin.nameToken = "CYLALIN_SKIN_ELDER_LEM_GF_(SHORT_LEOTARD)_NAME";
                skin.rootObject = modelObject;
                TryCatchThrow("Base Skins", () =>
                {
                    skin.baseSkins = Array.Empty<SkinDef>();
                });
                TryCatchThrow("Unlockable Name", () =>
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", () =>
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", () =>
                {
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/ElderFemLem_Leo.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[6]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/LauraGunMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[0]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/LauraGunMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[3]
                        }
                    };
                });
                TryCatchThrow("Mesh Replacements", () =>
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LemurianMesh.mesh"),
                            renderer = renderers[6]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LauraGunL.mesh"),
                            renderer = renderers[0]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LauraGunR.mesh"),
                            renderer = renderers[3]
                        }
                    };
                });
                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;

                CommandoBodyElderLemGFShortLeotardSkinAdded(skin, bodyPrefab);
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + ex.Message);
                InstanceLogger.LogError(ex.InnerException);
            }
        }

        /// <summary>
        /// Stores the long-leotard elder SkinDef as SkinDef_elder.
        /// </summary>
        private static void CommandoBodyElderLemGFLongLeotardSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            SkinDef_elder = skinDef;
        }
        /// <summary>
        /// Elder long-leotard skin, built for Skin Version 2 and any unlisted value; its body uses
        /// ElderFemLem_LongLeo.
        /// </summary>
        private static void AddCommandoBodyElderLemGFLongLeotardSkin()
        {
            string bodyName = "CommandoBody";
            string skinName = "Elder Lem GF (Long Leotard)";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject modelObject = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = modelObject.GetComponent<ModelSkinController>();
                Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>(); // Main stuff for the new skin
                TryCatchThrow("Icon", () =>
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\FemLemurianCommando\\Icons\\Elder Lem GF (Long Leotard)Icon.png");
                });
                skin.name = skinName;
                skin.nameToken = "CYLALIN_SKIN_ELDER_LEM_GF_(LONG_LEOTARD)_NAME";
                skin.rootObject = modelObject;
                TryCatchThrow("Base Skins", () =>
                {
                    skin.baseSkins = Array.Empty<SkinDef>();
                });
                TryCatchThrow("Unlockable Name", () =>
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", () =>
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", () =>
                {
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/ElderFemLem_LongLeo.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[6]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/LauraGunMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[0]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/LauraGunMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[3]
                        }
                    };
                });
                TryCatchThrow("Mesh Replacements", () =>
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LemurianMesh.mesh"),
                            renderer = renderers[6]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LauraGunL.mesh"),
                            renderer = renderers[0]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LauraGunR.mesh"),
                            renderer = renderers[3]
                        }
                    };
                });
                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;

                CommandoBodyElderLemGFLongLeotardSkinAdded(skin, bodyPrefab);
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + ex.Message);
                InstanceLogger.LogError(ex.InnerException);
            }
        }


        /// <summary>
        /// Stores the Lema Croft SkinDef as SkinDef_laura, the third skin SkinDefApply adds
        /// accessories for.
        /// </summary>
        private static void CommandoBodyLemaCroftSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            SkinDef_laura = skinDef;
        }
        /// <summary>
        /// Built for every Skin Version. Its body renderer gets the LemaCroft material and the
        /// LemMeshBackpack mesh; the gun meshes and material are the same as in the other skins.
        /// </summary>
        private static void AddCommandoBodyLemaCroftSkin()
        {
            string bodyName = "CommandoBody";
            string skinName = "Lema Croft";

            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject modelObject = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = modelObject.GetComponent<ModelSkinController>();
                Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>(); // Main stuff for the new skin
                TryCatchThrow("Icon", () =>
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\FemLemurianCommando\\Icons\\Lema CroftIcon.png");
                });
                skin.name = skinName;
                skin.nameToken = "CYLALIN_SKIN_LEMA_CROFT_NAME";
                skin.rootObject = modelObject;
                TryCatchThrow("Base Skins", () =>
                {
                    skin.baseSkins = Array.Empty<SkinDef>();
                });
                TryCatchThrow("Unlockable Name", () =>
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", () =>
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", () =>
                {
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/LemaCroft.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[6]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/LauraGunMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[0]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Mats/LauraGunMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[3]
                        }
                    };
                });
                TryCatchThrow("Mesh Replacements", () =>
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                        new SkinDef.MeshReplacement
                        {
                            // The one builder that swaps in a different body mesh instead of
                            // LemurianMesh.
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LemMeshBackpack.mesh"),
                            renderer = renderers[6]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LauraGunL.mesh"),
                            renderer = renderers[0]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\FemLemurianCommando\\Meshes\\LauraGunR.mesh"),
                            renderer = renderers[3]
                        }
                    };
                });
                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;

                CommandoBodyLemaCroftSkinAdded(skin, bodyPrefab);
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + ex.Message);
                InstanceLogger.LogError(ex.InnerException);
            }
        }
        #endregion Skin

        #region Add Dynamic Bone
        /// <summary>
        /// Detour for SkinDef.Apply. The original applies the skin first, then the skin is checked
        /// against the three recorded SkinDefs. Any other skin strips this model's accessories. A
        /// recorded skin adds them only if the model has none, so switching between two recorded
        /// skins keeps the existing accessories and bone layout.
        /// </summary>
        private static void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            orig(self, modelObject);
            // Drops records of destroyed models before the lookup, so dead entries do not pile up
            // in the dictionary.
            RemoveInvalidModelObjects(); // There is probably a better way of doing this
            // modifications stays null when this model has no accessories, whether never given any
            // or cleared.
            ModifiedObjects.TryGetValue(modelObject, out AppliedModifications modifications);
            try
            {
                if (self != SkinDef_normal && self != SkinDef_elder && self != SkinDef_laura) // Only apply stuff to character specific skins
                {
                    if (modifications != null)
                        ClearSkinModifications(modelObject, modifications);
                    return;
                }

                // A model that already has accessories is left as it is.
                if(modifications == null)
                {
                    AppliedModifications newModifications = new AppliedModifications();
                    // The record is added before applying, so if applying throws partway through,
                    // the model still counts as modified. It is not retried until a different skin
                    // clears it.
                    ModifiedObjects.Add(modelObject, newModifications);
                    ApplySkinModifications(modelObject, newModifications);
                }
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning("An error occured while adding accessories to a skin");
                InstanceLogger.LogError(ex);
            }
        }
        private static void RemoveInvalidModelObjects()
        {
            // Destroyed Unity objects test false, so the Where keeps only dead keys. ToList copies
            // them first because removing from a dictionary while enumerating its keys throws.
            foreach (GameObject gameObject in ModifiedObjects.Keys.Where(el => !el).ToList())
            {
                ModifiedObjects.Remove(gameObject);
            }
        }
        /// <summary>
        /// Undoes every accessory on a model and forgets the model. Bone-splicing entries come off
        /// the stack newest first, and clearModification also removes each one from
        /// OtherModifications. The second loop then drains what is left, one item 0 per pass, until
        /// the list is empty.
        /// </summary>
        private static void ClearSkinModifications(GameObject modelObject, AppliedModifications modifications)
        {
            while(modifications.BaseModelModifications.Count != 0)
            {
                Modification mod = modifications.BaseModelModifications.Pop();
                clearModification(mod, modelObject, modifications);
            }
            while(modifications.OtherModifications.Count != 0)
            {
                clearModification(modifications.OtherModifications[0], modelObject, modifications);
            }
            // With the key gone, the next accessory skin applied to this model adds fresh copies.
            ModifiedObjects.Remove(modelObject);
        }
        /// <summary>
        /// Makes this model the hotkeys' target and applies a fresh copy of each template in list
        /// order. The breasts' bone insertion is therefore made against an array that already holds
        /// the tail bones.
        /// </summary>
        private static void ApplySkinModifications(GameObject modelObject, AppliedModifications modifications)
        {
            // The model needs a CharacterModel, whose baseRendererInfos ApplyModification extends.
            CharacterModel characterModel = modelObject.GetComponent<CharacterModel>();
            LastModelObject = modelObject;
            foreach (Modification modification in ModificationList)
            {
                ApplyModification(modelObject, characterModel, modification.Copy(), modifications);
            }
        }
        /// <summary>
        /// Instantiates one accessory on a model, adds a DynamicBone and its colliders, and
        /// registers the accessory's renderers with the CharacterModel. Base-model accessories go
        /// straight under the attach bone and have their bones spliced into the body renderers'
        /// arrays. Others stay under the model root, and only their armature moves under the attach
        /// bone.
        /// </summary>
        private static void ApplyModification(GameObject modelObject, CharacterModel characterModel, Modification modification, AppliedModifications modifications)
        {
            string BodyName = modification.bodyname;
            string ParentName = modification.parentname;
            // Found by name anywhere in the model tree, using the template's parentname.
            Transform ParentBone = BriteFenMods.Utils.FindChildInTree(modelObject.transform, ParentName);
            GameObject instance;
            if(modification.affectsbasemodel)
            {
                // worldPositionStays false keeps the prefab's local offsets relative to the bone.
                instance = UnityEngine.Object.Instantiate(modification.prefab, ParentBone, false);
                // Instantiate appends "(Clone)" to the name. Passing the name through
                // RemoveCloneNaming lets lookups by the prefab's own name, such as the swing root
                // or BreastRoot, match.
                instance.name = BriteFenMods.Utils.RemoveCloneNaming(instance.name);
                modification.instance = instance;
                modification.inst_armature = instance; // Since the armature for the tail is the gameobject itself, we are just gonna go ahead and set it to that
                SkinnedMeshRenderer[] baseMeshRenderers = GetBaseSkinRenderers(modelObject);
                // Starts from the first base renderer's bone order; clearModification reads the
                // same renderer when removing the range.
                List<Transform> bonelist = baseMeshRenderers[0].bones.ToList();
                // The new bones are inserted just after the parent bone's subtree in the list, at
                // the first later bone outside that subtree, which is where the armature's
                // depth-first order puts the instance as the parent's last child. The slot is
                // recorded so the same range can be removed.
                int index = FindBoneIndex2(ParentBone, bonelist);
                // Depth-first list of the instance's bones, root first, without the _end bones.
                Transform[] boneArray = BoneArrayBuilder(modification.instance.transform);
                bonelist.InsertRange(index, boneArray);
                // Recorded on this model's copy so clearModification can remove exactly this
                // range.
                modification.boneIndex = index;
                modification.boneCount = boneArray.Length;
                // All main body renderers receive the same array. This assumes they share one bone
                // order with the first renderer, and that the skin's body mesh was built with the
                // new bones at these indices, as in the armature's depth-first order.
                foreach (SkinnedMeshRenderer skinnedMeshRenderer in baseMeshRenderers)
                {
                    skinnedMeshRenderer.bones = bonelist.ToArray();
                }
                // Also added to OtherModifications at the end, like every modification.
                modifications.BaseModelModifications.Push(modification);
            }
            else
            {
                // Non-base accessory: the instance stays under the model root and only its
                // armature is moved under the attach bone.
                instance = UnityEngine.Object.Instantiate(modification.prefab, modelObject.transform, false);
                instance.name = BriteFenMods.Utils.RemoveCloneNaming(instance.name);
                modification.instance = instance;
                Transform armature = GetArmature(instance);
                // The prefab must contain an object whose name includes "armature" in any case, or
                // GetArmature returns null here.
                armature.SetParent(ParentBone, false);
                modification.inst_armature = armature.gameObject;
            }
            modification.instance = instance;

            // Add the new dynamic bone
            DynamicBone dyn = modification.instance.AddComponent<DynamicBone>();
            modification.inst_dynamicBone = dyn;
            // Each collider is a new component on a model bone, kept in this list so
            // clearModification can destroy exactly these.
            List<DynamicBoneCollider> dbCollider_list = new List<DynamicBoneCollider>();
            foreach (DynamicBoneColliderData d in modification.dynamicBoneData.m_Colliders)
            {
                // Collider parents are looked up on the model, not the accessory; for the tail
                // these are the two thigh bones.
                Transform parent = BriteFenMods.Utils.FindChildInTree(modelObject.transform, d.m_parent_name);
                DynamicBoneCollider db = parent.gameObject.AddComponent<DynamicBoneCollider>();
                db.m_Direction = d.m_Direction;
                db.m_Center = d.m_Center;
                db.m_Bound = d.m_Bound;
                db.m_Radius = d.m_Radius;
                db.m_Height = d.m_Height;

                dbCollider_list.Add(db);
            }
            modification.inst_DB_colliders = dbCollider_list;
            // The swing root is looked up by name within the armature; for base accessories the
            // armature is the instance itself.
            Transform dbroot = BriteFenMods.Utils.FindChildInTree(modification.inst_armature.transform, modification.dynamicBoneData.m_Root);
            dyn.m_Root = dbroot;
            dyn.m_Damping = modification.dynamicBoneData.m_Damping;
            // The curves are shared objects from the template, so every model's DynamicBone
            // references the same AnimationCurve instances.
            dyn.m_DampingDistrib = modification.dynamicBoneData.m_DampingDistrib;
            dyn.m_Elasticity = modification.dynamicBoneData.m_Elasticity;
            dyn.m_ElasticityDistrib = modification.dynamicBoneData.m_ElasticityDistrib;
            dyn.m_Stiffness = modification.dynamicBoneData.m_Stiffness;
            dyn.m_StiffnessDistrib = modification.dynamicBoneData.m_StiffnessDistrib;
            dyn.m_Inert = modification.dynamicBoneData.m_Inert;
            dyn.m_InertDistrib = modification.dynamicBoneData.m_InertDistrib;
            dyn.m_Radius = modification.dynamicBoneData.m_Radius;
            dyn.m_RadiusDistrib = modification.dynamicBoneData.m_RadiusDistrib;
            dyn.m_EndLength = modification.dynamicBoneData.m_EndLength;
            dyn.m_EndOffset = modification.dynamicBoneData.m_EndOffset;
            dyn.m_Gravity = modification.dynamicBoneData.m_Gravity;
            dyn.m_Force = modification.dynamicBoneData.m_Force;
            dyn.m_Colliders = dbCollider_list;
            dyn.m_Exclusions = new List<Transform>(); // Gotta do this because I made the Exclusions list a string list
            // Names not found under the swing root are skipped with a log line.
            foreach (string transformName in modification.dynamicBoneData.m_Exclusions)
            {
                Transform excludeTransform = BriteFenMods.Utils.FindChildInTree(dbroot, transformName);
                if (excludeTransform != null)
                    dyn.m_Exclusions.Add(excludeTransform);
                else
                    Debug.Log("Tried to exclude a transform that could not be found");
            }
            dyn.m_FreezeAxis = modification.dynamicBoneData.m_FreezeAxis;


            // Add renderers to the body so they render Im not sure why they dont automatically
            SkinnedMeshRenderer[] renderers = instance.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // Grows baseRendererInfos by the accessory's renderer count; the new slots come after
            // the existing ones.
            Array.Resize(ref characterModel.baseRendererInfos, characterModel.baseRendererInfos.Length + renderers.Length);
            if (renderers.Length != 0)
            {
                // remaining counts down, so slot Length - remaining walks the new slots in order.
                // Example: 5 existing infos and 2 renderers give length 7; the first renderer
                // fills slot 5 and the second slot 6.
                int remaining = renderers.Length;
                foreach (SkinnedMeshRenderer skinnedMeshRenderer in renderers)
                {
                    characterModel.baseRendererInfos[characterModel.baseRendererInfos.Length - remaining] = new CharacterModel.RendererInfo
                    {
                        renderer = renderers[renderers.Length - remaining],
                        ignoreOverlays = false,
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        defaultMaterial = skinnedMeshRenderer.sharedMaterial
                    };
                    remaining--;
                }
            }
            // Added for every modification, base-model ones included.
            modifications.OtherModifications.Add(modification);
        }

        /// <summary>
        /// Reverses one ApplyModification on a model. It destroys the colliders, cuts the bone
        /// range out of the body renderers, destroys the DynamicBone and objects, and drops the
        /// entry from OtherModifications. The range must still sit at boneIndex, which the stack
        /// order in ClearSkinModifications keeps true.
        /// </summary>
        private static void clearModification(Modification modification, GameObject modelObject, AppliedModifications modifications)
        {
            // Remove DynamicBone Colliders
            foreach ( DynamicBoneCollider dbc in modification.inst_DB_colliders)
            {
                // Destroy takes effect at the end of the frame, so the components are still
                // present until then.
                UnityEngine.Object.Destroy(dbc);
            }
            if(modification.affectsbasemodel)
            {
                SkinnedMeshRenderer[] baseMeshRenderers = GetBaseSkinRenderers(modelObject);
                List<Transform> bonelist = baseMeshRenderers[0].bones.ToList();
                // Removing boneCount entries at boneIndex undoes the InsertRange; for example,
                // index 7 with 4 bones removes entries 7 to 10.
                bonelist.RemoveRange(modification.boneIndex, modification.boneCount);
                foreach (SkinnedMeshRenderer skinnedMeshRenderer in baseMeshRenderers)
                {
                    // Every base renderer gets the shortened array, as they all received the
                    // lengthened one.
                    skinnedMeshRenderer.bones = bonelist.ToArray();
                }
            }
            // For base accessories, inst_armature and instance are the same object.
            UnityEngine.Object.Destroy(modification.inst_dynamicBone);
            UnityEngine.Object.Destroy(modification.inst_armature);
            UnityEngine.Object.Destroy(modification.instance);

            // Modification does not override Equals, so Remove matches by reference the exact copy
            // that was added.
            bool removed = modifications.OtherModifications.Remove(modification);
            if (!removed)
                InstanceLogger.LogError("Skin Modification was not removed");
        }
        /// <summary>
        /// Finds where a bone list continues after targetBone's subtree by walking the hierarchy.
        /// It takes the next sibling of the target, or of the nearest ancestor that has one, and
        /// returns that sibling's index in the list. Reaching a bone whose parent's name contains
        /// "Armature" returns Count.
        /// </summary>
        private static int FindBoneIndex(Transform targetBone, List<Transform> BoneList)
        {
            if (targetBone.parent.name.Contains("Armature"))
            {
                return BoneList.Count; // if there are no objects after bail
            }
            else
            {
                Transform parent = targetBone.parent;
                int index = targetBone.GetSiblingIndex();
                int siblings = parent.childCount;
                // The target is its parent's last child, so the search moves up to the parent.
                if (index == siblings - 1)
                {
                    return FindBoneIndex(targetBone.parent, BoneList);
                }
                else
                {
                    Transform nextBone = targetBone.parent.GetChild(index + 1);
                    int result = BoneList.FindIndex(x => x == nextBone);
                    if (result == -1)
                    {
                        FindBoneIndex(nextBone, BoneList);
                    }
                    return result;
                }

            }
        }

        /// <summary>
        /// Scans the bone list once, marking each bone as inside the target's subtree or outside
        /// it. The result is the first index after the target whose bone's parent is known and
        /// outside the subtree. Bones named "ROOT" are marked as outside. A bone whose parent has
        /// not been seen yet gets no mark, and scanning continues. If nothing qualifies, the subtree
        /// ends the list and Count is returned.
        /// </summary>
        private static int FindBoneIndex2(Transform targetBone, List<Transform> BoneList)
        {
            // True marks bones inside the target's subtree, false marks bones outside it.
            Dictionary<Transform, bool> dict = new Dictionary<Transform, bool>();
            // Sentinel above any index, so no bone counts as coming after the target until the
            // target has been seen.
            int target = 99999;
            for(int i = 0; i < BoneList.Count; i++)
            {
                Transform cur = BoneList[i];
                // Any bone named ROOT counts as outside the subtree without its parent being
                // checked.
                if (cur.name == "ROOT")
                {
                    dict.Add(cur, false);
                      continue;
                }
                if (cur == targetBone)
                {
                    target = i;
                }
                Transform parent = cur.parent;
                if (parent == targetBone) // Is the current bone the target's child?
                {
                    dict.Add(cur, true);
                    continue;
                }

                // A bone whose parent has no mark yet is skipped unmarked.
                if (dict.ContainsKey(parent)) // Is this bone's parent in the need to move list?
                {
                    if(dict[parent]) // if the parent is in the need to move list, then we know that this bone is a child of the target
                    {
                        dict.Add(cur, true);
                        continue;
                    }
                    else // if the parent is not in the need to move list, then we know that this bone is after the target
                    {
                        dict.Add(cur, false);
                        // Example: for [ROOT, base, pelvis, thigh.l, calf.l, thigh.r, stomach]
                        // with target pelvis, thigh.l through thigh.r are marked true, and
                        // stomach, whose parent base is marked false, returns 6.
                        if(i > target)
                        {
                            return i;
                        }
                    }
                }
                
            }
            // No outside bone followed the target, so the new bones go at the end.
            return BoneList.Count;
        }

        private static SkinnedMeshRenderer[] GetBaseSkinRenderers(GameObject modelObject) // Gets the main skinned meshrenderers (basically the whole body)
        {
            SkinnedMeshRenderer[] allrenderers = modelObject.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            List<SkinnedMeshRenderer> baserenderers = new List<SkinnedMeshRenderer>();
            foreach (SkinnedMeshRenderer skinnedMeshRenderer in allrenderers)
            {
                // Only renderers that are direct children of the model root count, so accessory
                // renderers under bones are left out. Callers index [0], so the model needs at
                // least one such renderer.
                if (skinnedMeshRenderer.transform.parent == modelObject.transform)
                {
                    baserenderers.Add(skinnedMeshRenderer);
                }
            }
            return baserenderers.ToArray();
        }
        /// <summary>
        /// Flattens a bone hierarchy depth-first, each parent before its children; this is the
        /// order the new bones take in the body's array.
        /// </summary>
        private static Transform[] BoneArrayBuilder(Transform NewBoneRoot)
        {
            List<Transform> list = new List<Transform>();
            BoneArrayBuilderHelper(NewBoneRoot, list);
            return list.ToArray();
        }
        private static void BoneArrayBuilderHelper(Transform parent, List<Transform> list)
        {
            // Bones ending in _end are left out but still descended into. Example: TailRoot >
            // Tail1 > Tail1_end yields [TailRoot, Tail1].
            if (!parent.name.EndsWith("_end")) // Ugly way, I know. Just dont name your skin_end if you are going to add a new skin I guess
                list.Add(parent);
            for (int i = 0; i < parent.childCount; i++)
            {
                BoneArrayBuilderHelper(parent.GetChild(i), list);
            }
        }
        /// <summary>
        /// Returns the first object, depth-first and starting with obj itself, whose lowercased
        /// name contains "armature", or null if there is none.
        /// </summary>
        private static Transform GetArmature(GameObject obj)
        {

            return GetArmatureHelper(obj);
        }
        private static Transform GetArmatureHelper(GameObject obj)
        {
            if (obj.name.ToLower().Contains("armature")) // Find the object name that is an armature
            {
                return obj.transform;
            }
            else
            {
                for( int i = 0; i < obj.transform.childCount; i++ )
                {
                    Transform p = GetArmatureHelper(obj.transform.GetChild(i).gameObject);
                    // Uses Unity's bool test, so a null result moves on to the next child.
                    if (p)
                        return p;
                }
                return null;
            }
        }
        #endregion Add Dynamic Bone

        /// <summary>
        /// Runs one setup step and rewraps any exception, with the step's name as Message and the
        /// original error as InnerException; a null action does nothing.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception innerException)
            {
                throw new Exception(message, innerException);
            }
        }
    }
}
