// Stand-in for the Spine runtime's setup data (SkeletonData, Animation, Skin, Attachment, BoneData, SlotData, Event, EventData): the skeleton art is absent, so placeholder data has one root bone, no slots, and answers any animation or skin name with a blank one of fixed length.
using System.Collections.Generic;

namespace Spine
{
	public class BoneData
	{
		public string Name { get; private set; }
		public BoneData(string name) { Name = name; }
	}

	public class SlotData
	{
		public string Name { get; private set; }
		public string AttachmentName { get; set; }
		public SlotData(string name) { Name = name; }
	}

	public abstract class Attachment
	{
		public string Name { get; private set; }
		protected Attachment(string name) { Name = name; }
	}

	public class Skin
	{
		public string Name { get; private set; }
		public Skin(string name) { Name = name; }

		/// <summary>A blank skin holds no attachments.</summary>
		public Attachment GetAttachment(int slotIndex, string name)
		{
			return null;
		}
	}

	/// <summary>A blank animation: it keys nothing and lasts Duration seconds.</summary>
	public class Animation
	{
		public string Name { get; private set; }
		public float Duration { get; set; }
		public Animation(string name, float duration) { Name = name; Duration = duration; }
	}

	public class EventData
	{
		public string Name { get; private set; }
		public EventData(string name) { Name = name; }
	}

	public class Event
	{
		public EventData Data { get; private set; }
		public float Time { get; private set; }
		public int Int { get; set; }
		public float Float { get; set; }
		public string String { get; set; }
		public Event(float time, EventData data) { Time = time; Data = data; }
	}

	public class SkeletonData
	{
		/// <summary>Length in seconds of every placeholder animation.</summary>
		public const float PlaceholderDuration = 1f;

		public string Name { get; set; }
		public ExposedList<BoneData> Bones { get; private set; } = new ExposedList<BoneData>();
		public ExposedList<SlotData> Slots { get; private set; } = new ExposedList<SlotData>();
		public ExposedList<Skin> Skins { get; private set; } = new ExposedList<Skin>();
		public ExposedList<Animation> Animations { get; private set; } = new ExposedList<Animation>();
		public Skin DefaultSkin { get; set; }

		/// <summary>Placeholder data for a skeleton whose art is absent.</summary>
		public static SkeletonData Placeholder(string name)
		{
			var data = new SkeletonData { Name = name };
			data.Bones.Add(new BoneData("root"));
			data.DefaultSkin = new Skin("default");
			data.Skins.Add(data.DefaultSkin);
			return data;
		}

		/// <summary>The animation of that name; absent art: a blank one of PlaceholderDuration is made and kept.</summary>
		public Animation FindAnimation(string animationName)
		{
			if (animationName == null)
				return null;
			for (int i = 0; i < Animations.Count; ++i)
			{
				if (Animations.Items[i].Name == animationName)
					return Animations.Items[i];
			}
			var anim = new Animation(animationName, PlaceholderDuration);
			Animations.Add(anim);
			return anim;
		}

		/// <summary>The skin of that name; absent art: a blank one is made and kept.</summary>
		public Skin FindSkin(string skinName)
		{
			if (skinName == null)
				return null;
			for (int i = 0; i < Skins.Count; ++i)
			{
				if (Skins.Items[i].Name == skinName)
					return Skins.Items[i];
			}
			var skin = new Skin(skinName);
			Skins.Add(skin);
			return skin;
		}
	}

	/// <summary>A list whose backing array is exposed (Items) with its Count of used entries.</summary>
	public class ExposedList<T>
	{
		public T[] Items = new T[4];
		public int Count;

		public void Add(T item)
		{
			EnsureCount(Count + 1);
			Items[Count - 1] = item;
		}

		public void Clear()
		{
			System.Array.Clear(Items, 0, Count);
			Count = 0;
		}

		/// <summary>Grows Count (and the array) to at least count; new entries are default.</summary>
		internal void EnsureCount(int count)
		{
			if (Items.Length < count)
				System.Array.Resize(ref Items, System.Math.Max(count, Items.Length * 2));
			if (Count < count)
				Count = count;
		}
	}
}
