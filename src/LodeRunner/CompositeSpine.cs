/*
 * Combines several pooled Spine prefabs under one new root object so callers can drive them as one
 * animated character. Setup spawns each prefab and stores its SkeletonAnimation, SpineAssistant
 * and transform in three lists at the same index. It then parents them under the root and leaves
 * only the first active. SetAnimation picks the first skeleton whose data has the requested
 * animation and makes it the only active child. The commands and property setters apply to every
 * child, while property getters read child 0 as representative. Cleanup returns the children to
 * the pool and destroys the root, and Setup calls it first so the object can be set up again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melvezo;
using Spine;
using Spine.Unity;
using AnimDataMap = System.Collections.Generic.Dictionary<string, string>;

namespace LodeRunner
{
    /// <summary>
    /// Houses several Spine game objects, allows only one of them to operate at a time,
    /// and synchronizes the multiple Spine assets as if they are a single Spine asset.
    /// </summary>
    public class CompositeSpine
    {
        //===============================================================================
        // 선언
        //===============================================================================
        #region // Declarations ------------------------------------------------
        //----- 상호 참조
        public Transform                  RootTr;
        /// <summary>
        /// SkelAnims, ChildTrs and assistants are filled in the same loop, so index i in each
        /// refers to the same spawned prefab.
        /// </summary>
        public List<SkeletonAnimation>    SkelAnims = new List<SkeletonAnimation>();
        public List<Transform>            ChildTrs = new List<Transform>();

        //----- 공유
        List<SpineAssistant>              assistants = new List<SpineAssistant>();

        /// <summary>
        /// Null until Setup activates a child and again after Cleanup; ActiveAnim dereferences it,
        /// so it is usable only in between.
        /// </summary>
        Transform                         activeChildTr;
        #endregion

        //===============================================================================
        // 생성자
        //===============================================================================
        #region // Initialization ---------------------------------------------------

        #endregion


        //===============================================================================
        // 일반
        //===============================================================================
        #region // Properties -----------------------------------------------------
        public SkeletonAnimation ActiveAnim { get { return activeChildTr.GetComponent<SkeletonAnimation>(); } }

        /// <summary>
        /// Getters read element 0 and so need at least one prefab; setters write the same value to
        /// every skeleton so they stay in step.
        /// </summary>
        public bool              SkeletonFlipX { get { return SkelAnims[0].Skeleton.FlipX; } set { SkelAnims.ForEach(_ => _.Skeleton.FlipX = value); } }
        public float             StateTimeScale { get { return SkelAnims[0].state.TimeScale; } set { SkelAnims.ForEach(_ => _.state.TimeScale = value); } }
        public float             TimeScale { get { return SkelAnims[0].timeScale; } set { SkelAnims.ForEach(_ => _.timeScale = value); } }

        public bool              ProcessSoundEvent { get { return assistants[0].ProcessSoundEvent; } set { assistants.ForEach(_ => _.ProcessSoundEvent = value); } }
        public bool              QuerySoundEvent { get { return assistants[0].QuerySoundEvent; } set { assistants.ForEach(_ => _.QuerySoundEvent = value); } }
        /// <summary>
        /// Writes made through the returned dictionary reach only the first assistant;
        /// AddCondition, RemoveCondition and ClearCondition update all of them.
        /// </summary>
        public AnimDataMap       Conditions { get { return assistants[0].Conditions; } } // the assistants must have exactly the same Conditions

        public bool              ProcessFXEvent { get { return assistants[0].ProcessFXEvent; } set { assistants.ForEach(_ => _.ProcessFXEvent = value); } }
        public bool              DoNotDispatchProcessedFXEvent { get { return assistants[0].DoNotDispatchProcessedFXEvent; } set { assistants.ForEach(_ => _.DoNotDispatchProcessedFXEvent = value); } }
        public bool              QueryFXEvent { get { return assistants[0].QueryFXEvent; } set { assistants.ForEach(_ => _.QueryFXEvent = value); } }

        /// <summary>
        /// Pause is encoded in timeScale. Unpausing writes 1.0 to every child, so a TimeScale of 2
        /// set before pausing comes back as 1.
        /// </summary>
        public bool              Paused { get { return SkelAnims[0].timeScale == 0.0f; } set { TimeScale = value ? 0.0f : 1.0f; } }
        /// <summary>
        /// Toggles only the root; the per-child active flags set by ActivateExclusively are kept
        /// underneath.
        /// </summary>
        public bool              Active { get { return RootTr.GetActiveSelf(); } set { RootTr.SetActive(value); } }
        #endregion

        #region // Commands -------------------------------------------------------
        public void Setup(string name, params string[] prefabNames)
        {
            // Cleanup first so a repeated Setup despawns the previous children and destroys the
            // previous root.
            Cleanup();

            //----- 부모 게임 오브젝트 생성
            GameObject rootGo = new GameObject(name);
            RootTr = rootGo.transform;

            //----- 자식 게임 오브젝트들을 풀에서 얻어온다.
            for (int i = 0; i < prefabNames.Length; ++i)
            {
                string prefabName = prefabNames[i];

                GameObject assetGo = PrefabPool.Spawn(prefabName);
                SkeletonAnimation skelAnim = assetGo.GetComponent<SkeletonAnimation>();
                SkelAnims.Add(skelAnim);
                var assistant = assetGo.GetOrAddComponent<SpineAssistant>();
                assistants.Add(assistant);

                Transform tr = skelAnim.transform;
                tr.MakeDefault();
                ChildTrs.Add(tr);

                // worldPositionStays is false, so the reset local transform is kept relative to
                // the new root.
                tr.SetParent(RootTr, false);
            }
            // With no prefab names, an empty root is left and no child is active, so ActiveAnim
            // cannot be used.
            if (ChildTrs.Count == 0)
            {
                Debug.LogError("CompositeSpine.Setup(): No prefabs at all.");
                return;
            }

            // The first prefab name is the one visible until SetAnimation selects another.
            ActivateExclusively(ChildTrs[0]);
        }
        public void Cleanup()
        {
            //----- 자식 게임 오브젝트들을 풀에 돌려놓는다.
            for (int i = 0; i < ChildTrs.Count; ++i)
            {
                Transform tr = ChildTrs[i];
                // Children go back to the pool before the lists are cleared, since the lists are
                // the only record of them here.
                PrefabPool.Despawn(tr.gameObject);
            }
            SkelAnims.Clear();
            assistants.Clear();
            ChildTrs.Clear();
            activeChildTr = null;

            //----- 부모 게임 오브젝트 파괴
            if (RootTr != null)
            {
                UnityEngine.Object.Destroy(RootTr.gameObject);
                RootTr = null;
            }
        }

        public void AttachBelow(string parentPath)
        {
            GameObjectEx.AttachChild(parentPath, RootTr);
        }

        /// <summary>
        /// For example, with prefabs A (idle, run) and B (dig), SetAnimation(0, "dig", false) plays
        /// on B and hides A. An unknown name logs an error and leaves the active child unchanged.
        /// </summary>
        public void SetAnimation(int trackIndex, string animationName, bool loop)
        {
            SkeletonAnimation skelAnim = FindProperAnim(animationName);
            if (skelAnim != null)
            {
                skelAnim.state.SetAnimation(trackIndex, animationName, loop);
                ActivateExclusively(skelAnim.transform);
            }
            else
            {
                Debug.LogError("CompositeSpine.SetAnimation(): Can't find the animation: " + animationName);
            }
        }
        /// <summary>
        /// Applied to every skeleton, so the part stays the same whichever child later becomes
        /// active.
        /// </summary>
        public void SetAttachment(string slotName, string attachmentName)
        {
            for (int i = 0; i < SkelAnims.Count; ++i)
            {
                SetAttachment(SkelAnims[i].Skeleton, slotName, attachmentName);
            }
        }
        public void ClearTracks()
        {
            for (int i = 0; i < SkelAnims.Count; ++i)
            {
                SkeletonAnimation skelAnim = SkelAnims[i];
                skelAnim.state.ClearTracks();
            }
        }
        public void SetSkin(string skinName)
        {
            for (int i = 0; i < SkelAnims.Count; ++i)
            {
                SkeletonAnimation skelAnim = SkelAnims[i];
                skelAnim.SetSkin(skinName);
            }
        }
        public void SetLayer(string layerName)
        {
            // The root and each child are set one by one.
            RootTr.gameObject.SetLayer(layerName);

            for (int i = 0; i < ChildTrs.Count; ++i)
            {
                Transform tr = ChildTrs[i];
                tr.gameObject.SetLayer(layerName);
            }
        }
        public void SetReceiver(object receiver)
        {
            for (int i = 0; i < assistants.Count; ++i)
            {
                assistants[i].MessageReceiver = receiver;
            }
        }

        public void SetOrderFromZ(float multiplier)
        {
            for (int i = 0; i < ChildTrs.Count; ++i)
            {
                ChildTrs[i].SetOrderFromZ(multiplier);
            }
        }

        #region // Conditions
        public void AddCondition(string key, string value)
        {
            for (int i = 0; i < assistants.Count; ++i)
            {
                // AddOrUpdate replaces the value when the key already exists in an assistant.
                assistants[i].Conditions.AddOrUpdate<string, string>(key, value);
            }
        }
        public void RemoveCondition(string key)
        {
            for (int i = 0; i < assistants.Count; ++i)
            {
                assistants[i].Conditions.Remove(key);
            }
        }
        public void ClearCondition()
        {
            for (int i = 0; i < assistants.Count; ++i)
            {
                assistants[i].Conditions.Clear();
            }
        }
        #endregion
        #region // Color
        public void SetColor(Color color)
        {
            for (int i = 0; i < SkelAnims.Count; ++i)
            {
                SkelAnims[i].skeleton.SetColor(color);
            }
        }
        #endregion

        #region // Scaling
        /// <summary>
        /// Sets only the X and Y scale.
        /// </summary>
        public void SetLocalScaleXY(Vector2 xy)
        {
            // Scales the children, not the root, so the root transform stays at its own scale.
            for (int i = 0; i < ChildTrs.Count; ++i)
            {
                Transform tr = ChildTrs[i];
                tr.SetLocalScaleXY(xy);
            }
        }
        #endregion
        #endregion

        //===============================================================================
        // 내부
        //===============================================================================
        #region // Misc -----------------------------------------------------------
        SkeletonAnimation FindProperAnim(string animationName)
        {
            // Searches in the order of the prefab names given to Setup, so when several skeletons
            // share an animation name the earliest one wins.
            for (int i = 0; i < SkelAnims.Count; ++i)
            {
                SkeletonAnimation skelAnim = SkelAnims[i];
                Spine.Animation anim = skelAnim.state.Data.SkeletonData.FindAnimation(animationName);
                if (anim != null)
                {
                    return skelAnim;
                }
            }
            return null;
        }
        void ActivateExclusively(Transform activeTr_)
        {
            // Stored before the loop, which then enables only the child that matches it.
            activeChildTr = activeTr_;

            for (int i = 0; i < ChildTrs.Count; ++i)
            {
                Transform tr = ChildTrs[i];
                ChildTrs[i].SetActive(tr == activeChildTr);
            }
        }
        /// <summary>
        /// Acts only on the first slot whose name matches, then returns. A null or empty attachment
        /// name clears the slot. A name that is not found logs an error and also leaves the slot
        /// empty, because attachment stays null.
        /// </summary>
        void SetAttachment(Spine.Skeleton skel, string slotName, string attachmentName)
        {
            Spine.ExposedList<Spine.Slot> slots = skel.Slots;

            for (int slotIndex = 0; slotIndex < slots.Count; ++slotIndex)
            {
                Spine.Slot slot = slots.Items[slotIndex];
                if (slot.Data.Name != slotName)
                {
                    continue;
                }

                Spine.Attachment attachment = null;
                if (!attachmentName.IsNullOrEmpty())
                {
                    attachment = skel.GetAttachment(slotIndex, attachmentName);
                    if (attachment == null)
                    {
                        Debug.LogError("CompositeSpine.SetAttachment(): No such attachment: " + slotName + " / " + attachmentName);
                    }
                }

                slot.Attachment = attachment;
                return;
            }
        }
        #endregion
    }
}
