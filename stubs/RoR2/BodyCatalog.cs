// Stand-in for the game (RoR2): a plain replacement, not the game's code, for its catalog of bodies, its
// language strings and the DynamicBone components it ships, with only the members the plugin and the host's
// part in example/ call. The DynamicBone physics is not simulated.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    #region Catalog
    public enum BodyIndex
    {
        None = -1
    }

    public class ResourceAvailability
    {
        private event Action onAvailable;
        private bool available;

        /// <summary>
        /// Runs the action now when the resource is available, else once it becomes so.
        /// </summary>
        public void CallWhenAvailable(Action callback)
        {
            if (available)
                callback();
            else
                onAvailable += callback;
        }

        public void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public static class BodyCatalog
    {
        private static readonly List<GameObject> bodyPrefabs = new List<GameObject>();

        public static ResourceAvailability availability = new ResourceAvailability();
        /// <summary>
        /// One array per body index, taken from each body's ModelSkinController.
        /// </summary>
        public static SkinDef[][] skins = new SkinDef[0][];

        public static void RegisterBodyPrefab(GameObject bodyPrefab)
        {
            bodyPrefabs.Add(bodyPrefab);
            Array.Resize(ref skins, bodyPrefabs.Count);
            skins[bodyPrefabs.Count - 1] = bodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponent<ModelSkinController>().skins;
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.Find(prefab => prefab.name == bodyName);
        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)bodyPrefabs.IndexOf(bodyPrefab);
    }
    #endregion Catalog

    #region Language
    public class Language
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static Language currentLanguage { get; } = new Language();

        // The game's own strings are not part of this project, so a load leaves the table empty.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings()
        {
            strings.Clear();
        }

        public void SetStringByToken(string token, string localizedString)
        {
            strings[token] = localizedString;
        }

        /// <summary>
        /// The current language's text for the token, else the token itself.
        /// </summary>
        public static string GetString(string token) => currentLanguage.strings.TryGetValue(token, out string text) ? text : token;
    }
    #endregion Language

    #region Dynamic Bones
    public class DynamicBone : MonoBehaviour
    {
        public Transform m_Root;
        public float m_Damping;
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
        public List<DynamicBoneCollider> m_Colliders;
        public List<Transform> m_Exclusions;
        public FreezeAxis m_FreezeAxis;

        public enum FreezeAxis
        {
            None
        }
    }

    public class DynamicBoneCollider : MonoBehaviour
    {
        public Direction m_Direction;
        public Vector3 m_Center;
        public Bound m_Bound;
        public float m_Radius;
        public float m_Height;

        public enum Direction
        {
            Y
        }

        public enum Bound
        {
            Outside
        }
    }
    #endregion Dynamic Bones
}
