/*
 * Xunit tests that start a skin plug-in against a set-up game body and check the skins it adds,
 * their materials and names, their config switches, their swinging parts and the warnings it logs
 * when something fails. Each test names a private static scenario, and Isolated runs that scenario
 * through reflection inside a fresh ProjectContext, so every run gets its own copy of the
 * plug-in's statics. Isolated also captures everything written to the console and returns it.
 * Scenarios call Start, which prepares the game, lets the scenario alter it, adds the plug-in and
 * then runs the game's loading. Test parallelization is off because Console.SetOut swaps the
 * console for the whole process.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using BepInEx;
using Example;
using Hopoo_Space_Deku;
using RoR2;
using RoR2.ContentManagement;
using RuneFoxMods.DynamicSkins;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The plug-in keeps its state in statics and starts once, so each scenario (a private static
    /// method taking its config folder) starts it in a load context of its own, as BepInEx and the
    /// game do. What the console gets meanwhile, the plug-in's log among it, is given back.
    /// </summary>
    public class PluginTests
    {
        [Fact]
        public void StartGivesBothSkinMaterialsTheGameShader() => Isolated(nameof(SkinMaterialsHaveGameShader));

        [Fact]
        public void LanguageLoadNamesBothSkins() => Isolated(nameof(SkinsAreNamed));

        [Fact]
        public void SpaceDekuIsAddedToDekuBody() => Isolated(nameof(SpaceDekuIsAdded));

        [Fact]
        public void SpaceDekuMasteryIsAddedWithItsUnlockable() => Isolated(nameof(SpaceDekuMasteryIsAdded));

        /// <summary>
        /// The first run, in a new empty folder, writes a config file in which both skins are
        /// enabled. The second run reuses that folder after only the mastery section has been
        /// edited.
        /// </summary>
        [Fact]
        public void ConfigSwitchesOffTheMasterySkin()
        {
            string configDir = Directory.CreateTempSubdirectory().FullName;
            Assert.Contains("skins: Default, SpaceDeku, SpaceDekuMastery", Isolated(nameof(PrintSkins), configDir));
            string configFile = Path.Combine(configDir, "com.SydeLin.Hopoo_Space_Deku.cfg");
            // Line endings are normalized so that the "\n" patterns below match on any platform.
            string config = File.ReadAllText(configFile).ReplaceLineEndings("\n");
            Assert.Contains("[SpaceDeku]\nEnabled = true\n", config);
            Assert.Contains("[SpaceDekuMastery]\nEnabled = true\n", config);

            // The search string includes the section header, so the SpaceDeku section's identical
            // Enabled line stays untouched.
            File.WriteAllText(configFile, config.Replace("[SpaceDekuMastery]\nEnabled = true", "[SpaceDekuMastery]\nEnabled = false"));
            // The trailing "\n" comes from Console.WriteLine and proves that no further skin name
            // follows SpaceDeku.
            Assert.Contains("skins: Default, SpaceDeku\n", Isolated(nameof(PrintSkins), configDir).ReplaceLineEndings("\n"));
        }

        [Fact]
        public void SkinsHangAndRemoveTheirSwingingParts() => Isolated(nameof(PartsFollowTheAppliedSkin));

        [Fact]
        public void SkinsAreNotAddedWithoutDekuBodyOrItsBodyRenderer()
        {
            // With the body renamed, each of the two skins logs its own warning.
            // StartWithoutDekuBody checks that only the default skin remains.
            string log = Isolated(nameof(StartWithoutDekuBody));
            Assert.Contains("[Warning:Hopoo_Space_Deku] Failed to add \"SpaceDeku\" skin because \"DekuBody\" doesn't exist", log);
            Assert.Contains("[Warning:Hopoo_Space_Deku] Failed to add \"SpaceDekuMastery\" skin because \"DekuBody\" doesn't exist", log);

            // With the body renderer renamed, each skin logs a warning naming the failing field,
            // followed by the exception as an error, in that order.
            log = Isolated(nameof(StartWithoutBodyRenderer)).ReplaceLineEndings("\n");
            foreach (string skinName in new[] { "SpaceDeku", "SpaceDekuMastery" })
            {
                Assert.Contains($"[Warning:Hopoo_Space_Deku] Failed to add \"{skinName}\" skin to \"DekuBody\"\n" +
                    "[Warning:Hopoo_Space_Deku] Field causing issue: Renderer Infos\n[Error:Hopoo_Space_Deku] System.InvalidOperationException", log);
            }
        }

        [Fact]
        public void DynamicSkinManagerRefusesAnIndexTwiceAndLogsAFailedApply()
        {
            // This check runs outside Isolated because it only builds a bare manager and needs no
            // game. Registering the same token and index a second time throws ArgumentException.
            var manager = new DynamicSkinManager();
            manager.AddModification("SYDELIN_SKIN_SPACEDEKU_NAME", -1, null);
            Assert.Throws<ArgumentException>(() => manager.AddModification("SYDELIN_SKIN_SPACEDEKU_NAME", -1, null));

            // Renaming the Head bone makes applying the dynamic parts fail. The failure is logged,
            // yet ApplyWithoutHeadBone still sees the skin's material applied.
            string log = Isolated(nameof(ApplyWithoutHeadBone)).ReplaceLineEndings("\n");
            Assert.Contains("[Warning:Hopoo_Space_Deku] Failed to apply the dynamic parts of \"SpaceDeku\"\n[Error:Hopoo_Space_Deku] System.InvalidOperationException", log);
        }

        /// <summary>
        /// Index 0 is the default skin, index 1 is SpaceDeku and index 2 is the mastery skin. Each
        /// material's shader must be the very same object that the catalog holds under
        /// Program.ShaderAddress.
        /// </summary>
        private static void SkinMaterialsHaveGameShader(string configDir)
        {
            SkinDef[] skins = Start(configDir).skinController.skins;
            var gameShader = (Shader)Addressables.catalog[Program.ShaderAddress];
            Assert.Equal("SpaceDekuMat", skins[1].rendererInfos[0].defaultMaterial.name);
            Assert.Same(gameShader, skins[1].rendererInfos[0].defaultMaterial.shader);
            Assert.Equal("SpaceDekuMasMat", skins[2].rendererInfos[0].defaultMaterial.name);
            Assert.Same(gameShader, skins[2].rendererInfos[0].defaultMaterial.shader);
        }

        private static void SkinsAreNamed(string configDir)
        {
            Language language = Start(configDir).language;
            Assert.Equal("Bonnabell", language.GetLocalizedStringByToken("SYDELIN_SKIN_SPACEDEKU_NAME"));
            Assert.Equal("Vigilante", language.GetLocalizedStringByToken("SYDELIN_SKIN_SPACEDEKUMASTERY_NAME"));
        }

        private static void SpaceDekuIsAdded(string configDir)
        {
            ModelSkinController skinController = Start(configDir).skinController;
            GameObject body = BodyCatalog.FindBodyPrefab("DekuBody");
            // The controller's skins array must be the same instance that BodyCatalog stores for
            // the body's index, not a copy.
            Assert.Same(skinController.skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)]);
            SkinDef skin = skinController.skins[1];
            Assert.Equal(("SpaceDeku", "SYDELIN_SKIN_SPACEDEKU_NAME", "SpaceDekuIcon"), (skin.name, skin.nameToken, skin.icon.name));
            // Each new skin lists exactly one base skin, the default one.
            Assert.Same(skinController.skins[0], Assert.Single(skin.baseSkins));
            Assert.Equal("newtexspacedekuicon", body.GetComponent<CharacterBody>().portraitIcon.name);

            // Applying skin 1 must swap the body's material while keeping the DekuBody mesh.
            skinController.ApplySkin(1);
            SkinnedMeshRenderer bodyRenderer = Program.BodyRenderer(skinController.gameObject);
            Assert.Equal(("SpaceDekuMat", "DekuBody"), (bodyRenderer.sharedMaterial.name, bodyRenderer.sharedMesh.name));
        }

        private static void SpaceDekuMasteryIsAdded(string configDir)
        {
            ModelSkinController skinController = Start(configDir).skinController;
            SkinDef skin = skinController.skins[2];
            // The true argument includes inactive children. The mastery skin's second renderer
            // info and its second mesh replacement must both target this first renderer.
            Renderer firstRenderer = skinController.gameObject.GetComponentsInChildren<Renderer>(true)[0];
            Assert.Equal(new[] { "SpaceDekuMasMat", "DekuSpaceMasteryFlameMat" }, skin.rendererInfos.Select(info => info.defaultMaterial.name));
            Assert.Equal(new[] { "DekuMBody", "DekuMHeadFlame" }, skin.meshReplacements.Select(replacement => replacement.mesh.name));
            Assert.Same(firstRenderer, skin.rendererInfos[1].renderer);
            Assert.Same(firstRenderer, skin.meshReplacements[1].renderer);
            // Exactly one unlockable is registered, and it is the one the mastery skin requires.
            Assert.Same(ContentManager.unlockableDefs.Single(), skin.unlockableDef);
        }

        private static void PrintSkins(string configDir)
        {
            Console.WriteLine("skins: " + string.Join(", ", Start(configDir).skinController.skins.Select(skin => skin.name)));
        }

        private static void PartsFollowTheAppliedSkin(string configDir)
        {
            ModelSkinController skinController = Start(configDir).skinController;
            GameObject model = skinController.gameObject;
            Transform[] defaultBones = Program.BodyRenderer(model).bones;
            // Bone returns the first transform with the given name, inactive ones included. Parts
            // returns the sorted names of the DynamicBone objects hung directly under the named
            // bone.
            Transform Bone(string name) => model.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
            string[] Parts(string boneName) => model.GetComponentsInChildren<DynamicBone>(true)
                .Where(part => part.transform.parent.name == boneName).Select(part => part.name).OrderBy(name => name).ToArray();

            // Skin 1 is applied twice on purpose. The same ear component must survive the second
            // apply, so reapplying neither duplicates nor rebuilds the parts.
            skinController.ApplySkin(1);
            DynamicBone ear = Bone("DekuEar_L(Clone)").GetComponent<DynamicBone>();
            skinController.ApplySkin(1);
            Assert.Equal(new[] { "DekuEar_L(Clone)", "DekuEar_R(Clone)" }, Parts("Head"));
            Assert.Same(ear, Bone("DekuEar_L(Clone)").GetComponent<DynamicBone>());
            Assert.Same(Bone("EarBase_L"), ear.m_Root);
            Assert.Equal((0.8f, 0.3f, 0.2f, DynamicBone.FreezeAxis.X), (ear.m_Damping, ear.m_Elasticity, ear.m_Stiffness, ear.m_FreezeAxis));
            // The SpaceDeku parts leave the renderer's bone array unchanged.
            Assert.Equal(defaultBones, Program.BodyRenderer(model).bones);

            // The mastery skin swaps the two ears for its own parts on Head and Chest. It also
            // grows the renderer's bone array by 12 and puts each part's base at the listed index.
            skinController.ApplySkin(2);
            Assert.Equal(new[] { "Earbase(Clone)" }, Parts("Head"));
            Assert.Equal(new[] { "NeckAddbase(Clone)", "SpineTailBottomBase_L(Clone)", "SpineTailBottomBase_R(Clone)", "SpineTailTopBase_L(Clone)", "SpineTailTopBase_R(Clone)" }, Parts("Chest"));
            DynamicBone scarf = Bone("NeckAddbase(Clone)").GetComponent<DynamicBone>();
            // Vector3.ToString prints two decimals, so a gravity of -0.04 on Y reads "(0.00,
            // -0.04, 0.00)".
            Assert.Equal(("Scarf_1", "(0.00, -0.04, 0.00)"), (scarf.m_Root.name, scarf.m_Gravity.ToString()));
            Transform[] bones = Program.BodyRenderer(model).bones;
            Assert.Equal(defaultBones.Length + 12, bones.Length);
            Assert.Equal(new[] { "Earbase(Clone)", "NeckAddbase(Clone)", "SpineTailTopBase_L(Clone)", "SpineTailBottomBase_L(Clone)", "SpineTailTopBase_R(Clone)", "SpineTailBottomBase_R(Clone)" },
                new[] { 85, 142, 151, 160, 169, 178 }.Select(index => bones[index].name));

            // Returning to the default skin must remove every DynamicBone and restore the original
            // bone array.
            skinController.ApplySkin(0);
            Assert.Empty(model.GetComponentsInChildren<DynamicBone>(true));
            Assert.Equal(defaultBones, Program.BodyRenderer(model).bones);
        }

        private static void StartWithoutDekuBody(string configDir)
        {
            // Renaming the body hides DekuBody from the plug-in, so only the default skin remains.
            Assert.Single(Start(configDir, body => body.name = "OtherBody").skinController.skins);
        }

        private static void StartWithoutBodyRenderer(string configDir)
        {
            // Renaming the body renderer to "Torso" makes adding both skins fail at their renderer
            // infos.
            Assert.Single(Start(configDir, body => Program.BodyRenderer(body).name = "Torso").skinController.skins);
        }

        private static void ApplyWithoutHeadBone(string configDir)
        {
            // Renaming Head to Skull leaves the dynamic parts without the bone they hang on.
            ModelSkinController skinController = Start(configDir, body => body.GetComponentsInChildren<Transform>(true).First(t => t.name == "Head").name = "Skull").skinController;
            skinController.ApplySkin(1);
            Assert.Equal("SpaceDekuMat", Program.BodyRenderer(skinController.gameObject).sharedMaterial.name);
        }

        /// <summary>The game's side, changed as a scenario needs, then the plug-in's start and the game's loading.</summary>
        private static (ModelSkinController skinController, Language language) Start(string configDir, Action<GameObject> changeGame = null)
        {
            // The config path is set before the plug-in exists, so its config file is written to
            // this scenario's folder.
            Paths.ConfigPath = configDir;
            GameObject body = Program.SetUpGame();
            // The scenario's change runs after the game is set up but before the plug-in starts.
            changeGame?.Invoke(body);
            new GameObject("BepInEx").AddComponent<Hopoo_Space_DekuPlugin>();
            // Loading runs after the plug-in component is added.
            Language language = Program.LoadGame(body);
            return (body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>(), language);
        }

        private static string Isolated(string scenario, string configDir = null)
        {
            // Without a given folder, each run gets a new empty one, so no config carries over.
            // ConfigSwitchesOffTheMasterySkin passes one folder to two runs.
            configDir ??= Directory.CreateTempSubdirectory().FullName;
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                // Loading the tests assembly again in a new ProjectContext makes its references to
                // the project's own assemblies resolve inside that context, giving them fresh
                // statics.
                Assembly tests = new ProjectContext().LoadFromAssemblyPath(typeof(PluginTests).Assembly.Location);
                tests.GetType(typeof(PluginTests).FullName).GetMethod(scenario, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { configDir });
            }
            catch (TargetInvocationException e)
            {
                // The reflection wrapper is removed so that the scenario's own assertion failure
                // surfaces with its original stack trace.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            finally
            {
                // The console is restored even when the scenario throws.
                Console.SetOut(console);
            }
            return log.ToString();
        }

        /// <summary>Loads the project's own assemblies again; the rest, 0Harmony among them, stays shared.</summary>
        private class ProjectContext : AssemblyLoadContext
        {
            /// <summary>
            /// Only these assemblies are loaded again for each context.
            /// </summary>
            private static readonly string[] ownAssemblies = { "Hopoo_Space_Deku", "Stubs", "Example", "Tests" };

            protected override Assembly Load(AssemblyName assemblyName)
            {
                // Returning null hands every other assembly back to the default context, so those
                // are shared across runs.
                return ownAssemblies.Contains(assemblyName.Name) ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, assemblyName.Name + ".dll")) : null;
            }
        }
    }
}
