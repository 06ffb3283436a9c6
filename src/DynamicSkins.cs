/*
 * DynamicSkinManager keeps, for each skin name token, the parts that skin hangs on a model, sorted
 * by index, plus a set of the SkinDefs it handles; AddModification and AddSkinDef fill both ahead
 * of any apply. SkinDefApply receives the original apply as a delegate and calls it first, then
 * looks at the parts on the model. Reapplying the skin a model already wears changes nothing,
 * while another skin first has the old parts removed. For a skin that is both recorded and has
 * parts, each part is instantiated under its named bone, its transforms go into every skinned
 * renderer's bone list where it affects the base model, and a DynamicBone is set up from its data;
 * any failure there is logged, not thrown.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RoR2;

namespace RuneFoxMods.DynamicSkins
{
    /// <summary>
    /// A part hung on a skin's model: its prefab, the bone it hangs under, and where its transforms
    /// go into the model's bone lists when it affects the base model.
    /// </summary>
    public class Modification
    {
        public string prefabName;
        public string parentName;
        public string bodyName;
        public string skinNameToken;
        /// <summary>
        /// HangPart and RemoveParts use this field as the position in each renderer's bone list for
        /// the part's transforms; the sort key is the index passed to AddModification instead.
        /// </summary>
        public int index;
        /// <summary>
        /// When false, EditBones leaves every bone list alone both on hanging and on removal.
        /// </summary>
        public bool affectsBaseModel;
        public GameObject prefab;
        /// <summary>
        /// Not set by the constructor; while it is null, HangPart hangs the part without a
        /// DynamicBone.
        /// </summary>
        public DynamicBoneData dynamicBoneData;

        public Modification(string prefabName, string parentName, string bodyName, string skinNameToken, int index, bool affectsBaseModel, AssetBundle assetBundle)
        {
            this.prefabName = prefabName;
            this.parentName = parentName;
            this.bodyName = bodyName;
            this.skinNameToken = skinNameToken;
            this.index = index;
            this.affectsBaseModel = affectsBaseModel;
            prefab = assetBundle.LoadAsset<GameObject>(prefabName);
        }
    }

    public class DynamicBoneData
    {
        /// <summary>
        /// Name of a transform inside the part instance; when none matches, HangPart throws and
        /// SkinDefApply logs the failure.
        /// </summary>
        public string root;
        public float damping;
        public AnimationCurve dampingDistrib;
        public float elasticity;
        public AnimationCurve elasticityDistrib;
        public float stiffness;
        public AnimationCurve stiffnessDistrib;
        public float inert;
        public AnimationCurve inertDistrib;
        public float radius;
        public AnimationCurve radiusDistrib;
        public float endLength;
        public Vector3 endOffset;
        public Vector3 force;
        public Vector3 gravity;
        public List<DynamicBoneColliderData> colliders;
        public List<string> exclusions;
        public DynamicBone.FreezeAxis freezeAxis;

        public DynamicBoneData(string root, float damping, AnimationCurve dampingDistrib, float elasticity, AnimationCurve elasticityDistrib, float stiffness, AnimationCurve stiffnessDistrib, float inert, AnimationCurve inertDistrib, float radius, AnimationCurve radiusDistrib, float endLength, Vector3 endOffset, Vector3 force, Vector3 gravity, List<DynamicBoneColliderData> colliders, List<string> exclusions, DynamicBone.FreezeAxis freezeAxis)
        {
            this.root = root;
            this.damping = damping;
            this.dampingDistrib = dampingDistrib;
            this.elasticity = elasticity;
            this.elasticityDistrib = elasticityDistrib;
            this.stiffness = stiffness;
            this.stiffnessDistrib = stiffnessDistrib;
            this.inert = inert;
            this.inertDistrib = inertDistrib;
            this.radius = radius;
            this.radiusDistrib = radiusDistrib;
            this.endLength = endLength;
            this.endOffset = endOffset;
            this.force = force;
            this.gravity = gravity;
            this.colliders = colliders;
            this.exclusions = exclusions;
            this.freezeAxis = freezeAxis;
        }
    }

    public class DynamicBoneColliderData { }

    /// <summary>
    /// Hangs the parts of the recorded skins on a model when one of them is applied, and takes them
    /// off again when another skin is applied to that model.
    /// </summary>
    public class DynamicSkinManager
    {
        public ManualLogSource InstanceLogger;

        /// <summary>
        /// Keyed by skin name token; the sorted list makes parts hang in ascending index order,
        /// which RemoveParts relies on when undoing them.
        /// </summary>
        private readonly Dictionary<string, SortedList<int, Modification>> modificationsBySkin = new Dictionary<string, SortedList<int, Modification>>();
        /// <summary>
        /// A skin whose token has parts but which is not in this set gets no parts.
        /// </summary>
        private readonly HashSet<SkinDef> skinDefs = new HashSet<SkinDef>();
        /// <summary>
        /// Per model object, this records the skin whose parts it wears and, for each part, its
        /// instance and how many transforms it inserted.
        /// </summary>
        private readonly Dictionary<GameObject, WornParts> wornParts = new Dictionary<GameObject, WornParts>();

        private class WornParts
        {
            public SkinDef skin;
            public List<(Modification modification, GameObject instance, int boneCount)> parts = new List<(Modification, GameObject, int)>();
        }

        /// <summary>Throws when the skin already has a modification at that index.</summary>
        public void AddModification(string skinNameToken, int index, Modification modification)
        {
            if (!modificationsBySkin.TryGetValue(skinNameToken, out var modifications))
            {
                modificationsBySkin[skinNameToken] = modifications = new SortedList<int, Modification>();
            }
            modifications.Add(index, modification);
        }

        public void AddSkinDef(SkinDef skinDef)
        {
            skinDefs.Add(skinDef);
        }

        public void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject model)
        {
            // The original apply runs outside the try, so the skin itself is applied even when the
            // part handling below fails.
            orig(self, model);
            try
            {
                if (wornParts.TryGetValue(model, out WornParts worn))
                {
                    // Reapplying the worn skin keeps its parts, so no second copy is hung and no
                    // transforms are inserted twice.
                    if (worn.skin == self)
                    {
                        return;
                    }
                    RemoveParts(model, worn);
                }
                // The old parts are gone by now, so switching to a skin without parts leaves the
                // model bare.
                if (skinDefs.Contains(self) && modificationsBySkin.TryGetValue(self.nameToken, out var modifications))
                {
                    // This is recorded before hanging, so if one part fails, the parts hung so far
                    // are still removed on the next skin change; the remaining parts of the list
                    // are skipped.
                    worn = wornParts[model] = new WornParts { skin = self };
                    foreach (Modification modification in modifications.Values)
                    {
                        HangPart(model, modification, worn);
                    }
                }
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to apply the dynamic parts of \"{self.name}\"");
                InstanceLogger.LogError(e);
            }
        }

        private void RemoveParts(GameObject model, WornParts worn)
        {
            wornParts.Remove(model);
            // Removal runs in reverse. Take a part at index 0 with 3 transforms and one at index 5
            // with 2: removing 2 at 5 and then 3 at 0 restores the list. Removing 3 at 0 first
            // would make the removal at 5 take two of the model's own bones.
            for (int i = worn.parts.Count - 1; i >= 0; i--)
            {
                var (modification, instance, boneCount) = worn.parts[i];
                EditBones(model, modification, bones => bones.RemoveRange(modification.index, boneCount));
                UnityEngine.Object.Destroy(instance);
            }
        }

        private static void HangPart(GameObject model, Modification modification, WornParts worn)
        {
            // This takes the first transform in depth-first order with that name, searched across
            // the whole model ("Chest" in the example); First throws when there is none.
            Transform parent = model.GetComponentsInChildren<Transform>(true).First(t => t.name == modification.parentName);
            GameObject instance = UnityEngine.Object.Instantiate(modification.prefab, parent, false);
            // The instance's own transform comes first, so a prefab with one child gives a count
            // of 2.
            Transform[] partTransforms = instance.GetComponentsInChildren<Transform>(true);
            // The part is recorded whether or not it affects the base model; for a part that does
            // not, EditBones skips the removal just as it skipped the insert.
            worn.parts.Add((modification, instance, partTransforms.Length));
            // With index 20 and 2 transforms, the part's root lands at 20 and its child at 21, and
            // the bone formerly at 20 moves to 22.
            EditBones(model, modification, bones => bones.InsertRange(modification.index, partTransforms));
            DynamicBoneData data = modification.dynamicBoneData;
            if (data == null)
            {
                return;
            }
            DynamicBone dynamicBone = instance.AddComponent<DynamicBone>();
            dynamicBone.m_Root = partTransforms.First(t => t.name == data.root);
            dynamicBone.m_Exclusions = dynamicBone.m_Root.gameObject.GetComponentsInChildren<Transform>(true).Where(t => data.exclusions.Contains(t.name)).ToList();
            dynamicBone.m_Damping = data.damping;
            dynamicBone.m_DampingDistrib = data.dampingDistrib;
            dynamicBone.m_Elasticity = data.elasticity;
            dynamicBone.m_ElasticityDistrib = data.elasticityDistrib;
            dynamicBone.m_Stiffness = data.stiffness;
            dynamicBone.m_StiffnessDistrib = data.stiffnessDistrib;
            dynamicBone.m_Inert = data.inert;
            dynamicBone.m_InertDistrib = data.inertDistrib;
            dynamicBone.m_Radius = data.radius;
            dynamicBone.m_RadiusDistrib = data.radiusDistrib;
            dynamicBone.m_EndLength = data.endLength;
            dynamicBone.m_EndOffset = data.endOffset;
            dynamicBone.m_Force = data.force;
            dynamicBone.m_Gravity = data.gravity;
            dynamicBone.m_FreezeAxis = data.freezeAxis;
        }

        /// <summary>Edits the bone list of each of the model's skinned renderers, where the part affects the base model.</summary>
        private static void EditBones(GameObject model, Modification modification, Action<List<Transform>> edit)
        {
            if (!modification.affectsBaseModel)
            {
                return;
            }
            foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // In Unity, editing the array the bones getter returns does not change the
                // renderer, so the edited list is assigned back as a new array.
                List<Transform> bones = renderer.bones.ToList();
                edit(bones);
                renderer.bones = bones.ToArray();
            }
        }
    }
}
