using Spine.Unity;

namespace Melvezo
{
    public static class SkeletonAnimationExtMethod
    {
        /// <summary>
        /// change skin a without animation updating.
        /// SetSkin discards attachment instance if attachment name is different, so need some workaround code.
        /// </summary>
        public static void SetSkin(this SkeletonAnimation anim, string skinName)
        {
            anim.Skeleton.SetSkin(skinName);
            anim.AdjustSkinChange();
        }

        /// <summary>
        /// Reattaches slots after a skin change: a slot whose setup attachment is absent from the
        /// new skin is cleared, and an empty slot gets the skin's one.
        /// </summary>
        public static void AdjustSkinChange(this SkeletonAnimation anim)
        {
            var skin = anim.Skeleton.Skin;
            var slots = anim.Skeleton.Slots;
            for (int i = 0; i < slots.Count; ++i)
            {
                var slot = slots.Items[i];
                var name = slot.Data.AttachmentName;
                if( name == null) // invisible.
                    continue;

                var attach = skin.GetAttachment(i, slot.Data.AttachmentName);
                if (attach == null)
                    slot.Attachment = null;
                else if (slot.Attachment == null)
                    slot.Attachment = attach;
            }
        }
    }
}
