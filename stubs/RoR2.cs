// Stand-in for the game's classes (not rebuilt): only the members that the plug-in, its dynamic
// skins and the example call, with the game's side of the loading left to the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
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

        public struct GameObjectActivation { }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement { }

        public struct ProjectileGhostReplacement { }

        private void Awake() { }

        /// <summary>Puts each renderer info's material and each mesh replacement's mesh on its renderer.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(GameObject model)
        {
            // The model argument is unused here and gameObjectActivations are skipped, whereas the
            // game's Apply works on the model it is given and also switches those objects on or
            // off.
            foreach (CharacterModel.RendererInfo info in rendererInfos)
            {
                info.renderer.sharedMaterial = info.defaultMaterial;
            }
            foreach (MeshReplacement replacement in meshReplacements)
            {
                ((SkinnedMeshRenderer)replacement.renderer).sharedMesh = replacement.mesh;
            }
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;

        public void ApplySkin(int skinIndex) => skins[skinIndex].Apply(gameObject);
    }

    public class CharacterBody : MonoBehaviour
    {
        public Texture portraitIcon;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
    }

    public enum BodyIndex { None = -1 }

    public class ResourceAvailability
    {
        private Action onAvailable;
        private bool available;

        /// <summary>Runs the callback at once when already available, else when made available.</summary>
        public void CallWhenAvailable(Action callback)
        {
            if (available)
            {
                callback();
            }
            else
            {
                onAvailable += callback;
            }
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
        private static GameObject[] bodyPrefabs = new GameObject[0];

        public static ResourceAvailability availability = new ResourceAvailability();
        public static SkinDef[][] skins = new SkinDef[0][];

        /// <summary>The game's side: records the bodies and their skins, then makes the catalog available.</summary>
        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            skins = bodyPrefabs.Select(body => body.GetComponent<ModelLocator>()?.modelTransform?.GetComponent<ModelSkinController>()?.skins ?? new SkinDef[0]).ToArray();
            availability.MakeAvailable();
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(body => body.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyObject) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyObject);
    }

    public class Language
    {
        private readonly Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

        /// <summary>Loads the language anew; the stand-in has no string files, so the table starts empty.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings() => stringsByToken.Clear();

        public void SetStringByToken(string token, string localizedString) => stringsByToken[token] = localizedString;

        public string GetLocalizedStringByToken(string token) => stringsByToken.TryGetValue(token, out string text) ? text : token;
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        public static UnlockableDef[] unlockableDefs = new UnlockableDef[0];
    }
}
