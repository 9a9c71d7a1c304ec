/*
 * Static binary codecs for each message type: every Serialize overload writes a message's fields
 * to a BinaryWriter in a fixed order, and the matching Deserialize reads them back in that same
 * order into a newly created object, so each pair must be changed together. Most messages begin
 * with a bool saying whether Filter is a string, followed by the filter text. Reference fields
 * that may be null get their own presence bool, strings without one are written as empty, and
 * lists are an int32 count that is read back through ReadCount. The static type of the second
 * argument picks the overload, so nested lists resolve to the list routines declared here.
 */
using System.Collections.Generic;
using System.IO;

/////////////////////////////
// MessageProtocol.Version //
/////////////////////////////
public partial class DefaultSerializeRoutine : Melvezo.SerializeRoutineBase
{
    /// <summary>
    /// Wire layout is a filter flag, the optional filter, Id, then Hash as four little-endian
    /// bytes. For example, with Filter null and Hash 7, the output is one 0 byte, the Id string,
    /// then 07 00 00 00.
    /// </summary>
    public static void Serialize(BinaryWriter writer, Melvezo.MessageProtocol.Version target)
    {
        // `is string` is false both for null and for any non-string object, so only a string
        // filter is written and anything else travels as absent.
        bool hasFilter = (target.Filter is string);
        writer.Write(hasFilter);
        if (hasFilter)
            writer.Write(target.Filter as string);
        // BinaryWriter rejects a null string, so a null Id is sent as empty and comes back as ""
        // rather than null.
        writer.Write(target.Id ?? string.Empty);
        writer.Write(target.Hash);
    }
    /// <summary>
    /// The incoming target only selects this overload and is replaced at once. Reads must follow
    /// the writer's order exactly, because a single misplaced read shifts every later field.
    /// </summary>
    public static Melvezo.MessageCore Deserialize(BinaryReader reader, Melvezo.MessageProtocol.Version target)
    {
        // The result is returned as MessageCore, so callers get a fresh instance and never the
        // object they passed in.
        target = new Melvezo.MessageProtocol.Version();
        bool hasFilter = reader.ReadBoolean();
        if (hasFilter)
            target.Filter = reader.ReadString();
        target.Id = reader.ReadString();
        target.Hash = reader.ReadInt32();
        return target;
    }
}

/////////////////////////////////////
// MessageProtocol.VersionResponse //
/////////////////////////////////////
public partial class DefaultSerializeRoutine : Melvezo.SerializeRoutineBase
{
    /// <summary>
    /// Layout is the filter flag, the optional filter, then Accepted as a single byte.
    /// </summary>
    public static void Serialize(BinaryWriter writer, Melvezo.MessageProtocol.VersionResponse target)
    {
        bool hasFilter = (target.Filter is string);
        writer.Write(hasFilter);
        if (hasFilter)
            writer.Write(target.Filter as string);
        writer.Write(target.Accepted);
    }
    public static Melvezo.MessageCore Deserialize(BinaryReader reader, Melvezo.MessageProtocol.VersionResponse target)
    {
        target = new Melvezo.MessageProtocol.VersionResponse();
        bool hasFilter = reader.ReadBoolean();
        if (hasFilter)
            target.Filter = reader.ReadString();
        target.Accepted = reader.ReadBoolean();
        return target;
    }
}

/////////////////////////////////
// DevCommandManager.CommandAdded //
/////////////////////////////////////
public partial class DefaultSerializeRoutine : Melvezo.SerializeRoutineBase
{
    /// <summary>
    /// A null list is written as count 0 and reads back as an empty list, so callers that need to
    /// keep null write their own presence flag first, as CommandAdded does.
    /// </summary>
    public static void Serialize(BinaryWriter writer, List<System.Type> target)
    {
        int count = (target == null) ? 0 : target.Count;
        writer.Write(count);
        for (int i = 0; i < count; ++i)
        {
            // Each element goes through SerializeHelper, and that helper's Deserialize counterpart
            // must consume exactly what it writes here.
            System.Type val = target[i];
            { Melvezo.SerializeHelper.Serialize(writer, val); }
        }
    }
    public static List<System.Type> Deserialize(BinaryReader reader, List<System.Type> target)
    {
        // ReadCount is declared in another part of this partial class and throws on a negative
        // count before anything is allocated.
        int count = ReadCount(reader);
        target = new List<System.Type>();
        for (int i = 0; i < count; ++i)
        {
            // val starts as null and is filled through the out parameter of the helper.
            System.Type val = null;
            { Melvezo.SerializeHelper.Deserialize(reader, out val); }
            target.Add(val);
        }
        return target;
    }
}

