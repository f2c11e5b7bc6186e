/*
 * Tests the plugin through the example's host, driving it with text commands such as "skin N" and
 * "keys ..." and then checking the model's transform tree, skins, dynamic bones and config file.
 * PluginTests share one HostFixture through the "Host" collection, so the model is shared between
 * tests and a skin applied in one test carries over into the next. For that reason most accessory
 * and size tests first apply "skin 0", or end on it. SkinVersionTests each start the example in a
 * new process instead, because the config value is read when the plugin starts.
 */
using System;
using System.IO;
using System.Linq;
using BriteFenMods;
using RoR2;
using UnityEngine;
using Xunit;

namespace FemLemurianCommando.Tests
{
    [Collection("Host")]
    public class PluginTests
    {
        /// <summary>
        /// Shared host for the whole collection; it is not rebuilt between tests.
        /// </summary>
        private readonly HostFixture fixture;

        public PluginTests(HostFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Searches the host model's whole tree by name; it returns null once an accessory has been
        /// removed.
        /// </summary>
        private Transform Find(string name) => Utils.FindChildInTree(fixture.Host.Model.transform, name);

        #region Config
        [Fact]
        public void SkinVersionWithoutAFileIsTwoAndIsWrittenToIt()
        {
            // The fixture's game folder has no config file, so this is the value the plugin takes
            // when it starts there.
            Assert.Equal(2, FemLemurianCommandoPlugin.SkinVersion.Value);
            string file = File.ReadAllText(Path.Combine(fixture.GameFolder, "BepInEx", "config", "com.CylaLin.FemLemurianCommando.cfg"));
            Assert.StartsWith("[Config]", file);
            // The description and the value sit on adjacent lines, joined by the platform's
            // newline.
            Assert.Contains("## 0 - No Leotard, 1 - Leotard with short tail covering, 2 - Leotard with long tail covering" + Environment.NewLine + "Skin Version = 2", file);
        }
        #endregion Config

        #region Skins
        [Fact]
        public void SkinsAreAddedToCommandoBody()
        {
            SkinDef[] skins = fixture.Host.Skins;
            Assert.Same(skins, fixture.Host.Model.GetComponent<ModelSkinController>().skins);
            // The default Commando skin stays first and the plugin's three skins follow it, in
            // this order; with SkinVersion 2 the leotard skins use their long variants.
            Assert.Equal(new[] { "skinCommandoDefault", "Lem GF (Long Leotard)", "Elder Lem GF (Long Leotard)", "Lema Croft" }, skins.Select(s => s.name));
            Assert.Equal(new[] { "CYLALIN_SKIN_LEM_GF_(LONG_LEOTARD)_NAME", "CYLALIN_SKIN_ELDER_LEM_GF_(LONG_LEOTARD)_NAME", "CYLALIN_SKIN_LEMA_CROFT_NAME" }, skins.Skip(1).Select(s => s.nameToken));
            Assert.Equal(new[] { "FemLem_LongLeo", "ElderFemLem_LongLeo", "LemaCroft" }, skins.Skip(1).Select(s => s.rendererInfos[0].defaultMaterial.name));
            Assert.Equal(new[] { "LemurianMesh", "LemurianMesh", "LemMeshBackpack" }, skins.Skip(1).Select(s => s.meshReplacements[0].mesh.name));
            Renderer[] renderers = fixture.Host.Model.GetComponentsInChildren<Renderer>(true);
            foreach (SkinDef skin in skins.Skip(1))
            {
                Assert.Equal(skin.name + "Icon", skin.icon.name);
                Assert.Equal("Hopoo Games/Deferred/Standard", skin.rendererInfos[0].defaultMaterial.shader.name);
                // Renderers are indexed in GetComponentsInChildren(true) order, including inactive
                // ones; the body mesh goes to renderer 6 and the two guns to renderers 0 and 3.
                Assert.Equal(new[] { renderers[6], renderers[0], renderers[3] }, skin.meshReplacements.Select(m => m.renderer));
                Assert.Equal(new[] { "LauraGunL", "LauraGunR" }, skin.meshReplacements.Skip(1).Select(m => m.mesh.name));
            }
            // Any load failure during startup would show in the captured console output, which the
            // fixture keeps.
            Assert.DoesNotContain("Failed", fixture.StartLog);
            Assert.DoesNotContain("was not loaded", fixture.StartLog);
        }

        [Fact]
        public void SkinNamesStandForTheirTokensWhenTheGameLoadsItsStrings()
        {
            // After the strings load, all seven tokens resolve, including the No and Short leotard
            // tokens, which this process has not added as skins.
            Language.currentLanguage.LoadStrings();
            string[] tokens =
            {
                "CYLALIN_SKIN_LEM_GF_(NO_LEOTARD)_NAME", "CYLALIN_SKIN_LEM_GF_(SHORT_LEOTARD)_NAME", "CYLALIN_SKIN_LEM_GF_(LONG_LEOTARD)_NAME",
                "CYLALIN_SKIN_ELDER_LEM_GF_(NO_LEOTARD)_NAME", "CYLALIN_SKIN_ELDER_LEM_GF_(SHORT_LEOTARD)_NAME", "CYLALIN_SKIN_ELDER_LEM_GF_(LONG_LEOTARD)_NAME",
                "CYLALIN_SKIN_LEMA_CROFT_NAME"
            };
            Assert.Equal(new[] { "Lemurian GF", "Lemurian GF", "Lemurian GF", "Elder Lemurian GF", "Elder Lemurian GF", "Elder Lemurian GF", "Lema Croft" },
                tokens.Select(Language.GetString));
        }
        #endregion Skins

        #region Accessories
        [Fact]
        public void AccessoriesComeWithThePluginsSkinsAndGoWithAnyOther()
        {
            // This index is into SkinnedMeshRenderer components only, so it is a different array
            // from the Renderer array above.
            SkinnedMeshRenderer body = fixture.Host.Model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[6];
            fixture.Run("skin 0");
            // Captured under the default skin, so the check after the final "skin 0" proves the
            // original bone array is restored.
            Transform[] bones = body.bones;

            // Applying the plugin's skins again adds nothing twice.
            fixture.Run("skin 1", "skin 1", "skin 3");
            Transform tail = Find("TailRoot");
            Transform breasts = Find("BreastRoot");
            Assert.Same(Find("pelvis"), tail.parent);
            Assert.Same(Find("chest"), breasts.parent);
            // These 27 bones are the original ones with BreastRoot, its two children, TailRoot and
            // four tail segments inserted after chest and pelvis respectively.
            Assert.Equal(new[]
            {
                "ROOT", "base", "stomach", "chest", "neck", "head", "upper_arm.l", "lower_arm.l", "hand.l", "upper_arm.r", "lower_arm.r", "hand.r",
                "BreastRoot", "Breast.L", "Breast.R", "pelvis", "thigh.l", "calf.l", "foot.l", "thigh.r", "calf.r",
                "foot.r", "TailRoot", "Tail1", "Tail2", "Tail3", "Tail4"
            }, body.bones.Select(b => b.name));
            // Exactly two DynamicBone components, breasts before tail, even after "skin 1" was
            // applied twice.
            Assert.Equal(new[] { breasts.gameObject, tail.gameObject }, fixture.Host.Model.GetComponentsInChildren<DynamicBone>(true).Select(d => d.gameObject));

            DynamicBone tailBone = tail.gameObject.GetComponent<DynamicBone>();
            Assert.Same(tail, tailBone.m_Root);
            Assert.Equal((0.5f, 0.1f, 1f, 0.5f, 0.1f), (tailBone.m_Damping, tailBone.m_Elasticity, tailBone.m_Stiffness, tailBone.m_Inert, tailBone.m_Radius));
            Assert.Equal(new[] { Find("thigh.l"), Find("thigh.r") }, tailBone.m_Colliders.Select(c => c.transform));
            // The two thigh colliders mirror each other in x and share a radius and height.
            Assert.Equal(new[] { (0.07f, 0.125f, 0.4f), (-0.07f, 0.125f, 0.4f) }, tailBone.m_Colliders.Select(c => (c.m_Center.x, c.m_Radius, c.m_Height)));
            DynamicBone breastBone = breasts.gameObject.GetComponent<DynamicBone>();
            Assert.Same(breasts, breastBone.m_Root);
            Assert.Equal((0.2f, 0.2f, 0.2f, 0.7f), (breastBone.m_Damping, breastBone.m_Elasticity, breastBone.m_Stiffness, breastBone.m_Inert));
            // Only the tail collides with the thighs; the breast bone has no colliders.
            Assert.Empty(breastBone.m_Colliders);

            fixture.Run("skin 0");
            Assert.Equal(bones, body.bones);
            Assert.Null(Find("TailRoot"));
            Assert.Null(Find("BreastRoot"));
            // Removing the accessories also removes the thigh colliders, not just the bone
            // objects.
            Assert.Empty(fixture.Host.Model.GetComponentsInChildren<DynamicBoneCollider>(true));
        }

        [Fact]
        public void EachModelWearsAndLosesItsOwnAccessories()
        {
            fixture.Run("skin 0");
            // The clone starts from the default-skinned model, so it carries no accessories.
            GameObject other = UnityEngine.Object.Instantiate(fixture.Host.Model, null, false);
            SkinnedMeshRenderer otherBody = other.GetComponentsInChildren<SkinnedMeshRenderer>(true)[6];
            // Points the clone's bones at same-named transforms in its own tree, so applying a
            // skin to it works on the clone and not on the host model.
            otherBody.bones = otherBody.bones.Select(b => Utils.FindChildInTree(other.transform, b.name)).ToArray();
            Transform[] bones = otherBody.bones;
            SkinDef[] skins = fixture.Host.Skins;
            try
            {
                // The other model is decorated last, then the host's model takes the default skin.
                fixture.Run("skin 1");
                skins[1].Apply(other);
                fixture.Run("skin 0");
                Assert.Null(Find("TailRoot"));
                // 27 is the decorated bone count, so the clone keeps its accessories after the
                // host model loses its own.
                Assert.Equal(27, otherBody.bones.Length);
                Assert.Same(Utils.FindChildInTree(other.transform, "pelvis"), Utils.FindChildInTree(other.transform, "TailRoot").parent);
                Assert.Same(Utils.FindChildInTree(other.transform, "chest"), Utils.FindChildInTree(other.transform, "BreastRoot").parent);

                skins[0].Apply(other);
                Assert.Equal(bones, otherBody.bones);
                Assert.Null(Utils.FindChildInTree(other.transform, "TailRoot"));
                fixture.Run("skin 1");
                Assert.NotNull(Find("TailRoot"));
            }
            finally
            {
                // Cleanup runs even when an assert fails, so the shared model is left on the
                // default skin for the other tests.
                UnityEngine.Object.Destroy(other);
                fixture.Run("skin 0");
            }
        }
        #endregion Accessories

        #region Breast Size
        [Fact]
        public void BreastKeysStepTheSizeWithinItsBounds()
        {
            fixture.Run("skin 0", "skin 1");
            Transform breasts = Find("BreastRoot");
            // Twenty-one Comma presses with B held are enough to reach the lower bound, whatever
            // size earlier tests left.
            fixture.Run(Enumerable.Repeat("keys B Comma", 21).ToArray());
            AssertBreastScale(breasts, 1f, 1f);
            fixture.Run("keys B Period", "keys B Period", "keys B Period");
            // Each Period press with B held adds 0.1 to the root scale and 0.025 to its children:
            // from 1 and 1, three presses give 1.3 and 1.075.
            AssertBreastScale(breasts, 1.3f, 1.075f);
            // Without B, Period leaves the size unchanged.
            fixture.Run("keys Period");
            AssertBreastScale(breasts, 1.3f, 1.075f);
            fixture.Run("keys B Comma");
            AssertBreastScale(breasts, 1.2f, 1.05f);
            fixture.Run(Enumerable.Repeat("keys B Period", 25).ToArray());
            // Twenty-five more presses from 1.2 would reach 3.7 and 1.675, so the root stops at 3
            // and the children stop at 1.5.
            AssertBreastScale(breasts, 3f, 1.5f);
        }

        private static void AssertBreastScale(Transform breasts, float root, float children)
        {
            // Checks the root and its first two children, on every axis, to three decimal places.
            foreach ((Transform node, float scale) in new[] { (breasts, root), (breasts.GetChild(0), children), (breasts.GetChild(1), children) })
            {
                foreach (float axis in new[] { node.localScale.x, node.localScale.y, node.localScale.z })
                    Assert.Equal(scale, axis, 3);
            }
        }
        #endregion Breast Size
    }

