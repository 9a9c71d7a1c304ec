/*
 * Converts game records and request/reply messages to and from a binary stream. Each type has a
 * pair of static overloads, and the compiler picks the pair from the type of the second argument.
 * Every message type has a full form, Serialize/Deserialize, which writes the optional Filter
 * first, then every field, then Flag last. Request types also have a split form:
 * SerializeReq/DeserializeReq carry Filter, Flag and the request-side fields, and
 * SerializeRep/DeserializeRep carry Filter, Flag and the reply-side fields. MergeRequestReply then
 * copies Flag and the reply-side fields from a decoded reply into the request. Nothing in the
 * stream names a field, so every reader must consume fields in exactly the order its matching
 * writer produced them.
 */
namespace LodeRunner.Protocol {
	using Melvezo;
	using LodeRunner.Common;
	using System;
	using System.Collections.Generic;
	using System.IO;
	/// <summary>
	/// Holds no state of its own; every member shown is static, so the methods can be called from
	/// any thread as long as each call has its own reader or writer.
	/// </summary>
	public class LodeRunnerSerializeRoutine : SerializeRoutineBase {

		/// <summary>
		/// Writes the 128-bit hash as two halves, Lo before Hi, with no presence flag. A hash is
		/// therefore always written in full, even when it holds a default value.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			HashValue128 target
		) {

			writer.Write(target.Lo);
			writer.Write(target.Hi);
		}

		/// <summary>
		/// The Boxing argument is never read; it only selects this overload, which is why callers
		/// pass a null cast to Boxing&lt;HashValue128&gt;. The reader consumes two Int64 values, 16
		/// bytes in all.
		/// </summary>
		public static HashValue128 Deserialize(
			BinaryReader reader,
			Boxing<HashValue128> box
		) {
			// Object initializer members are evaluated in textual order, so Lo is read before Hi
			// to mirror the writer; swapping these two lines would swap the halves of every hash
			// read.
			return new HashValue128
			{
				Lo = reader.ReadInt64(),
				Hi = reader.ReadInt64(),
			};
		}

