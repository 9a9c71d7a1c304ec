// Stand-in for the Spine runtime's skeleton instance (Skeleton, Bone, Slot): holds skin, flip, colour, bones and slots of its data; poses nothing.
namespace Spine
{
	public class Bone
	{
		public BoneData Data { get; private set; }
		public float WorldX { get; set; }
		public float WorldY { get; set; }
		public Bone(BoneData data) { Data = data; }
	}

	public class Slot
	{
		public SlotData Data { get; private set; }
		public Attachment Attachment { get; set; }
		public Slot(SlotData data) { Data = data; }
	}

	public class Skeleton
	{
		public SkeletonData Data { get; private set; }
		public ExposedList<Bone> Bones { get; private set; } = new ExposedList<Bone>();
		public ExposedList<Slot> Slots { get; private set; } = new ExposedList<Slot>();
		public Skin Skin { get; private set; }
		public bool FlipX { get; set; }
		public bool FlipY { get; set; }
		public float R { get; set; } = 1f;
		public float G { get; set; } = 1f;
		public float B { get; set; } = 1f;
		public float A { get; set; } = 1f;

		public Skeleton(SkeletonData data)
		{
			Data = data;
			for (int i = 0; i < data.Bones.Count; ++i)
				Bones.Add(new Bone(data.Bones.Items[i]));
			for (int i = 0; i < data.Slots.Count; ++i)
				Slots.Add(new Slot(data.Slots.Items[i]));
		}

		/// <summary>Throws when the data has no skin of that name.</summary>
		public void SetSkin(string skinName)
		{
			Skin skin = Data.FindSkin(skinName);
			if (skin == null)
				throw new System.ArgumentException("Skin not found: " + skinName, "skinName");
			Skin = skin;
		}

		public Bone FindBone(string boneName)
		{
			for (int i = 0; i < Bones.Count; ++i)
			{
				if (Bones.Items[i].Data.Name == boneName)
					return Bones.Items[i];
			}
			return null;
		}

		/// <summary>Looks in the current skin, then in the data's default skin.</summary>
		public Attachment GetAttachment(int slotIndex, string attachmentName)
		{
			Attachment attachment = Skin == null ? null : Skin.GetAttachment(slotIndex, attachmentName);
			if (attachment == null && Data.DefaultSkin != null)
				attachment = Data.DefaultSkin.GetAttachment(slotIndex, attachmentName);
			return attachment;
		}
	}
}
