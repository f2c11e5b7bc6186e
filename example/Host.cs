// The host's part: what the mod loader, the engine and the game do around the plugin, and no more. It builds
// the game's CommandoBody, loads the plugin as the loader does, runs the engine's frames and applies skins as
// the lobby does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace FemLemurianCommando.Example
{
    public class Host
    {
        public const string Usage = "Commands: skins | skin N | keys K... (held and pressed, e.g. keys B Period) | model | quit";

        private readonly List<Transform> bones = new List<Transform>();
        private readonly SkinnedMeshRenderer bodyRenderer;

        public GameObject Body { get; }
        public GameObject Model { get; }
        /// <summary>
        /// Reads the catalog on every access through this body's index, so it uses whatever array
        /// the catalog holds for the body at call time. The body is registered in the constructor,
        /// so the index is found from then on.
        /// </summary>
        public SkinDef[] Skins => BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(Body)];

        public Host()
        {
            #region The game's CommandoBody
            Body = new GameObject("CommandoBody");
            // The ModelLocator must point at Model before RegisterBodyPrefab, which finds the
            // skins through modelTransform and its ModelSkinController.
            Model = Child(Body.transform, "mdlCommandoDualies").gameObject;
            Body.AddComponent<ModelLocator>().modelTransform = Model.transform;
            Model.AddComponent<CharacterModel>();
            ModelSkinController skinController = Model.AddComponent<ModelSkinController>();

            // The armature's bones, made in depth-first order.
            Transform bodyBase = Bone(Bone(Child(Model.transform, "CommandoArmature"), "ROOT"), "base");
            Transform chest = Bone(Bone(bodyBase, "stomach"), "chest");
            Bone(Bone(chest, "neck"), "head");
            // The hands are kept so the guns can be parented to them below. The finished armature
            // has 19 bones, which the model command prints.
            Transform handL = Bone(Bone(Bone(chest, "upper_arm.l"), "lower_arm.l"), "hand.l");
            Transform handR = Bone(Bone(Bone(chest, "upper_arm.r"), "lower_arm.r"), "hand.r");
            Transform pelvis = Bone(bodyBase, "pelvis");
            Bone(Bone(Bone(pelvis, "thigh.l"), "calf.l"), "foot.l");
            Bone(Bone(Bone(pelvis, "thigh.r"), "calf.r"), "foot.r");

            // Renderers 0 and 3 are the guns, 6 the body, the only one directly under the model.
            foreach ((Transform hand, string name) in new[] { (handL, "GunL"), (handR, "GunR") })
            {
                // The gun's own transform becomes the parent of its slide and magazine, so each
                // gun is a renderer with two child renderers.
                Transform gun = Part(hand, name).transform;
                Part(gun, name + ".Slide");
                Part(gun, name + ".Magazine");
            }
            // Made after both guns, so the body is the last child of Model and the last renderer
            // found by GetComponentsInChildren.
            bodyRenderer = Part(Model.transform, "CommandoMesh");
            // Copies the list as it stands, and every bone exists by this point.
            bodyRenderer.bones = bones.ToArray();

            SkinDef defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
            defaultSkin.name = "skinCommandoDefault";
            defaultSkin.nameToken = "COMMANDO_DEFAULT_SKIN_NAME";
            // Apply maps each recorded renderer by its child-index path under rootObject to the
            // same path under the model it is given. Setting this to Model lets the default skin
            // be applied to Model itself.
            defaultSkin.rootObject = Model;
            SkinnedMeshRenderer[] renderers = Model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // The default skin records each renderer's current material and mesh, so applying it
            // puts back exactly what Part set.
            defaultSkin.rendererInfos = renderers.Select(r => new CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial, defaultShadowCastingMode = ShadowCastingMode.On }).ToArray();
            defaultSkin.meshReplacements = renderers.Select(r => new SkinDef.MeshReplacement { renderer = r, mesh = r.sharedMesh }).ToArray();
            // Must come before RegisterBodyPrefab, which takes this array into BodyCatalog.skins.
            skinController.skins = new[] { defaultSkin };
            BodyCatalog.RegisterBodyPrefab(Body);
            #endregion The game's CommandoBody

            #region Start-up
            // The loader adds the plugin to a GameObject; the engine's first frame starts it.
            new GameObject("BepInEx_Manager").AddComponent<FemLemurianCommandoPlugin>();
            // The plugin's Awake already ran in AddComponent; this first frame runs its Start and
            // then its Update.
            EngineLoop.RunFrame();
            // Runs every action queued through CallWhenAvailable, in the order added. Actions
            // queued after this run at once.
            BodyCatalog.availability.MakeAvailable();
            Language.currentLanguage.LoadStrings();
            // Model starts out with the first skin in the catalog's list for this body.
            Skins[0].Apply(Model);
            #endregion Start-up
        }

        /// <summary>
        /// Runs one command, writing what it shows to output. Gives false for "quit".
        /// </summary>
        public bool Run(string line, TextWriter output)
        {
            // Runs of spaces collapse, so "  skin   2 " gives the words skin and 2. A blank line
            // gives no words and falls through to Usage.
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string command = words.Length == 0 ? "" : words[0];
            // Only exact, case-sensitive KeyCode names survive. The keys branch needs every word
            // after the command to survive, so "keys B Foo" prints Usage instead of running a
            // frame.
            KeyCode[] keys = words.Skip(1).Where(name => Enum.IsDefined(typeof(KeyCode), name)).Select(name => (KeyCode)Enum.Parse(typeof(KeyCode), name)).ToArray();
            if (command == "quit")
                return false;
            // Every branch checks the word count, so a known command with extra words prints
            // Usage.
            if (command == "skins" && words.Length == 1)
            {
                for (int i = 0; i < Skins.Length; i++)
                    output.WriteLine(i + ": " + Skins[i].name + " - " + Language.GetString(Skins[i].nameToken));
            }
            else if (command == "skin" && words.Length == 2 && int.TryParse(words[1], out int index) && index >= 0 && index < Skins.Length)
                Skins[index].Apply(Model);
            else if (command == "keys" && keys.Length == words.Length - 1)
                EngineLoop.RunFrame(keys);
            else if (command == "model" && words.Length == 1)
            {
                PrintTree(Model.transform, 0, output);
                Material material = bodyRenderer.sharedMaterial;
                // A material without a shader prints an empty shader name here instead of
                // throwing.
                output.WriteLine("Body: mesh " + bodyRenderer.sharedMesh.name + ", material " + material.name + " (shader " + material.shader?.name + "), " + bodyRenderer.bones.Length + " bones");
            }
            else
                output.WriteLine(Usage);
            // True for every line except quit, unknown lines included.
            return true;
        }

        #region Building
        private static Transform Child(Transform parent, string name)
        {
            Transform child = new GameObject(name).transform;
            // Passing false keeps the local values. A new child is appended, so sibling order is
            // creation order, which the renderer indices and SkinDef.Apply's path lookup rely on.
            child.SetParent(parent, false);
            return child;
        }

        private Transform Bone(Transform parent, string name)
        {
            Transform bone = Child(parent, name);
            bones.Add(bone);
            return bone;
        }

        private static SkinnedMeshRenderer Part(Transform parent, string name)
        {
            SkinnedMeshRenderer renderer = Child(parent, name).gameObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = new Mesh { name = name };
            // Each part gets its own mesh and material named after it, for example GunL and
            // matGunL.
            renderer.sharedMaterial = new Material { name = "mat" + name, shader = Shader.Find("Hopoo Games/Deferred/Standard") };
            return renderer;
        }
        #endregion Building

        /// <summary>
        /// Each object on a line of its own, indented by its depth, with its components and any
        /// scale other than one.
        /// </summary>
        private static void PrintTree(Transform node, int depth, TextWriter output)
        {
            string components = string.Join(", ", node.gameObject.GetComponents<Component>().Where(c => !(c is Transform)).Select(c => c.GetType().Name));
            Vector3 scale = node.localScale;
            output.WriteLine(new string(' ', depth) + node.name
                + (components.Length == 0 ? "" : " [" + components + "]")
                + (scale.x == 1 && scale.y == 1 && scale.z == 1 ? "" : string.Format(CultureInfo.InvariantCulture, " scale {0:0.###} {1:0.###} {2:0.###}", scale.x, scale.y, scale.z)));
            // Children print in sibling order, so the tree comes out depth-first like the bones
            // list.
            for (int i = 0; i < node.childCount; i++)
                PrintTree(node.GetChild(i), depth + 1, output);
        }
    }
}