		/// <summary>
		/// Writes a UserMap as a fixed sequence with no field tags and no presence flag of its own,
		/// so the target must not be null; callers write their own presence byte before calling
		/// this. Null strings are written as empty, so a null Author, Title or Data cannot be told
		/// apart from an empty one after a round trip.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			LodeRunner.Common.UserMap target
		) {

			writer.WriteLengthCheckedString(target.Author ?? string.Empty);
			writer.WriteLengthCheckedString(target.Title ?? string.Empty);
			writer.Write(target.Width);
			writer.Write(target.Height);
			// Data goes through the same length-checked string helper as Author and Title, between
			// the two dimensions and the two booleans.
			writer.WriteLengthCheckedString(target.Data ?? string.Empty);
			writer.Write(target.IsClearable);
			writer.Write(target.IsUploaded);
			// The hash is embedded inline between IsUploaded and LikeCount by the 128-bit overload
			// above, without a presence byte.
			Serialize(writer, target.Hash);
			writer.Write(target.LikeCount);
			writer.Write(target.DislikeCount);
			writer.Write(target.PlayCount);
			writer.Write(target.ClearCount);
			writer.Write(target.UserMapId);
		}

		/// <summary>
		/// The target argument is ignored and a new UserMap is returned, so callers may pass null
		/// or the field's current value just to pick this overload.
		/// </summary>
		public static LodeRunner.Common.UserMap Deserialize(
			BinaryReader reader,
			LodeRunner.Common.UserMap target
		) {
			// Initializer order is the read order and must stay identical to the field order in
			// Serialize above. Inserting or moving a field on one side only shifts every later
			// field and corrupts the rest of the message.
			return new LodeRunner.Common.UserMap
			{
				Author = reader.ReadLengthCheckedString(),
				Title = reader.ReadLengthCheckedString(),
				Width = reader.ReadInt32(),
				Height = reader.ReadInt32(),
				Data = reader.ReadLengthCheckedString(),
				IsClearable = reader.ReadBoolean(),
				IsUploaded = reader.ReadBoolean(),
				Hash = Deserialize(reader, (Boxing<HashValue128>)null),
				LikeCount = reader.ReadInt32(),
				DislikeCount = reader.ReadInt32(),
				PlayCount = reader.ReadInt32(),
				ClearCount = reader.ReadInt32(),
				UserMapId = reader.ReadInt64(),
			};
		}

		/// <summary>
		/// Full form: Filter, SlotNumber, an optional Map, then Flag last. SerializeReq puts Flag
		/// right after Filter instead, so bytes from one form cannot be read by the other form's
		/// reader.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.UploadSlotReq target
		) {
			// Filter is tested with is string, which is false for null, so a null Filter produces
			// a single false byte and nothing more. A string is written in BinaryWriter's own
			// length-prefixed format and has to be read back with ReadString, not with the
			// length-checked helper used for every other string here.
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			writer.Write(target.SlotNumber);
			// The UserMap overload writes no presence marker, so one is written here; when it is
			// false, the map bytes are left out entirely and the reader skips straight to Flag.
			bool o_map = target.Map != null;
			writer.Write(o_map);
			if (o_map) {
				Serialize(writer, target.Map);
			}
			// Flag is stored as its unsigned 32-bit value, always 4 bytes, as the last field of
			// the full form.
			writer.Write((uint)target.Flag);
		}

		/// <summary>
		/// Creates a fresh UploadSlotReq, discarding the passed target, and returns it typed as
		/// MessageCore. Any field whose presence byte is false keeps whatever a new UploadSlotReq
		/// holds.
		/// </summary>
		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.UploadSlotReq target
		) {
			target = new Protocol.UploadSlotReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				// ReadString matches the BinaryWriter.Write(string) used for Filter in every
				// writer in this class.
				target.Filter = reader.ReadString();
			}

			target.SlotNumber = reader.ReadInt32();
			bool o_map = reader.ReadBoolean();
			if (o_map) {
				// On the freshly created object target.Map has never been assigned here; it is
				// passed only so that the UserMap overload is chosen.
				target.Map = Deserialize(reader, target.Map);
			}
			// The cast back to RequestFlag performs no range check, so any 32-bit value read
			// becomes a flag value.
			target.Flag = (RequestFlag)reader.ReadUInt32();
			return target;
		}

		/// <summary>
		/// Request half of the split form: Filter, Flag, SlotNumber, optional Map. For example,
		/// with a null Filter and a null Map the stream is one false byte, the 4-byte Flag,
		/// SlotNumber, and one false byte.
		/// </summary>
		public static void SerializeReq(
			BinaryWriter writer,
			Protocol.UploadSlotReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			writer.Write(target.SlotNumber);
			bool o_map = target.Map != null;
			writer.Write(o_map);
			if (o_map) {
				Serialize(writer, target.Map);
			}
		}
		/// <summary>
		/// Reply half for uploads writes only Filter and Flag. DeserializeRep and MergeRequestReply
		/// match this by reading and copying nothing beyond Flag.
		/// </summary>
		public static void SerializeRep(
			BinaryWriter writer,
			Protocol.UploadSlotReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

		}

		/// <summary>
		/// Reads exactly what SerializeReq writes, in the same order: Filter, Flag, SlotNumber,
		/// then the optional Map.
		/// </summary>
		public static RequestBase DeserializeReq(
			BinaryReader reader,
			Protocol.UploadSlotReq target
		) {
			target = new Protocol.UploadSlotReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			target.SlotNumber = reader.ReadInt32();
			bool o_map = reader.ReadBoolean();
			if (o_map) {
				target.Map = Deserialize(reader, target.Map);
			}
			return target;
		}
		/// <summary>
		/// Reads the bare upload reply; the returned object has only Filter and Flag set, and
		/// MergeRequestReply takes nothing else from it.
		/// </summary>
		public static RequestBase DeserializeRep(
			BinaryReader reader,
			Protocol.UploadSlotReq target
		) {
			target = new Protocol.UploadSlotReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			return target;
		}
		/// <summary>
		/// Copies only Flag from the decoded reply into the caller's request; SlotNumber and Map on
		/// req keep the values that were sent.
		/// </summary>
		public static void MergeRequestReply(
			Protocol.UploadSlotReq req,
			Protocol.UploadSlotReq rep
		) {
			req.Flag = rep.Flag;
		}
		/// <summary>
		/// Full form: Filter, SlotNumber, optional Map, DataUrl, Flag. DataUrl has no presence
		/// byte, so a null URL is written as an empty string.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.DownloadSlotReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			writer.Write(target.SlotNumber);
			bool o_map = target.Map != null;
			writer.Write(o_map);
			if (o_map) {
				Serialize(writer, target.Map);
			}
			writer.WriteLengthCheckedString(target.DataUrl ?? string.Empty);
			writer.Write((uint)target.Flag);
		}

		/// <summary>
		/// Mirror of the full Serialize for downloads; DataUrl is read with the length-checked
		/// helper, unlike Filter.
		/// </summary>
		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.DownloadSlotReq target
		) {
			target = new Protocol.DownloadSlotReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}

			target.SlotNumber = reader.ReadInt32();
			bool o_map = reader.ReadBoolean();
			if (o_map) {
				target.Map = Deserialize(reader, target.Map);
			}
			target.DataUrl = reader.ReadLengthCheckedString();
			target.Flag = (RequestFlag)reader.ReadUInt32();
			return target;
		}

		/// <summary>
		/// The download request sends only SlotNumber after Filter and Flag; Map and DataUrl travel
		/// only in the reply.
		/// </summary>
		public static void SerializeReq(
			BinaryWriter writer,
			Protocol.DownloadSlotReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			writer.Write(target.SlotNumber);
		}
		/// <summary>
		/// Reply half: after Filter and Flag comes the Map behind its presence byte, then DataUrl
		/// with null written as empty.
		/// </summary>
		public static void SerializeRep(
			BinaryWriter writer,
			Protocol.DownloadSlotReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			bool o_map = target.Map != null;
			writer.Write(o_map);
			if (o_map) {
				Serialize(writer, target.Map);
			}
			writer.WriteLengthCheckedString(target.DataUrl ?? string.Empty);
		}

		/// <summary>
		/// Reads Filter, Flag and SlotNumber; Map and DataUrl stay unset on the returned request.
		/// </summary>
		public static RequestBase DeserializeReq(
			BinaryReader reader,
			Protocol.DownloadSlotReq target
		) {
			target = new Protocol.DownloadSlotReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			target.SlotNumber = reader.ReadInt32();
			return target;
		}
		/// <summary>
		/// Reads the reply layout written by SerializeRep: Filter, Flag, optional Map, then
		/// DataUrl.
		/// </summary>
		public static RequestBase DeserializeRep(
			BinaryReader reader,
			Protocol.DownloadSlotReq target
		) {
			target = new Protocol.DownloadSlotReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			bool o_map = reader.ReadBoolean();
			if (o_map) {
				target.Map = Deserialize(reader, target.Map);
			}
			target.DataUrl = reader.ReadLengthCheckedString();
			return target;
		}
		/// <summary>
		/// Moves Flag, Map and DataUrl from the reply onto the request, so after this call the
		/// request holds the downloaded map and its URL next to the SlotNumber it asked for.
		/// </summary>
		public static void MergeRequestReply(
			Protocol.DownloadSlotReq req,
			Protocol.DownloadSlotReq rep
		) {
			req.Flag = rep.Flag;
			req.Map = rep.Map;
			req.DataUrl = rep.DataUrl;
		}
		/// <summary>
		/// Full form for deletes: Filter, SlotNumber, Flag, with no optional parts.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.DeleteSlotReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			writer.Write(target.SlotNumber);
			writer.Write((uint)target.Flag);
		}

		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.DeleteSlotReq target
		) {
			target = new Protocol.DeleteSlotReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}

			target.SlotNumber = reader.ReadInt32();
			target.Flag = (RequestFlag)reader.ReadUInt32();
			return target;
		}

		/// <summary>
		/// The delete request carries only SlotNumber after Filter and Flag.
		/// </summary>
		public static void SerializeReq(
			BinaryWriter writer,
			Protocol.DeleteSlotReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			writer.Write(target.SlotNumber);
		}
		/// <summary>
		/// The delete reply has no payload beyond Filter and Flag.
		/// </summary>
		public static void SerializeRep(
			BinaryWriter writer,
			Protocol.DeleteSlotReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

		}

		/// <summary>
		/// Reads the request layout: Filter, Flag, SlotNumber.
		/// </summary>
		public static RequestBase DeserializeReq(
			BinaryReader reader,
			Protocol.DeleteSlotReq target
		) {
			target = new Protocol.DeleteSlotReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			target.SlotNumber = reader.ReadInt32();
			return target;
		}
		/// <summary>
		/// Reads only Filter and Flag, matching the bare reply writer.
		/// </summary>
		public static RequestBase DeserializeRep(
			BinaryReader reader,
			Protocol.DeleteSlotReq target
		) {
			target = new Protocol.DeleteSlotReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			return target;
		}
		/// <summary>
		/// Only Flag comes back from a delete, so that is all that is copied.
		/// </summary>
		public static void MergeRequestReply(
			Protocol.DeleteSlotReq req,
			Protocol.DeleteSlotReq rep
		) {
			req.Flag = rep.Flag;
		}
		/// <summary>
		/// Writes a SlotState as UserMapId, the 16-byte UserMapHash, then IsDailymap, with no
		/// presence byte of its own; the list writer below adds one per entry.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			LodeRunner.Common.SlotState target
		) {

			writer.Write(target.UserMapId);
			Serialize(writer, target.UserMapHash);
			writer.Write(target.IsDailymap);
		}

		/// <summary>
		/// Builds a fresh SlotState from the stream, with the target argument used only to select
		/// the overload. This reader consumes 8 + 16 + 1 = 25 bytes: an Int64, the hash and one
		/// boolean.
		/// </summary>
		public static LodeRunner.Common.SlotState Deserialize(
			BinaryReader reader,
			LodeRunner.Common.SlotState target
		) {
			return new LodeRunner.Common.SlotState
			{
				UserMapId = reader.ReadInt64(),
				UserMapHash = Deserialize(reader, (Boxing<HashValue128>)null),
				IsDailymap = reader.ReadBoolean(),
			};
		}

		/// <summary>
		/// Writes a list as a 7-bit encoded count, then one presence byte per entry, followed by
		/// the SlotState body when the entry is not null. A null list writes count 0, the same as
		/// an empty list, and a count of 300 takes two bytes in the 7-bit encoding.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			List<LodeRunner.Common.SlotState> target
		) {
			int target_Count = target == null ? 0 : target.Count;
			writer.Write7BitEncodedInt(target_Count);
			for (int i = 0; i < target_Count; i++) {
				var item = target[i];
				// Null entries are kept as a false byte, so every position in the list survives
				// the round trip, including holes.
				bool o_item = item != null;
				writer.Write(o_item);
				if (o_item) {
					Serialize(writer, item);
				}
			}
		}

		/// <summary>
		/// Rebuilds the list from the count and entries; a null entry comes back as null at the
		/// same index, and the target argument is replaced.
		/// </summary>
		public static List<LodeRunner.Common.SlotState> Deserialize(
			BinaryReader reader,
			List<LodeRunner.Common.SlotState> target
		) {
			int target_Count = reader.Read7BitEncodedInt();
			// The reader must have at least count × 25 bytes left, or it throws end-of-stream. For
			// example, a count of 4 needs 100 remaining bytes. This check runs before new
			// List(count), so a count larger than the remaining data fails before any capacity is
			// reserved.
			if (reader.GetLengthLeft() < (target_Count * 25)) reader.ThrowEndOfStream();
			// Capacity is set to the count, so the list does not grow again while it is filled.
			target = new List<LodeRunner.Common.SlotState>(target_Count);
			for (int i = 0; i < target_Count; i++) {
				LodeRunner.Common.SlotState item = null;
				bool o_item = reader.ReadBoolean();
				if (o_item) {
					item = Deserialize(reader, item);
				}
				target.Add(item);
			}
			return target;
		}
		/// <summary>
		/// Full form: Filter, optional SlotStates list, Flag.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.GetSlotStatesReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			// This presence byte sits in front of the list's count, so at this level a null list
			// and an empty list stay distinct.
			bool o_SlotStates = target.SlotStates != null;
			writer.Write(o_SlotStates);
			if (o_SlotStates) {
				Serialize(writer, target.SlotStates);
			}
			writer.Write((uint)target.Flag);
		}

		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.GetSlotStatesReq target
		) {
			target = new Protocol.GetSlotStatesReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}

			bool o_SlotStates = reader.ReadBoolean();
			if (o_SlotStates) {
				target.SlotStates = Deserialize(reader, target.SlotStates);
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();
			return target;
		}

		/// <summary>
		/// The request side writes only Filter and Flag; the slot list is reply-only.
		/// </summary>
		public static void SerializeReq(
			BinaryWriter writer,
			Protocol.GetSlotStatesReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

		}
		/// <summary>
		/// The reply adds SlotStates after Filter and Flag, behind its own presence byte.
		/// </summary>
		public static void SerializeRep(
			BinaryWriter writer,
			Protocol.GetSlotStatesReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			bool o_SlotStates = target.SlotStates != null;
			writer.Write(o_SlotStates);
			if (o_SlotStates) {
				Serialize(writer, target.SlotStates);
			}
		}

		/// <summary>
		/// Returns a request with only Filter and Flag set.
		/// </summary>
		public static RequestBase DeserializeReq(
			BinaryReader reader,
			Protocol.GetSlotStatesReq target
		) {
			target = new Protocol.GetSlotStatesReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			return target;
		}
		/// <summary>
		/// Reads the reply: Filter, Flag, then the list if its presence byte is true; otherwise
		/// SlotStates stays unset.
		/// </summary>
		public static RequestBase DeserializeRep(
			BinaryReader reader,
			Protocol.GetSlotStatesReq target
		) {
			target = new Protocol.GetSlotStatesReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			bool o_SlotStates = reader.ReadBoolean();
			if (o_SlotStates) {
				target.SlotStates = Deserialize(reader, target.SlotStates);
			}
			return target;
		}
		/// <summary>
		/// Hands the reply's Flag and SlotStates list to the request; afterwards both objects refer
		/// to the same List instance, so changing it through one is seen through the other.
		/// </summary>
		public static void MergeRequestReply(
			Protocol.GetSlotStatesReq req,
			Protocol.GetSlotStatesReq rep
		) {
			req.Flag = rep.Flag;
			req.SlotStates = rep.SlotStates;
		}
		/// <summary>
		/// Same layout as the SlotState list: a 7-bit count, then for each entry a presence byte
		/// and, if present, the UserMap body.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			List<LodeRunner.Common.UserMap> target
		) {
			int target_Count = target == null ? 0 : target.Count;
			writer.Write7BitEncodedInt(target_Count);
			for (int i = 0; i < target_Count; i++) {
				var item = target[i];
				bool o_item = item != null;
				writer.Write(o_item);
				if (o_item) {
					Serialize(writer, item);
				}
			}
		}

		public static List<LodeRunner.Common.UserMap> Deserialize(
			BinaryReader reader,
			List<LodeRunner.Common.UserMap> target
		) {
			int target_Count = reader.Read7BitEncodedInt();
			// Here the bound is 53 bytes per entry, so a count of 10 needs 530 bytes left before
			// any map is read; otherwise the reader throws end-of-stream.
			if (reader.GetLengthLeft() < (target_Count * 53)) reader.ThrowEndOfStream();
			target = new List<LodeRunner.Common.UserMap>(target_Count);
			for (int i = 0; i < target_Count; i++) {
				LodeRunner.Common.UserMap item = null;
				bool o_item = reader.ReadBoolean();
				if (o_item) {
					item = Deserialize(reader, item);
				}
				target.Add(item);
			}
			return target;
		}
		/// <summary>
		/// Strings carry no presence byte; a null entry is written as an empty string, so null
		/// entries come back as the value the length-checked reader gives for an empty string.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			List<string> target
		) {
			int target_Count = target == null ? 0 : target.Count;
			writer.Write7BitEncodedInt(target_Count);
			for (int i = 0; i < target_Count; i++) {
				var item = target[i];
				writer.WriteLengthCheckedString(item ?? string.Empty);
			}
		}

		public static List<string> Deserialize(
			BinaryReader reader,
			List<string> target
		) {
			int target_Count = reader.Read7BitEncodedInt();
			// The bound is one byte per entry, so a count of 1000 needs at least 1000 bytes left
			// before any string is read.
			if (reader.GetLengthLeft() < (target_Count * 1)) reader.ThrowEndOfStream();
			target = new List<string>(target_Count);
			for (int i = 0; i < target_Count; i++) {
				// Starts as null and is overwritten at once; each entry is whatever
				// ReadLengthCheckedString returns.
				string item = null;
				item = reader.ReadLengthCheckedString();
				target.Add(item);
			}
			return target;
		}
		/// <summary>
		/// Full form: Filter, optional UserMaps list, optional UserMapUrls list, Flag.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.FetchDailyMapReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			bool o_UserMaps = target.UserMaps != null;
			writer.Write(o_UserMaps);
			if (o_UserMaps) {
				Serialize(writer, target.UserMaps);
			}

			bool o_UserMapUrls = target.UserMapUrls != null;
			writer.Write(o_UserMapUrls);
			if (o_UserMapUrls) {
				Serialize(writer, target.UserMapUrls);
			}
			writer.Write((uint)target.Flag);
		}

		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.FetchDailyMapReq target
		) {
			target = new Protocol.FetchDailyMapReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}

			bool o_UserMaps = reader.ReadBoolean();
			if (o_UserMaps) {
				target.UserMaps = Deserialize(reader, target.UserMaps);
			}

			bool o_UserMapUrls = reader.ReadBoolean();
			if (o_UserMapUrls) {
				target.UserMapUrls = Deserialize(reader, target.UserMapUrls);
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();
			return target;
		}

		/// <summary>
		/// The request carries no payload beyond Filter and Flag; the maps and URLs travel back in
		/// the reply.
		/// </summary>
		public static void SerializeReq(
			BinaryWriter writer,
			Protocol.FetchDailyMapReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

		}
		/// <summary>
		/// The reply writes UserMaps and then UserMapUrls, each behind its own presence byte. The
		/// two lists are written independently, and nothing here ties their lengths together.
		/// </summary>
		public static void SerializeRep(
			BinaryWriter writer,
			Protocol.FetchDailyMapReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			bool o_UserMaps = target.UserMaps != null;
			writer.Write(o_UserMaps);
			if (o_UserMaps) {
				Serialize(writer, target.UserMaps);
			}

			bool o_UserMapUrls = target.UserMapUrls != null;
			writer.Write(o_UserMapUrls);
			if (o_UserMapUrls) {
				Serialize(writer, target.UserMapUrls);
			}
		}

		/// <summary>
		/// Reads Filter and Flag only, matching SerializeReq.
		/// </summary>
		public static RequestBase DeserializeReq(
			BinaryReader reader,
			Protocol.FetchDailyMapReq target
		) {
			target = new Protocol.FetchDailyMapReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			return target;
		}
		/// <summary>
		/// Reads the two optional lists in the same order that SerializeRep writes them, maps
		/// before URLs.
		/// </summary>
		public static RequestBase DeserializeRep(
			BinaryReader reader,
			Protocol.FetchDailyMapReq target
		) {
			target = new Protocol.FetchDailyMapReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			bool o_UserMaps = reader.ReadBoolean();
			if (o_UserMaps) {
				target.UserMaps = Deserialize(reader, target.UserMaps);
			}

			bool o_UserMapUrls = reader.ReadBoolean();
			if (o_UserMapUrls) {
				target.UserMapUrls = Deserialize(reader, target.UserMapUrls);
			}
			return target;
		}
		/// <summary>
		/// Copies Flag and both lists from the reply to the request; the request then shares the
		/// reply's List instances.
		/// </summary>
		public static void MergeRequestReply(
			Protocol.FetchDailyMapReq req,
			Protocol.FetchDailyMapReq rep
		) {
			req.Flag = rep.Flag;
			req.UserMaps = rep.UserMaps;
			req.UserMapUrls = rep.UserMapUrls;
		}
		/// <summary>
		/// Full form: Filter, optional UserMap, UserMapUrl as a length-checked string with null
		/// written as empty, and Flag.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.FetchRandomMapReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			bool o_UserMap = target.UserMap != null;
			writer.Write(o_UserMap);
			if (o_UserMap) {
				Serialize(writer, target.UserMap);
			}
			writer.WriteLengthCheckedString(target.UserMapUrl ?? string.Empty);
			writer.Write((uint)target.Flag);
		}

		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.FetchRandomMapReq target
		) {
			target = new Protocol.FetchRandomMapReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}

			bool o_UserMap = reader.ReadBoolean();
			if (o_UserMap) {
				target.UserMap = Deserialize(reader, target.UserMap);
			}
			target.UserMapUrl = reader.ReadLengthCheckedString();
			target.Flag = (RequestFlag)reader.ReadUInt32();
			return target;
		}

		/// <summary>
		/// The random-map request is just Filter and Flag.
		/// </summary>
		public static void SerializeReq(
			BinaryWriter writer,
			Protocol.FetchRandomMapReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

		}
		/// <summary>
		/// The reply carries the single map behind a presence byte, followed by its URL.
		/// </summary>
		public static void SerializeRep(
			BinaryWriter writer,
			Protocol.FetchRandomMapReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			bool o_UserMap = target.UserMap != null;
			writer.Write(o_UserMap);
			if (o_UserMap) {
				Serialize(writer, target.UserMap);
			}
			writer.WriteLengthCheckedString(target.UserMapUrl ?? string.Empty);
		}

		/// <summary>
		/// Reads Filter and Flag; UserMap and UserMapUrl stay unset.
		/// </summary>
		public static RequestBase DeserializeReq(
			BinaryReader reader,
			Protocol.FetchRandomMapReq target
		) {
			target = new Protocol.FetchRandomMapReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			return target;
		}
		/// <summary>
		/// Reads the reply: Filter, Flag, the optional map, then the URL string, which is always
		/// present.
		/// </summary>
		public static RequestBase DeserializeRep(
			BinaryReader reader,
			Protocol.FetchRandomMapReq target
		) {
			target = new Protocol.FetchRandomMapReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			bool o_UserMap = reader.ReadBoolean();
			if (o_UserMap) {
				target.UserMap = Deserialize(reader, target.UserMap);
			}
			target.UserMapUrl = reader.ReadLengthCheckedString();
			return target;
		}
		/// <summary>
		/// Copies Flag, UserMap and UserMapUrl from the reply to the request.
		/// </summary>
		public static void MergeRequestReply(
			Protocol.FetchRandomMapReq req,
			Protocol.FetchRandomMapReq rep
		) {
			req.Flag = rep.Flag;
			req.UserMap = rep.UserMap;
			req.UserMapUrl = rep.UserMapUrl;
		}
		/// <summary>
		/// Full form: Filter, UserMapId, Value, IsCleared, Flag.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.ReportUserMapPlayReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			writer.Write(target.UserMapId);
			writer.Write(target.Value);
			writer.Write(target.IsCleared);
			writer.Write((uint)target.Flag);
		}

		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.ReportUserMapPlayReq target
		) {
			target = new Protocol.ReportUserMapPlayReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}

			target.UserMapId = reader.ReadInt64();
			target.Value = reader.ReadInt32();
			target.IsCleared = reader.ReadBoolean();
			target.Flag = (RequestFlag)reader.ReadUInt32();
			return target;
		}

		/// <summary>
		/// All three report fields go in the request after Filter and Flag; the reply is bare.
		/// </summary>
		public static void SerializeReq(
			BinaryWriter writer,
			Protocol.ReportUserMapPlayReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			writer.Write(target.UserMapId);
			writer.Write(target.Value);
			writer.Write(target.IsCleared);
		}
		/// <summary>
		/// Reply half: Filter and Flag only.
		/// </summary>
		public static void SerializeRep(
			BinaryWriter writer,
			Protocol.ReportUserMapPlayReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

		}

		/// <summary>
		/// Reads the request in write order: Filter, Flag, UserMapId as Int64, Value as Int32,
		/// IsCleared as one byte.
		/// </summary>
		public static RequestBase DeserializeReq(
			BinaryReader reader,
			Protocol.ReportUserMapPlayReq target
		) {
			target = new Protocol.ReportUserMapPlayReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			target.UserMapId = reader.ReadInt64();
			target.Value = reader.ReadInt32();
			target.IsCleared = reader.ReadBoolean();
			return target;
		}
		/// <summary>
		/// Reads Filter and Flag only; the report fields are never echoed back.
		/// </summary>
		public static RequestBase DeserializeRep(
			BinaryReader reader,
			Protocol.ReportUserMapPlayReq target
		) {
			target = new Protocol.ReportUserMapPlayReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			return target;
		}
		/// <summary>
		/// Only Flag is carried over from the reply.
		/// </summary>
		public static void MergeRequestReply(
			Protocol.ReportUserMapPlayReq req,
			Protocol.ReportUserMapPlayReq rep
		) {
			req.Flag = rep.Flag;
		}
		/// <summary>
		/// Writes Rank and Score, then UserName, UserId and CharacterId, with each null string
		/// turned into an empty one.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			LodeRunner.Common.ChampionRank target
		) {

			writer.Write(target.Rank);
			writer.Write(target.Score);
			writer.WriteLengthCheckedString(target.UserName ?? string.Empty);
			writer.WriteLengthCheckedString(target.UserId ?? string.Empty);
			writer.WriteLengthCheckedString(target.CharacterId ?? string.Empty);
		}

		/// <summary>
		/// Builds a fresh ChampionRank in write order; the target argument only selects the
		/// overload.
		/// </summary>
		public static LodeRunner.Common.ChampionRank Deserialize(
			BinaryReader reader,
			LodeRunner.Common.ChampionRank target
		) {
			return new LodeRunner.Common.ChampionRank
			{
				Rank = reader.ReadInt32(),
				Score = reader.ReadInt32(),
				UserName = reader.ReadLengthCheckedString(),
				UserId = reader.ReadLengthCheckedString(),
				CharacterId = reader.ReadLengthCheckedString(),
			};
		}

		/// <summary>
		/// A list writer identical in shape to the other record lists: a 7-bit count, then a
		/// presence byte and a body per entry.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			List<LodeRunner.Common.ChampionRank> target
		) {
			int target_Count = target == null ? 0 : target.Count;
			writer.Write7BitEncodedInt(target_Count);
			for (int i = 0; i < target_Count; i++) {
				var item = target[i];
				bool o_item = item != null;
				writer.Write(o_item);
				if (o_item) {
					Serialize(writer, item);
				}
			}
		}

		public static List<LodeRunner.Common.ChampionRank> Deserialize(
			BinaryReader reader,
			List<LodeRunner.Common.ChampionRank> target
		) {
			int target_Count = reader.Read7BitEncodedInt();
			// The bound here is 11 bytes per entry, so 20 ranks need 220 bytes left before the
			// loop starts.
			if (reader.GetLengthLeft() < (target_Count * 11)) reader.ThrowEndOfStream();
			target = new List<LodeRunner.Common.ChampionRank>(target_Count);
			for (int i = 0; i < target_Count; i++) {
				LodeRunner.Common.ChampionRank item = null;
				bool o_item = reader.ReadBoolean();
				if (o_item) {
					item = Deserialize(reader, item);
				}
				target.Add(item);
			}
			return target;
		}
		/// <summary>
		/// Full form: Filter, StageNumber, optional Ranks list, Flag.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.FetchChampionRankReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			writer.Write(target.StageNumber);
			bool o_Ranks = target.Ranks != null;
			writer.Write(o_Ranks);
			if (o_Ranks) {
				Serialize(writer, target.Ranks);
			}
			writer.Write((uint)target.Flag);
		}

		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.FetchChampionRankReq target
		) {
			target = new Protocol.FetchChampionRankReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}

			target.StageNumber = reader.ReadInt32();
			bool o_Ranks = reader.ReadBoolean();
			if (o_Ranks) {
				target.Ranks = Deserialize(reader, target.Ranks);
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();
			return target;
		}

		/// <summary>
		/// The request sends only StageNumber after Filter and Flag.
		/// </summary>
		public static void SerializeReq(
			BinaryWriter writer,
			Protocol.FetchChampionRankReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			writer.Write(target.StageNumber);
		}
		/// <summary>
		/// The reply returns Ranks behind a presence byte and omits StageNumber.
		/// </summary>
		public static void SerializeRep(
			BinaryWriter writer,
			Protocol.FetchChampionRankReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			bool o_Ranks = target.Ranks != null;
			writer.Write(o_Ranks);
			if (o_Ranks) {
				Serialize(writer, target.Ranks);
			}
		}

		/// <summary>
		/// Reads the request layout: Filter, Flag, StageNumber.
		/// </summary>
		public static RequestBase DeserializeReq(
			BinaryReader reader,
			Protocol.FetchChampionRankReq target
		) {
			target = new Protocol.FetchChampionRankReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			target.StageNumber = reader.ReadInt32();
			return target;
		}
		/// <summary>
		/// Reads the reply layout: Filter, Flag, then the optional rank list.
		/// </summary>
		public static RequestBase DeserializeRep(
			BinaryReader reader,
			Protocol.FetchChampionRankReq target
		) {
			target = new Protocol.FetchChampionRankReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			bool o_Ranks = reader.ReadBoolean();
			if (o_Ranks) {
				target.Ranks = Deserialize(reader, target.Ranks);
			}
			return target;
		}
		/// <summary>
		/// Copies Flag and the rank list from the reply; both objects then share the same List
		/// instance.
		/// </summary>
		public static void MergeRequestReply(
			Protocol.FetchChampionRankReq req,
			Protocol.FetchChampionRankReq rep
		) {
			req.Flag = rep.Flag;
			req.Ranks = rep.Ranks;
		}
		/// <summary>
		/// Writes the map as a 7-bit count followed by each entry in enumeration order: a 4-byte
		/// key, a presence byte and, if present, the rank list for that key.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Dictionary<int, List<LodeRunner.Common.ChampionRank>> target
		) {
			int target_Count = target == null ? 0 : target.Count;
			writer.Write7BitEncodedInt(target_Count);
			// The entry order on the wire is just the dictionary's enumeration order; the reader
			// builds a new dictionary, so only the key/value pairs matter, not their order.
			foreach (var item in target) {
				var key = item.Key;
				var value = item.Value;
				writer.Write(key);
				bool o_value = value != null;
				writer.Write(o_value);
				if (o_value) {
					Serialize(writer, value);
				}
			}
		}

		/// <summary>
		/// Rebuilds the dictionary entry by entry; a null list value is kept as a null value under
		/// its key.
		/// </summary>
		public static Dictionary<int, List<LodeRunner.Common.ChampionRank>> Deserialize(
			BinaryReader reader,
			Dictionary<int, List<LodeRunner.Common.ChampionRank>> target
		) {
			int target_Count = reader.Read7BitEncodedInt();
			// Each entry as written takes at least a 4-byte key and a 1-byte presence flag, 5
			// bytes in all, so 8 entries need at least 40 bytes left.
			if (reader.GetLengthLeft() < (target_Count * 5)) reader.ThrowEndOfStream();
			target = new Dictionary<int, List<LodeRunner.Common.ChampionRank>>(target_Count);
			for (int i = 0; i < target_Count; i++) {
				int key = 0;
				key = reader.ReadInt32();
				List<LodeRunner.Common.ChampionRank> value = null;
				bool o_value = reader.ReadBoolean();
				if (o_value) {
					value = Deserialize(reader, value);
				}
				// Dictionary.Add throws ArgumentException if the stream repeats a key, so a
				// duplicate key aborts the whole read rather than overwriting the earlier value.
				target.Add(key, value);
			}
			return target;
		}
		/// <summary>
		/// Full form: Filter, MaxStageNumber, optional Ranks dictionary, Flag.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.FetchChampionRanksReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			writer.Write(target.MaxStageNumber);
			bool o_Ranks = target.Ranks != null;
			writer.Write(o_Ranks);
			if (o_Ranks) {
				Serialize(writer, target.Ranks);
			}
			writer.Write((uint)target.Flag);
		}

		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.FetchChampionRanksReq target
		) {
			target = new Protocol.FetchChampionRanksReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}

			target.MaxStageNumber = reader.ReadInt32();
			bool o_Ranks = reader.ReadBoolean();
			if (o_Ranks) {
				target.Ranks = Deserialize(reader, target.Ranks);
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();
			return target;
		}

		/// <summary>
		/// The request sends MaxStageNumber after Filter and Flag.
		/// </summary>
		public static void SerializeReq(
			BinaryWriter writer,
			Protocol.FetchChampionRanksReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			writer.Write(target.MaxStageNumber);
		}
		/// <summary>
		/// The reply sends the Ranks dictionary behind a presence byte.
		/// </summary>
		public static void SerializeRep(
			BinaryWriter writer,
			Protocol.FetchChampionRanksReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			bool o_Ranks = target.Ranks != null;
			writer.Write(o_Ranks);
			if (o_Ranks) {
				Serialize(writer, target.Ranks);
			}
		}

		/// <summary>
		/// Reads Filter, Flag and MaxStageNumber.
		/// </summary>
		public static RequestBase DeserializeReq(
			BinaryReader reader,
			Protocol.FetchChampionRanksReq target
		) {
			target = new Protocol.FetchChampionRanksReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			target.MaxStageNumber = reader.ReadInt32();
			return target;
		}
		/// <summary>
		/// Reads Filter, Flag and the optional dictionary; the dictionary reader can throw on a
		/// short stream or a duplicate key.
		/// </summary>
		public static RequestBase DeserializeRep(
			BinaryReader reader,
			Protocol.FetchChampionRanksReq target
		) {
			target = new Protocol.FetchChampionRanksReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			bool o_Ranks = reader.ReadBoolean();
			if (o_Ranks) {
				target.Ranks = Deserialize(reader, target.Ranks);
			}
			return target;
		}
		/// <summary>
		/// Copies Flag and the Ranks dictionary from the reply to the request, sharing the same
		/// Dictionary instance.
		/// </summary>
		public static void MergeRequestReply(
			Protocol.FetchChampionRanksReq req,
			Protocol.FetchChampionRanksReq rep
		) {
			req.Flag = rep.Flag;
			req.Ranks = rep.Ranks;
		}
		/// <summary>
		/// Full form: Filter, StageNumber, Score, CharacterId, Flag.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.ReportChampionPlayReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			writer.Write(target.StageNumber);
			writer.Write(target.Score);
			writer.WriteLengthCheckedString(target.CharacterId ?? string.Empty);
			writer.Write((uint)target.Flag);
		}

		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.ReportChampionPlayReq target
		) {
			target = new Protocol.ReportChampionPlayReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}

			target.StageNumber = reader.ReadInt32();
			target.Score = reader.ReadInt32();
			target.CharacterId = reader.ReadLengthCheckedString();
			target.Flag = (RequestFlag)reader.ReadUInt32();
			return target;
		}

		/// <summary>
		/// The request carries StageNumber, Score and CharacterId after Filter and Flag.
		/// </summary>
		public static void SerializeReq(
			BinaryWriter writer,
			Protocol.ReportChampionPlayReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			writer.Write(target.StageNumber);
			writer.Write(target.Score);
			writer.WriteLengthCheckedString(target.CharacterId ?? string.Empty);
		}
		/// <summary>
		/// The reply is bare: Filter and Flag only.
		/// </summary>
		public static void SerializeRep(
			BinaryWriter writer,
			Protocol.ReportChampionPlayReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

		}

		/// <summary>
		/// Reads the request in write order; CharacterId uses the length-checked helper.
		/// </summary>
		public static RequestBase DeserializeReq(
			BinaryReader reader,
			Protocol.ReportChampionPlayReq target
		) {
			target = new Protocol.ReportChampionPlayReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			target.StageNumber = reader.ReadInt32();
			target.Score = reader.ReadInt32();
			target.CharacterId = reader.ReadLengthCheckedString();
			return target;
		}
		/// <summary>
		/// Reads Filter and Flag only.
		/// </summary>
		public static RequestBase DeserializeRep(
			BinaryReader reader,
			Protocol.ReportChampionPlayReq target
		) {
			target = new Protocol.ReportChampionPlayReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			return target;
		}
		/// <summary>
		/// Only Flag is returned for a champion play report.
		/// </summary>
		public static void MergeRequestReply(
			Protocol.ReportChampionPlayReq req,
			Protocol.ReportChampionPlayReq rep
		) {
			req.Flag = rep.Flag;
		}
		/// <summary>
		/// Full form: Filter, NewsText, Flag.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.FetchNewsReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.WriteLengthCheckedString(target.NewsText ?? string.Empty);
			writer.Write((uint)target.Flag);
		}

		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.FetchNewsReq target
		) {
			target = new Protocol.FetchNewsReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.NewsText = reader.ReadLengthCheckedString();
			target.Flag = (RequestFlag)reader.ReadUInt32();
			return target;
		}

		/// <summary>
		/// The news request has no payload beyond Filter and Flag.
		/// </summary>
		public static void SerializeReq(
			BinaryWriter writer,
			Protocol.FetchNewsReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

		}
		/// <summary>
		/// The reply carries NewsText, with null written as empty.
		/// </summary>
		public static void SerializeRep(
			BinaryWriter writer,
			Protocol.FetchNewsReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			writer.WriteLengthCheckedString(target.NewsText ?? string.Empty);
		}

		/// <summary>
		/// Reads Filter and Flag only.
		/// </summary>
		public static RequestBase DeserializeReq(
			BinaryReader reader,
			Protocol.FetchNewsReq target
		) {
			target = new Protocol.FetchNewsReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			return target;
		}
		/// <summary>
		/// Reads Filter, Flag, then NewsText.
		/// </summary>
		public static RequestBase DeserializeRep(
			BinaryReader reader,
			Protocol.FetchNewsReq target
		) {
			target = new Protocol.FetchNewsReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			target.NewsText = reader.ReadLengthCheckedString();
			return target;
		}
		/// <summary>
		/// Copies Flag and NewsText from the reply to the request.
		/// </summary>
		public static void MergeRequestReply(
			Protocol.FetchNewsReq req,
			Protocol.FetchNewsReq rep
		) {
			req.Flag = rep.Flag;
			req.NewsText = rep.NewsText;
		}
		/// <summary>
		/// This type has only a full form and no Flag: Filter, four one-byte boolean options, then
		/// LangCode written as a signed 32-bit value.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.ReportClientOption target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			writer.Write(target.BGMMute);
			writer.Write(target.DpadFix);
			writer.Write(target.InverseEditorCursor);
			writer.Write(target.UseControlGuide);
			writer.Write((int)target.LangCode);
		}

		/// <summary>
		/// Reads the options back in write order; LangCode is cast from Int32 with no range check,
		/// so an unknown number becomes an undefined enum value rather than an error.
		/// </summary>
		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.ReportClientOption target
		) {
			target = new Protocol.ReportClientOption();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}

			target.BGMMute = reader.ReadBoolean();
			target.DpadFix = reader.ReadBoolean();
			target.InverseEditorCursor = reader.ReadBoolean();
			target.UseControlGuide = reader.ReadBoolean();
			target.LangCode = (LodeRunner.Common.LangCode)reader.ReadInt32();
			return target;
		}
		/// <summary>
		/// Writes the five progress counters in fixed order, with no presence byte of its own.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			LodeRunner.Common.GameProgress target
		) {

			writer.Write(target.NormalStageReached);
			writer.Write(target.ChampionshipStageReached);
			writer.Write(target.ClassicStageReached);
			writer.Write(target.CreatorLevel);
			writer.Write(target.OpenSlotCount);
		}

		/// <summary>
		/// Builds a fresh GameProgress; this reader consumes five Int32 values, 20 bytes, in the
		/// same order as the writer.
		/// </summary>
		public static LodeRunner.Common.GameProgress Deserialize(
			BinaryReader reader,
			LodeRunner.Common.GameProgress target
		) {
			return new LodeRunner.Common.GameProgress
			{
				NormalStageReached = reader.ReadInt32(),
				ChampionshipStageReached = reader.ReadInt32(),
				ClassicStageReached = reader.ReadInt32(),
				CreatorLevel = reader.ReadInt32(),
				OpenSlotCount = reader.ReadInt32(),
			};
		}
		/// <summary>
		/// Full form: Filter, optional Progress, Flag.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.SyncGameProgressReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			bool o_Progress = target.Progress != null;
			writer.Write(o_Progress);
			if (o_Progress) {
				Serialize(writer, target.Progress);
			}
			writer.Write((uint)target.Flag);
		}

		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.SyncGameProgressReq target
		) {
			target = new Protocol.SyncGameProgressReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}

			bool o_Progress = reader.ReadBoolean();
			if (o_Progress) {
				target.Progress = Deserialize(reader, target.Progress);
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();
			return target;
		}

		/// <summary>
		/// Both halves of this message carry Progress: SerializeReq and SerializeRep write
		/// identical layouts of Filter, Flag and an optional Progress.
		/// </summary>
		public static void SerializeReq(
			BinaryWriter writer,
			Protocol.SyncGameProgressReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			bool o_Progress = target.Progress != null;
			writer.Write(o_Progress);
			if (o_Progress) {
				Serialize(writer, target.Progress);
			}
		}
		/// <summary>
		/// Byte for byte the same layout as SerializeReq, so either reader can decode either half.
		/// </summary>
		public static void SerializeRep(
			BinaryWriter writer,
			Protocol.SyncGameProgressReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			bool o_Progress = target.Progress != null;
			writer.Write(o_Progress);
			if (o_Progress) {
				Serialize(writer, target.Progress);
			}
		}

		/// <summary>
		/// Reads Filter, Flag, then Progress if its presence byte is true.
		/// </summary>
		public static RequestBase DeserializeReq(
			BinaryReader reader,
			Protocol.SyncGameProgressReq target
		) {
			target = new Protocol.SyncGameProgressReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			bool o_Progress = reader.ReadBoolean();
			if (o_Progress) {
				target.Progress = Deserialize(reader, target.Progress);
			}
			return target;
		}
		/// <summary>
		/// Same steps as DeserializeReq, matching the identical reply layout.
		/// </summary>
		public static RequestBase DeserializeRep(
			BinaryReader reader,
			Protocol.SyncGameProgressReq target
		) {
			target = new Protocol.SyncGameProgressReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			bool o_Progress = reader.ReadBoolean();
			if (o_Progress) {
				target.Progress = Deserialize(reader, target.Progress);
			}
			return target;
		}
		/// <summary>
		/// Replaces the request's Progress with the reply's, along with Flag. A reply whose
		/// presence byte was false overwrites it with the value a new SyncGameProgressReq holds.
		/// </summary>
		public static void MergeRequestReply(
			Protocol.SyncGameProgressReq req,
			Protocol.SyncGameProgressReq rep
		) {
			req.Flag = rep.Flag;
			req.Progress = rep.Progress;
		}
		/// <summary>
		/// Full form: Filter, CommandLine, Result, Flag.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.CommandLineReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			writer.WriteLengthCheckedString(target.CommandLine ?? string.Empty);
			writer.WriteLengthCheckedString(target.Result ?? string.Empty);
			writer.Write((uint)target.Flag);
		}

		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.CommandLineReq target
		) {
			target = new Protocol.CommandLineReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}

			target.CommandLine = reader.ReadLengthCheckedString();
			target.Result = reader.ReadLengthCheckedString();
			target.Flag = (RequestFlag)reader.ReadUInt32();
			return target;
		}

		/// <summary>
		/// The request sends CommandLine only; Result is left out.
		/// </summary>
		public static void SerializeReq(
			BinaryWriter writer,
			Protocol.CommandLineReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			writer.WriteLengthCheckedString(target.CommandLine ?? string.Empty);
		}
		/// <summary>
		/// The reply sends Result only, not the command line it answers.
		/// </summary>
		public static void SerializeRep(
			BinaryWriter writer,
			Protocol.CommandLineReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			writer.WriteLengthCheckedString(target.Result ?? string.Empty);
		}

		/// <summary>
		/// Reads Filter, Flag and CommandLine.
		/// </summary>
		public static RequestBase DeserializeReq(
			BinaryReader reader,
			Protocol.CommandLineReq target
		) {
			target = new Protocol.CommandLineReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			target.CommandLine = reader.ReadLengthCheckedString();
			return target;
		}
		/// <summary>
		/// Reads Filter, Flag and Result.
		/// </summary>
		public static RequestBase DeserializeRep(
			BinaryReader reader,
			Protocol.CommandLineReq target
		) {
			target = new Protocol.CommandLineReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			target.Result = reader.ReadLengthCheckedString();
			return target;
		}
		/// <summary>
		/// Copies Flag and Result into the request, which keeps its own CommandLine.
		/// </summary>
		public static void MergeRequestReply(
			Protocol.CommandLineReq req,
			Protocol.CommandLineReq rep
		) {
			req.Flag = rep.Flag;
			req.Result = rep.Result;
		}
		/// <summary>
		/// Full form: Filter, AccountId, UserId, DumpString, Flag.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.DumpDocumentReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			writer.WriteLengthCheckedString(target.AccountId ?? string.Empty);
			writer.Write(target.UserId);
			writer.WriteLengthCheckedString(target.DumpString ?? string.Empty);
			writer.Write((uint)target.Flag);
		}

		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.DumpDocumentReq target
		) {
			target = new Protocol.DumpDocumentReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}

			target.AccountId = reader.ReadLengthCheckedString();
			target.UserId = reader.ReadInt64();
			target.DumpString = reader.ReadLengthCheckedString();
			target.Flag = (RequestFlag)reader.ReadUInt32();
			return target;
		}

		/// <summary>
		/// The request sends AccountId and UserId after Filter and Flag; DumpString is reply-only.
		/// </summary>
		public static void SerializeReq(
			BinaryWriter writer,
			Protocol.DumpDocumentReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			writer.WriteLengthCheckedString(target.AccountId ?? string.Empty);
			writer.Write(target.UserId);
		}
		/// <summary>
		/// The reply sends DumpString only.
		/// </summary>
		public static void SerializeRep(
			BinaryWriter writer,
			Protocol.DumpDocumentReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			writer.WriteLengthCheckedString(target.DumpString ?? string.Empty);
		}

		/// <summary>
		/// Reads Filter, Flag, AccountId, then UserId as Int64.
		/// </summary>
		public static RequestBase DeserializeReq(
			BinaryReader reader,
			Protocol.DumpDocumentReq target
		) {
			target = new Protocol.DumpDocumentReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			target.AccountId = reader.ReadLengthCheckedString();
			target.UserId = reader.ReadInt64();
			return target;
		}
		/// <summary>
		/// Reads Filter, Flag and DumpString.
		/// </summary>
		public static RequestBase DeserializeRep(
			BinaryReader reader,
			Protocol.DumpDocumentReq target
		) {
			target = new Protocol.DumpDocumentReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			target.DumpString = reader.ReadLengthCheckedString();
			return target;
		}
		/// <summary>
		/// Copies Flag and DumpString into the request.
		/// </summary>
		public static void MergeRequestReply(
			Protocol.DumpDocumentReq req,
			Protocol.DumpDocumentReq rep
		) {
			req.Flag = rep.Flag;
			req.DumpString = rep.DumpString;
		}
		/// <summary>
		/// Full form: Filter, TableName, TableKey, DumpString, Flag.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.DumpTableReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			writer.WriteLengthCheckedString(target.TableName ?? string.Empty);
			writer.WriteLengthCheckedString(target.TableKey ?? string.Empty);
			writer.WriteLengthCheckedString(target.DumpString ?? string.Empty);
			writer.Write((uint)target.Flag);
		}

		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.DumpTableReq target
		) {
			target = new Protocol.DumpTableReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}

			target.TableName = reader.ReadLengthCheckedString();
			target.TableKey = reader.ReadLengthCheckedString();
			target.DumpString = reader.ReadLengthCheckedString();
			target.Flag = (RequestFlag)reader.ReadUInt32();
			return target;
		}

		/// <summary>
		/// The request sends TableName then TableKey, with null written as empty for each.
		/// </summary>
		public static void SerializeReq(
			BinaryWriter writer,
			Protocol.DumpTableReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			writer.WriteLengthCheckedString(target.TableName ?? string.Empty);
			writer.WriteLengthCheckedString(target.TableKey ?? string.Empty);
		}
		/// <summary>
		/// The reply sends DumpString only.
		/// </summary>
		public static void SerializeRep(
			BinaryWriter writer,
			Protocol.DumpTableReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			writer.WriteLengthCheckedString(target.DumpString ?? string.Empty);
		}

		/// <summary>
		/// Reads Filter, Flag, TableName and TableKey in that order.
		/// </summary>
		public static RequestBase DeserializeReq(
			BinaryReader reader,
			Protocol.DumpTableReq target
		) {
			target = new Protocol.DumpTableReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			target.TableName = reader.ReadLengthCheckedString();
			target.TableKey = reader.ReadLengthCheckedString();
			return target;
		}
		/// <summary>
		/// Reads Filter, Flag and DumpString.
		/// </summary>
		public static RequestBase DeserializeRep(
			BinaryReader reader,
			Protocol.DumpTableReq target
		) {
			target = new Protocol.DumpTableReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			target.DumpString = reader.ReadLengthCheckedString();
			return target;
		}
		/// <summary>
		/// Copies Flag and DumpString into the request.
		/// </summary>
		public static void MergeRequestReply(
			Protocol.DumpTableReq req,
			Protocol.DumpTableReq rep
		) {
			req.Flag = rep.Flag;
			req.DumpString = rep.DumpString;
		}
		/// <summary>
		/// Call messages have only a full form and no Flag. This one holds nothing but the optional
		/// Filter, so a null Filter encodes as a single false byte.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.ReloadGameOptionsCall target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
		}

		/// <summary>
		/// Reads the optional Filter and returns a new call object.
		/// </summary>
		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.ReloadGameOptionsCall target
		) {
			target = new Protocol.ReloadGameOptionsCall();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			return target;
		}
		/// <summary>
		/// Same layout as the other Filter-only call: one presence byte, plus the string when
		/// Filter is a string.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.ResetDailyMapCall target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
		}

		/// <summary>
		/// Reads the optional Filter only.
		/// </summary>
		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.ResetDailyMapCall target
		) {
			target = new Protocol.ResetDailyMapCall();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			return target;
		}
		/// <summary>
		/// Filter followed by StageNumber, with no Flag.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.ResetChampionRankCall target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			writer.Write(target.StageNumber);
		}

		/// <summary>
		/// Reads Filter and StageNumber.
		/// </summary>
		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.ResetChampionRankCall target
		) {
			target = new Protocol.ResetChampionRankCall();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}

			target.StageNumber = reader.ReadInt32();
			return target;
		}
		/// <summary>
		/// Filter followed by MaxStageNumber, with no Flag.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.ResetChampionRanksCall target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			writer.Write(target.MaxStageNumber);
		}

		/// <summary>
		/// Reads Filter and MaxStageNumber.
		/// </summary>
		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.ResetChampionRanksCall target
		) {
			target = new Protocol.ResetChampionRanksCall();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}

			target.MaxStageNumber = reader.ReadInt32();
			return target;
		}
		/// <summary>
		/// Full form: Filter, Count, SaveToFile, DumpString, Flag.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.DumpGoodMapRankReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			writer.Write(target.Count);
			writer.Write(target.SaveToFile);
			writer.WriteLengthCheckedString(target.DumpString ?? string.Empty);
			writer.Write((uint)target.Flag);
		}

		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.DumpGoodMapRankReq target
		) {
			target = new Protocol.DumpGoodMapRankReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}

			target.Count = reader.ReadInt32();
			target.SaveToFile = reader.ReadBoolean();
			target.DumpString = reader.ReadLengthCheckedString();
			target.Flag = (RequestFlag)reader.ReadUInt32();
			return target;
		}

		/// <summary>
		/// The request sends Count and SaveToFile after Filter and Flag.
		/// </summary>
		public static void SerializeReq(
			BinaryWriter writer,
			Protocol.DumpGoodMapRankReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			writer.Write(target.Count);
			writer.Write(target.SaveToFile);
		}
		/// <summary>
		/// The reply sends DumpString only.
		/// </summary>
		public static void SerializeRep(
			BinaryWriter writer,
			Protocol.DumpGoodMapRankReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			writer.WriteLengthCheckedString(target.DumpString ?? string.Empty);
		}

		/// <summary>
		/// Reads Filter, Flag, Count and SaveToFile.
		/// </summary>
		public static RequestBase DeserializeReq(
			BinaryReader reader,
			Protocol.DumpGoodMapRankReq target
		) {
			target = new Protocol.DumpGoodMapRankReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			target.Count = reader.ReadInt32();
			target.SaveToFile = reader.ReadBoolean();
			return target;
		}
		/// <summary>
		/// Reads Filter, Flag and DumpString.
		/// </summary>
		public static RequestBase DeserializeRep(
			BinaryReader reader,
			Protocol.DumpGoodMapRankReq target
		) {
			target = new Protocol.DumpGoodMapRankReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			target.DumpString = reader.ReadLengthCheckedString();
			return target;
		}
		/// <summary>
		/// Copies Flag and DumpString into the request.
		/// </summary>
		public static void MergeRequestReply(
			Protocol.DumpGoodMapRankReq req,
			Protocol.DumpGoodMapRankReq rep
		) {
			req.Flag = rep.Flag;
			req.DumpString = rep.DumpString;
		}
		/// <summary>
		/// Full form: Filter, Count, then Flag.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.GetRandomMapCountReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			writer.Write(target.Count);
			writer.Write((uint)target.Flag);
		}

		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.GetRandomMapCountReq target
		) {
			target = new Protocol.GetRandomMapCountReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}

			target.Count = reader.ReadInt32();
			target.Flag = (RequestFlag)reader.ReadUInt32();
			return target;
		}

		/// <summary>
		/// The request is only Filter and Flag; Count is reply-only.
		/// </summary>
		public static void SerializeReq(
			BinaryWriter writer,
			Protocol.GetRandomMapCountReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

		}
		/// <summary>
		/// The reply adds Count after Filter and Flag.
		/// </summary>
		public static void SerializeRep(
			BinaryWriter writer,
			Protocol.GetRandomMapCountReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			writer.Write(target.Count);
		}

		/// <summary>
		/// Reads Filter and Flag; Count stays unset.
		/// </summary>
		public static RequestBase DeserializeReq(
			BinaryReader reader,
			Protocol.GetRandomMapCountReq target
		) {
			target = new Protocol.GetRandomMapCountReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			return target;
		}
		/// <summary>
		/// Reads Filter, Flag, then Count as Int32.
		/// </summary>
		public static RequestBase DeserializeRep(
			BinaryReader reader,
			Protocol.GetRandomMapCountReq target
		) {
			target = new Protocol.GetRandomMapCountReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			target.Count = reader.ReadInt32();
			return target;
		}
		/// <summary>
		/// Copies Flag and Count from the reply into the request.
		/// </summary>
		public static void MergeRequestReply(
			Protocol.GetRandomMapCountReq req,
			Protocol.GetRandomMapCountReq rep
		) {
			req.Flag = rep.Flag;
			req.Count = rep.Count;
		}
		/// <summary>
		/// Full form: Filter, StageNumber, Count, optional Ranks list, Flag.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.DumpChampionRankReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			writer.Write(target.StageNumber);
			writer.Write(target.Count);
			bool o_Ranks = target.Ranks != null;
			writer.Write(o_Ranks);
			if (o_Ranks) {
				Serialize(writer, target.Ranks);
			}
			writer.Write((uint)target.Flag);
		}

		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.DumpChampionRankReq target
		) {
			target = new Protocol.DumpChampionRankReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}

			target.StageNumber = reader.ReadInt32();
			target.Count = reader.ReadInt32();
			bool o_Ranks = reader.ReadBoolean();
			if (o_Ranks) {
				target.Ranks = Deserialize(reader, target.Ranks);
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();
			return target;
		}

		/// <summary>
		/// The request sends StageNumber and Count after Filter and Flag.
		/// </summary>
		public static void SerializeReq(
			BinaryWriter writer,
			Protocol.DumpChampionRankReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			writer.Write(target.StageNumber);
			writer.Write(target.Count);
		}
		/// <summary>
		/// The reply sends Ranks behind a presence byte.
		/// </summary>
		public static void SerializeRep(
			BinaryWriter writer,
			Protocol.DumpChampionRankReq target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}
			writer.Write((uint)target.Flag);

			bool o_Ranks = target.Ranks != null;
			writer.Write(o_Ranks);
			if (o_Ranks) {
				Serialize(writer, target.Ranks);
			}
		}

		/// <summary>
		/// Reads Filter, Flag, StageNumber and Count.
		/// </summary>
		public static RequestBase DeserializeReq(
			BinaryReader reader,
			Protocol.DumpChampionRankReq target
		) {
			target = new Protocol.DumpChampionRankReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			target.StageNumber = reader.ReadInt32();
			target.Count = reader.ReadInt32();
			return target;
		}
		/// <summary>
		/// Reads Filter, Flag, then the optional rank list.
		/// </summary>
		public static RequestBase DeserializeRep(
			BinaryReader reader,
			Protocol.DumpChampionRankReq target
		) {
			target = new Protocol.DumpChampionRankReq();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Flag = (RequestFlag)reader.ReadUInt32();

			bool o_Ranks = reader.ReadBoolean();
			if (o_Ranks) {
				target.Ranks = Deserialize(reader, target.Ranks);
			}
			return target;
		}
		/// <summary>
		/// Copies Flag and Ranks into the request, sharing the reply's List instance.
		/// </summary>
		public static void MergeRequestReply(
			Protocol.DumpChampionRankReq req,
			Protocol.DumpChampionRankReq rep
		) {
			req.Flag = rep.Flag;
			req.Ranks = rep.Ranks;
		}
		/// <summary>
		/// Echo has no Flag and no split form: Filter, then Text with null written as empty.
		/// </summary>
		public static void Serialize(
			BinaryWriter writer,
			Protocol.Echo target
		) {
			bool o_filter = target.Filter is string;
			writer.Write(o_filter);
			if (o_filter) {
				writer.Write(target.Filter as string);
			}

			writer.WriteLengthCheckedString(target.Text ?? string.Empty);
		}

		/// <summary>
		/// Reads the optional Filter and then Text, which is always present in the stream.
		/// </summary>
		public static MessageCore Deserialize(
			BinaryReader reader,
			Protocol.Echo target
		) {
			target = new Protocol.Echo();
			bool o_filter = reader.ReadBoolean();
			if (o_filter) {
				target.Filter = reader.ReadString();
			}
			target.Text = reader.ReadLengthCheckedString();
			return target;
		}
	}
}