    /// <summary>
    /// Each case starts the example as a process of its own, since the plugin starts once a
    /// process.
    /// </summary>
    public class SkinVersionTests
    {
        /// <summary>
        /// Each case writes its own config file into a new temporary game folder before starting
        /// the example.
        /// </summary>
        [Theory]
        [InlineData("0", "No Leotard", "0")]
        [InlineData("1", "Short Leotard", "1")]
        [InlineData("7", "Long Leotard", "2")] // not an acceptable value: the default
        public void SkinVersionInTheFileChoosesTheLeotard(string inFile, string leotard, string kept)
        {
            string gameFolder = Directory.CreateTempSubdirectory("femlem-").FullName;
            string config = Path.Combine(gameFolder, "BepInEx", "config", "com.CylaLin.FemLemurianCommando.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            // Only the section header and the value are written; the plugin supplies the rest when
            // it saves the file.
            File.WriteAllText(config, "[Config]\nSkin Version = " + inFile + "\n");

            // The example lists the skins and then quits, reading its input from the redirected
            // stdin.
            string output = HostFixture.RunExample(gameFolder, "skins\nquit\n");
            Assert.Contains("1: Lem GF (" + leotard + ") - Lemurian GF", output);
            Assert.Contains("2: Elder Lem GF (" + leotard + ") - Elder Lemurian GF", output);
            // An accepted value is kept as written; 7 is out of range, so the file is rewritten
            // with the default, 2.
            Assert.Contains("Skin Version = " + kept, File.ReadAllText(config));
        }
    }
}
