/*
 * Main plays the game's side and the plug-in in the order the game runs them. SetUpGame builds the
 * DekuBody prefab: a model, a 170-bone armature, two skinned renderers sharing one material, and a
 * single default skin. It also registers the HGStandard shader and the mastery unlockable. Adding
 * Hopoo_Space_DekuPlugin then starts the plug-in while BodyCatalog is not yet available, so any
 * callback queued through BodyCatalog.availability before then runs inside LoadGame. Main then
 * prints every skin the model's controller holds and applies each in turn, printing the Body
 * renderer's bone count and each DynamicBone's settings after each change.
 */
using System;
using System.Linq;
using Hopoo_Space_Deku;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Example
{
    /// <summary>Plays the host's part: the game's side, BepInEx starting the plug-in, then the game's loading.</summary>
    public static class Program
    {
        public const string ShaderAddress = "RoR2/Base/Shaders/HGStandard.shader";

        public static void Main()
        {
            GameObject body = SetUpGame();
            new GameObject("BepInEx").AddComponent<Hopoo_Space_DekuPlugin>();
            Language language = LoadGame(body);

            GameObject model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            ModelSkinController skinController = model.GetComponent<ModelSkinController>();
            foreach (SkinDef skin in skinController.skins)
            {
                // A token with no string in the table prints as the token itself, and a skin with
                // no unlockable prints "none".
                Console.WriteLine($"Skin {skin.name}: \"{language.GetLocalizedStringByToken(skin.nameToken)}\", unlockable: {skin.unlockableDef?.cachedName ?? "none"}");
                Console.WriteLine("  materials: " + string.Join(", ", skin.rendererInfos.Select(info => $"{info.defaultMaterial.name} ({info.defaultMaterial.shader?.name ?? "no shader"})")));
                Console.WriteLine("  meshes: " + string.Join(", ", skin.meshReplacements.Select(replacement => replacement.mesh.name)));
            }
            // Indices run 1, 2, … and end on 0: with three skins they are 1, 2, then 0, so the
            // default skin goes back on last; with one skin, only index 0 is applied.
            for (int i = 1; i <= skinController.skins.Length; i++)
            {
                int skinIndex = i % skinController.skins.Length;
                skinController.ApplySkin(skinIndex);
                // The count starts at 170 from SetUpGame, so any insert into or removal from the
                // bone list on a skin change shows here.
                Console.WriteLine($"Applied {skinController.skins[skinIndex].name}: \"Body\" has {BodyRenderer(model).bones.Length} bones");
                foreach (DynamicBone part in model.GetComponentsInChildren<DynamicBone>(true))
                {
                    Console.WriteLine($"  {part.transform.parent.name}/{part.name}: root {part.m_Root.name}, damping {part.m_Damping}, elasticity {part.m_Elasticity}, " +
                        $"stiffness {part.m_Stiffness}, gravity {part.m_Gravity}, freeze {part.m_FreezeAxis}");
                }
            }
        }

        /// <summary>
        /// The game's side before the plug-in starts: the HGStandard shader, the DekuBody prefab with its
        /// model, one default skin and bones, and the mastery unlockable. Gives the body prefab.
        /// </summary>
        public static GameObject SetUpGame()
        {
            Addressables.catalog[ShaderAddress] = new Shader { name = "HGStandard" };
            var unlockable = ScriptableObject.CreateInstance<UnlockableDef>();
            unlockable.cachedName = "TEAL_DEKU_MASTERY_UNLOCKABLE_ACHIEVEMENT_NAME";
            ContentManager.unlockableDefs = new[] { unlockable };

            var body = new GameObject("DekuBody");
            body.AddComponent<CharacterBody>();
            var model = new GameObject("mdlDeku");
            model.transform.SetParent(body.transform);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;

            var armature = new GameObject("Armature");
            armature.transform.SetParent(model.transform);
            // Bone 20 is named "Chest" and bone 40 "Head", which a by-name lookup such as
            // HangPart's can find; the rest run from "Bone0" to "Bone169".
            Transform[] bones = Enumerable.Range(0, 170).Select(i => new GameObject(i == 20 ? "Chest" : i == 40 ? "Head" : "Bone" + i).transform).ToArray();
            foreach (Transform bone in bones)
            {
                bone.SetParent(armature.transform);
            }
            // The material's shader is the same object registered at ShaderAddress above.
            var defaultMaterial = new Material { name = "DekuMat", shader = (Shader)Addressables.catalog[ShaderAddress] };
            SkinnedMeshRenderer headRenderer = AddRenderer(model, "DekuHead", bones, defaultMaterial, new Mesh { name = "DekuHead" });
            SkinnedMeshRenderer bodyRenderer = AddRenderer(model, "Body", bones, defaultMaterial, new Mesh { name = "DekuDefault" });

            var defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
            defaultSkin.name = "Default";
            defaultSkin.nameToken = "DEKU_DEFAULT_SKIN_NAME";
            defaultSkin.rootObject = model;
            defaultSkin.rendererInfos = new[] { headRenderer, bodyRenderer }
                .Select(renderer => new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = defaultMaterial }).ToArray();
            // Each replacement records the renderer's current mesh, so applying Default puts
            // DekuHead and DekuDefault back after another skin has swapped them.
            defaultSkin.meshReplacements = new[] { headRenderer, bodyRenderer }
                .Select(renderer => new SkinDef.MeshReplacement { renderer = renderer, mesh = renderer.sharedMesh }).ToArray();
            // SetBodyPrefabs records this array object, so a new array put here after LoadGame is
            // not seen in BodyCatalog.skins.
            model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
            return body;
        }

        private static SkinnedMeshRenderer AddRenderer(GameObject model, string name, Transform[] bones, Material material, Mesh mesh)
        {
            var rendererObject = new GameObject(name);
            rendererObject.transform.SetParent(model.transform);
            SkinnedMeshRenderer renderer = rendererObject.AddComponent<SkinnedMeshRenderer>();
            // ToArray gives each renderer its own copy of the bone array, so editing one
            // renderer's bones leaves the other's alone.
            renderer.bones = bones.ToArray();
            renderer.sharedMaterial = material;
            renderer.sharedMesh = mesh;
            return renderer;
        }

        /// <summary>The game's loading once the plug-in has started: the body catalog, then the language.</summary>
        public static Language LoadGame(GameObject body)
        {
            BodyCatalog.SetBodyPrefabs(new[] { body });
            var language = new Language();
            language.LoadStrings();
            return language;
        }

        public static SkinnedMeshRenderer BodyRenderer(GameObject model)
        {
            // First throws when no renderer named "Body" exists under the model.
            return model.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(renderer => renderer.name == "Body");
        }
    }
}