public partial class DefaultSerializeRoutine : Melvezo.SerializeRoutineBase
{
    /// <summary>
    /// There are no per-element flags, so a null entry is written as empty and reads back as "".
    /// </summary>
    public static void Serialize(BinaryWriter writer, List<string> target)
    {
        int count = (target == null) ? 0 : target.Count;
        writer.Write(count);
        for (int i = 0; i < count; ++i)
        {
            string val = target[i];
            writer.Write(val ?? string.Empty);
        }
    }
    /// <summary>
    /// Shared count reader for the list routines. A negative value such as -1 raises
    /// InvalidDataException instead of being treated as an empty list.
    /// </summary>
    private static int ReadCount(BinaryReader reader)
    {
        int count = reader.ReadInt32();
        if (count < 0)
            throw new InvalidDataException("Negative element count: " + count);
        return count;
    }
    /// <summary>
    /// Reads a plain length-prefixed string per element, matching the writer's lack of per-element
    /// flags.
    /// </summary>
    public static List<string> Deserialize(BinaryReader reader, List<string> target)
    {
        int count = ReadCount(reader);
        target = new List<string>();
        for (int i = 0; i < count; ++i)
        {
            string val = null;
            { val = reader.ReadString(); }
            target.Add(val);
        }
        return target;
    }
}

public partial class DefaultSerializeRoutine : Melvezo.SerializeRoutineBase
{
    /// <summary>
    /// The two lists carry presence flags so that null and empty stay distinct. A null
    /// ArgumentTypes writes false and nothing more, and reads back as null. An empty list writes
    /// true, then count 0, and reads back as an empty list.
    /// </summary>
    public static void Serialize(BinaryWriter writer, Melvezo.DevCommandManager.CommandAdded target)
    {
        bool hasFilter = (target.Filter is string);
        writer.Write(hasFilter);
        if (hasFilter)
            writer.Write(target.Filter as string);
        writer.Write(target.CommandName ?? string.Empty);
        writer.Write(target.Group ?? string.Empty);
        bool hasArgumentTypes = !(target.ArgumentTypes == null);
        writer.Write(hasArgumentTypes);
        // Resolves to the List<System.Type> overload by static type; ArgumentNames below uses the
        // List<string> one.
        if (hasArgumentTypes)
            Serialize(writer, target.ArgumentTypes);
        bool hasArgumentNames = !(target.ArgumentNames == null);
        writer.Write(hasArgumentNames);
        if (hasArgumentNames)
            Serialize(writer, target.ArgumentNames);
    }
    /// <summary>
    /// Field order here mirrors the writer: filter, CommandName, Group, then each list behind its
    /// flag.
    /// </summary>
    public static Melvezo.MessageCore Deserialize(BinaryReader reader, Melvezo.DevCommandManager.CommandAdded target)
    {
        target = new Melvezo.DevCommandManager.CommandAdded();
        bool hasFilter = reader.ReadBoolean();
        if (hasFilter)
            target.Filter = reader.ReadString();
        target.CommandName = reader.ReadString();
        target.Group = reader.ReadString();
        bool hasArgumentTypes = reader.ReadBoolean();
        if (hasArgumentTypes)
            target.ArgumentTypes = Deserialize(reader, target.ArgumentTypes);
        bool hasArgumentNames = reader.ReadBoolean();
        if (hasArgumentNames)
            target.ArgumentNames = Deserialize(reader, target.ArgumentNames);
        return target;
    }
}

////////////////////////////////////
// DevCommandManager.CommandRemoved //
////////////////////////////////////
public partial class DefaultSerializeRoutine : Melvezo.SerializeRoutineBase
{
    /// <summary>
    /// Layout is the filter flag, the optional filter, then CommandName.
    /// </summary>
    public static void Serialize(BinaryWriter writer, Melvezo.DevCommandManager.CommandRemoved target)
    {
        bool hasFilter = (target.Filter is string);
        writer.Write(hasFilter);
        if (hasFilter)
            writer.Write(target.Filter as string);
        writer.Write(target.CommandName ?? string.Empty);
    }
    public static Melvezo.MessageCore Deserialize(BinaryReader reader, Melvezo.DevCommandManager.CommandRemoved target)
    {
        target = new Melvezo.DevCommandManager.CommandRemoved();
        bool hasFilter = reader.ReadBoolean();
        if (hasFilter)
            target.Filter = reader.ReadString();
        target.CommandName = reader.ReadString();
        return target;
    }
}

