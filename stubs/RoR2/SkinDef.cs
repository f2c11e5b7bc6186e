// Stand-in for the game (RoR2): a plain replacement, not the game's code, with only the members the plugin and
// the host's part in example/ call. A skin puts its materials and meshes on a model's renderers.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    #region Skins
    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        public struct GameObjectActivation
        {
        }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement
        {
        }

        public struct ProjectileGhostReplacement
        {
        }

        // The game's own set-up of a new skin runs here; the stand-in has none to do.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
        }

        /// <summary>
        /// For each renderer info and mesh replacement, the renderer at the same path under model
        /// as the info's renderer under rootObject gets its material or mesh; the model's
        /// CharacterModel then renders with the skin's infos on those renderers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(GameObject model)
        {
            CharacterModel.RendererInfo[] infos = rendererInfos.ToArray();
            for (int i = 0; i < infos.Length; i++)
            {
                infos[i].renderer = OnModel(model, infos[i].renderer);
                infos[i].renderer.sharedMaterial = infos[i].defaultMaterial;
            }
            foreach (MeshReplacement replacement in meshReplacements)
                ((SkinnedMeshRenderer)OnModel(model, replacement.renderer)).sharedMesh = replacement.mesh;
            model.GetComponent<CharacterModel>().baseRendererInfos = infos;
        }

        private Renderer OnModel(GameObject model, Renderer renderer)
        {
            Stack<int> path = new Stack<int>();
            for (Transform node = renderer.transform; node != rootObject.transform; node = node.parent)
                path.Push(node.GetSiblingIndex());
            Transform found = model.transform;
            while (path.Count > 0)
                found = found.GetChild(path.Pop());
            return found.gameObject.GetComponent<Renderer>();
        }
    }

    public class UnlockableDef : ScriptableObject
    {
    }
    #endregion Skins

    #region Models
    public class CharacterModel : MonoBehaviour
    {
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }
    #endregion Models
}
