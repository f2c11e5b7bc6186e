using UnityEngine;

namespace BriteFenMods
{
    public static class Utils
    {
        #region Transforms
        /// <summary>
        /// Searches depth-first from the given transform, which counts itself, for the first object
        /// of that name. Gives null when there is none.
        /// </summary>
        public static Transform FindChildInTree(Transform parent, string name)
        {
            if (parent.name == name)
                return parent;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform found = FindChildInTree(parent.GetChild(i), name);
                if (found != null)
                    return found;
            }
            return null;
        }
        /// <summary>
        /// Gives the name without the "(Clone)" that instancing appends to it.
        /// </summary>
        public static string RemoveCloneNaming(string name)
        {
            return name.Replace("(Clone)", "");
        }
        #endregion Transforms
    }
}