/////////////////////////////////
// DevCommandManager.RefreshCall //
/////////////////////////////////////
public partial class DefaultSerializeRoutine : Melvezo.SerializeRoutineBase
{
    /// <summary>
    /// Only the filter is sent, so a RefreshCall with no string filter is exactly one 0 byte.
    /// </summary>
    public static void Serialize(BinaryWriter writer, Melvezo.DevCommandManager.RefreshCall target)
    {
        bool hasFilter = (target.Filter is string);
        writer.Write(hasFilter);
        if (hasFilter)
            writer.Write(target.Filter as string);
    }
    public static Melvezo.MessageCore Deserialize(BinaryReader reader, Melvezo.DevCommandManager.RefreshCall target)
    {
        target = new Melvezo.DevCommandManager.RefreshCall();
        bool hasFilter = reader.ReadBoolean();
        if (hasFilter)
            target.Filter = reader.ReadString();
        return target;
    }
}

/////////////////////////////////////////////
// DevCommandManager.ExecuteCommandLineCall //
/////////////////////////////////////////////
public partial class DefaultSerializeRoutine : Melvezo.SerializeRoutineBase
{
    /// <summary>
    /// Layout is the filter flag, the optional filter, then CommandLine.
    /// </summary>
    public static void Serialize(BinaryWriter writer, Melvezo.DevCommandManager.ExecuteCommandLineCall target)
    {
        bool hasFilter = (target.Filter is string);
        writer.Write(hasFilter);
        if (hasFilter)
            writer.Write(target.Filter as string);
        writer.Write(target.CommandLine ?? string.Empty);
    }
    public static Melvezo.MessageCore Deserialize(BinaryReader reader, Melvezo.DevCommandManager.ExecuteCommandLineCall target)
    {
        target = new Melvezo.DevCommandManager.ExecuteCommandLineCall();
        bool hasFilter = reader.ReadBoolean();
        if (hasFilter)
            target.Filter = reader.ReadString();
        target.CommandLine = reader.ReadString();
        return target;
    }
}

/////////////////////////////////
// DevCommandManager.SaveFileCall //
/////////////////////////////////////
public partial class DefaultSerializeRoutine : Melvezo.SerializeRoutineBase
{
    /// <summary>
    /// Data is an int32 length followed by the raw bytes, with no presence flag. A null array and
    /// an empty array both write 0 and read back as null. A 3-byte array writes a count of 3, then
    /// those 3 bytes.
    /// </summary>
    public static void Serialize(BinaryWriter writer, Melvezo.DevCommandManager.SaveFileCall target)
    {
        bool hasFilter = (target.Filter is string);
        writer.Write(hasFilter);
        if (hasFilter)
            writer.Write(target.Filter as string);
        writer.Write(target.Category ?? string.Empty);
        writer.Write(target.Filename ?? string.Empty);
        int count = (target.Data == null) ? 0 : target.Data.Length;
        writer.Write(count);
        if (count > 0)
        writer.Write(target.Data);
    }
    /// <summary>
    /// After the two strings, reads the length and then the bytes, checking the length against the
    /// stream first when possible.
    /// </summary>
    public static Melvezo.MessageCore Deserialize(BinaryReader reader, Melvezo.DevCommandManager.SaveFileCall target)
    {
        target = new Melvezo.DevCommandManager.SaveFileCall();
        bool hasFilter = reader.ReadBoolean();
        if (hasFilter)
            target.Filter = reader.ReadString();
        target.Category = reader.ReadString();
        target.Filename = reader.ReadString();
        int count = reader.ReadInt32();
        // Length and Position are only usable on a seekable stream, so the check runs only there.
        // For example, a count of 100 with 40 bytes left throws EndOfStreamException. On other
        // streams, ReadBytes returns fewer bytes than requested if the stream ends.
        if (count > 0 && reader.BaseStream.CanSeek && count > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new EndOfStreamException("Data length exceeds remaining stream: " + count);
        // A count of zero or less yields null Data without reading anything.
        target.Data = (count > 0) ? reader.ReadBytes(count) : null;
        return target;
    }
}

public partial class DefaultSerializeRoutine : Melvezo.SerializeRoutineBase
{
    /// <summary>
    /// VarList sits behind a presence flag and goes through whichever list overload matches its
    /// declared type.
    /// </summary>
    public static void Serialize(BinaryWriter writer, Melvezo.Watcher.VariablesListed target)
    {
        bool hasFilter = (target.Filter is string);
        writer.Write(hasFilter);
        if (hasFilter)
            writer.Write(target.Filter as string);
        bool hasVarList = !(target.VarList == null);
        writer.Write(hasVarList);
        if (hasVarList)
            Serialize(writer, target.VarList);
    }
    /// <summary>
    /// The same flag order is used on read: the filter, then the VarList presence flag and list.
    /// </summary>
    public static Melvezo.MessageCore Deserialize(BinaryReader reader, Melvezo.Watcher.VariablesListed target)
    {
        target = new Melvezo.Watcher.VariablesListed();
        bool hasFilter = reader.ReadBoolean();
        if (hasFilter)
            target.Filter = reader.ReadString();
        bool hasVarList = reader.ReadBoolean();
        if (hasVarList)
            target.VarList = Deserialize(reader, target.VarList);
        return target;
    }
}

//////////////////////////////
// Watcher.VariableEdited //
//////////////////////////////
public partial class DefaultSerializeRoutine : Melvezo.SerializeRoutineBase
{
    /// <summary>
    /// Layout is the filter flag, the optional filter, then SerializedVariable, with null sent as
    /// empty.
    /// </summary>
    public static void Serialize(BinaryWriter writer, Melvezo.Watcher.VariableEdited target)
    {
        bool hasFilter = (target.Filter is string);
        writer.Write(hasFilter);
        if (hasFilter)
            writer.Write(target.Filter as string);
        writer.Write(target.SerializedVariable ?? string.Empty);
    }
    public static Melvezo.MessageCore Deserialize(BinaryReader reader, Melvezo.Watcher.VariableEdited target)
    {
        target = new Melvezo.Watcher.VariableEdited();
        bool hasFilter = reader.ReadBoolean();
        if (hasFilter)
            target.Filter = reader.ReadString();
        target.SerializedVariable = reader.ReadString();
        return target;
    }
}

///////////////////////////////
// Watcher.ExecuteCommandLine //
///////////////////////////////
public partial class DefaultSerializeRoutine : Melvezo.SerializeRoutineBase
{
    /// <summary>
    /// Layout is the filter flag, the optional filter, then Command.
    /// </summary>
    public static void Serialize(BinaryWriter writer, Melvezo.Watcher.ExecuteCommandLine target)
    {
        bool hasFilter = (target.Filter is string);
        writer.Write(hasFilter);
        if (hasFilter)
            writer.Write(target.Filter as string);
        writer.Write(target.Command ?? string.Empty);
    }
    public static Melvezo.MessageCore Deserialize(BinaryReader reader, Melvezo.Watcher.ExecuteCommandLine target)
    {
        target = new Melvezo.Watcher.ExecuteCommandLine();
        bool hasFilter = reader.ReadBoolean();
        if (hasFilter)
            target.Filter = reader.ReadString();
        target.Command = reader.ReadString();
        return target;
    }
}

//////////////////////////////////////
// ReportVariable.Serialized //
////////////////////////////////////////
public partial class DefaultSerializeRoutine : Melvezo.SerializeRoutineBase
{
    /// <summary>
    /// There is no filter flag, and all six fields are written whatever Type holds. The fixed part
    /// is 13 bytes (Type 4, bool 1, int 4, float 4) plus the two strings.
    /// </summary>
    public static void Serialize(BinaryWriter writer, Melvezo.ReportVariable.Serialized target)
    {
        writer.Write(target.FullName ?? string.Empty);
        // The enum is written as an int32. The reader casts it back without a range check, so an
        // unknown number becomes an unnamed enum value.
        writer.Write((int)target.Type);
        writer.Write(target.BoolValue);
        writer.Write(target.IntValue);
        writer.Write(target.FloatValue);
        writer.Write(target.StringValue ?? string.Empty);
    }
    public static Melvezo.ReportVariable.Serialized Deserialize(BinaryReader reader, Melvezo.ReportVariable.Serialized target)
    {
        // Object-initializer assignments run in textual order, so the reads happen in the same
        // order the writer used. Reordering these lines changes the wire format.
        return new Melvezo.ReportVariable.Serialized
        {
            FullName = reader.ReadString(),
            Type = (Melvezo.ReportVariable.VarType)reader.ReadInt32(),
            BoolValue = reader.ReadBoolean(),
            IntValue = reader.ReadInt32(),
            FloatValue = reader.ReadSingle(),
            StringValue = reader.ReadString(),
        };
    }
}

public partial class DefaultSerializeRoutine : Melvezo.SerializeRoutineBase
{
    /// <summary>
    /// Each element has its own presence bool, so null entries survive. For example, [a, null]
    /// writes count 2, true plus a's fields, then false.
    /// </summary>
    public static void Serialize(BinaryWriter writer, List<Melvezo.ReportVariable.Serialized> target)
    {
        int count = (target == null) ? 0 : target.Count;
        writer.Write(count);
        for (int i = 0; i < count; ++i)
        {
            Melvezo.ReportVariable.Serialized val = target[i];
            { bool hasValue = !(val == null); writer.Write(hasValue); if (hasValue) Serialize(writer, val); }
        }
    }
    public static List<Melvezo.ReportVariable.Serialized> Deserialize(BinaryReader reader, List<Melvezo.ReportVariable.Serialized> target)
    {
        int count = ReadCount(reader);
        target = new List<Melvezo.ReportVariable.Serialized>();
        for (int i = 0; i < count; ++i)
        {
            Melvezo.ReportVariable.Serialized val = null;
            { bool hasValue = reader.ReadBoolean(); if (hasValue) val = Deserialize(reader, val); }
            target.Add(val);
        }
        return target;
    }
}

///////////////////////////
// Watcher.Reporting //
///////////////////////////
public partial class DefaultSerializeRoutine : Melvezo.SerializeRoutineBase
{
    /// <summary>
    /// Layout is the filter flag, the optional filter, FrameNumber as int32, then the flagged
    /// Variables list.
    /// </summary>
    public static void Serialize(BinaryWriter writer, Melvezo.Watcher.Reporting target)
    {
        bool hasFilter = (target.Filter is string);
        writer.Write(hasFilter);
        if (hasFilter)
            writer.Write(target.Filter as string);
        writer.Write(target.FrameNumber);
        bool hasVariables = !(target.Variables == null);
        writer.Write(hasVariables);
        if (hasVariables)
            Serialize(writer, target.Variables);
    }
    /// <summary>
    /// Variables is read through the List&lt;Melvezo.ReportVariable.Serialized&gt; overload, which
    /// handles the per-element flags.
    /// </summary>
    public static Melvezo.MessageCore Deserialize(BinaryReader reader, Melvezo.Watcher.Reporting target)
    {
        target = new Melvezo.Watcher.Reporting();
        bool hasFilter = reader.ReadBoolean();
        if (hasFilter)
            target.Filter = reader.ReadString();
        target.FrameNumber = reader.ReadInt32();
        bool hasVariables = reader.ReadBoolean();
        if (hasVariables)
            target.Variables = Deserialize(reader, target.Variables);
        return target;
    }
}

/////////////////////////////
// MessageLogOutput.Log //
/////////////////////////////
public partial class DefaultSerializeRoutine : Melvezo.SerializeRoutineBase
{
    /// <summary>
    /// Source and Level are sent as int32 values, followed by three strings with null written as
    /// empty.
    /// </summary>
    public static void Serialize(BinaryWriter writer, Melvezo.MessageLogOutput.Log target)
    {
        bool hasFilter = (target.Filter is string);
        writer.Write(hasFilter);
        if (hasFilter)
            writer.Write(target.Filter as string);
        writer.Write((int)target.Source);
        writer.Write((int)target.Level);
        writer.Write(target.Channel ?? string.Empty);
        writer.Write(target.Message ?? string.Empty);
        writer.Write(target.StackTrace ?? string.Empty);
    }
    public static Melvezo.MessageCore Deserialize(BinaryReader reader, Melvezo.MessageLogOutput.Log target)
    {
        target = new Melvezo.MessageLogOutput.Log();
        bool hasFilter = reader.ReadBoolean();
        if (hasFilter)
            target.Filter = reader.ReadString();
        // The cast back to the enum accepts any int32, including values that have no named member.
        target.Source = (Melvezo.LogSource)reader.ReadInt32();
        target.Level = (Melvezo.LogLevel)reader.ReadInt32();
        target.Channel = reader.ReadString();
        target.Message = reader.ReadString();
        target.StackTrace = reader.ReadString();
        return target;
    }
}

///////////////////////////////////
// MessageLogOutput.Exception //
///////////////////////////////////
public partial class DefaultSerializeRoutine : Melvezo.SerializeRoutineBase
{
    /// <summary>
    /// Same layout as Log but without Level, so the two types cannot read each other's bytes.
    /// </summary>
    public static void Serialize(BinaryWriter writer, Melvezo.MessageLogOutput.Exception target)
    {
        bool hasFilter = (target.Filter is string);
        writer.Write(hasFilter);
        if (hasFilter)
            writer.Write(target.Filter as string);
        writer.Write((int)target.Source);
        writer.Write(target.Channel ?? string.Empty);
        writer.Write(target.Message ?? string.Empty);
        writer.Write(target.StackTrace ?? string.Empty);
    }
    public static Melvezo.MessageCore Deserialize(BinaryReader reader, Melvezo.MessageLogOutput.Exception target)
    {
        target = new Melvezo.MessageLogOutput.Exception();
        bool hasFilter = reader.ReadBoolean();
        if (hasFilter)
            target.Filter = reader.ReadString();
        target.Source = (Melvezo.LogSource)reader.ReadInt32();
        target.Channel = reader.ReadString();
        target.Message = reader.ReadString();
        target.StackTrace = reader.ReadString();
        return target;
    }
}

/////////////////////////////
// SelvirenDevModule.Request01 //
/////////////////////////////
public partial class DefaultSerializeRoutine : Melvezo.SerializeRoutineBase
{
    /// <summary>
    /// Writes the same bytes as SerializeReq below: the filter, StringValue, then IntValue.
    /// </summary>
    public static void Serialize(BinaryWriter writer, SelvirenDevModule.Request01 target)
    {
        bool hasFilter = (target.Filter is string);
        writer.Write(hasFilter);
        if (hasFilter)
            writer.Write(target.Filter as string);
        writer.Write(target.StringValue ?? string.Empty);
        writer.Write(target.IntValue);
    }
    public static Melvezo.MessageCore Deserialize(BinaryReader reader, SelvirenDevModule.Request01 target)
    {
        target = new SelvirenDevModule.Request01();
        bool hasFilter = reader.ReadBoolean();
        if (hasFilter)
            target.Filter = reader.ReadString();
        target.StringValue = reader.ReadString();
        target.IntValue = reader.ReadInt32();
        return target;
    }
}

/////////////////////////////
// SelvirenDevModule.Request01 //
/////////////////////////////
public partial class DefaultSerializeRoutine : Melvezo.SerializeRoutineBase
{
    /// <summary>
    /// The request form carries the filter, StringValue and IntValue.
    /// </summary>
    public static void SerializeReq(BinaryWriter writer, SelvirenDevModule.Request01 target)
    {
        bool hasFilter = (target.Filter is string);
        writer.Write(hasFilter);
        if (hasFilter)
            writer.Write(target.Filter as string);
        writer.Write(target.StringValue ?? string.Empty);
        writer.Write(target.IntValue);
    }
    /// <summary>
    /// The reply form carries only the filter. StringValue and IntValue are not sent back.
    /// </summary>
    public static void SerializeRep(BinaryWriter writer, SelvirenDevModule.Request01 target)
    {
        bool hasFilter = (target.Filter is string);
        writer.Write(hasFilter);
        if (hasFilter)
            writer.Write(target.Filter as string);
    }
    /// <summary>
    /// Returns the request as RequestBase, reading fields in SerializeReq's order.
    /// </summary>
    public static Melvezo.RequestBase DeserializeReq(BinaryReader reader, SelvirenDevModule.Request01 target)
    {
        target = new SelvirenDevModule.Request01();
        bool hasFilter = reader.ReadBoolean();
        if (hasFilter)
            target.Filter = reader.ReadString();
        target.StringValue = reader.ReadString();
        target.IntValue = reader.ReadInt32();
        return target;
    }
    /// <summary>
    /// Returns a new Request01 on which only Filter is set from the stream; the other fields keep
    /// their defaults.
    /// </summary>
    public static Melvezo.RequestBase DeserializeRep(BinaryReader reader, SelvirenDevModule.Request01 target)
    {
        target = new SelvirenDevModule.Request01();
        bool hasFilter = reader.ReadBoolean();
        if (hasFilter)
            target.Filter = reader.ReadString();
        return target;
    }
    /// <summary>
    /// The body is empty, so a call leaves both req and rep unchanged.
    /// </summary>
    public static void MergeRequestReply(SelvirenDevModule.Request01 req, SelvirenDevModule.Request01 rep)
    {
    }
}
