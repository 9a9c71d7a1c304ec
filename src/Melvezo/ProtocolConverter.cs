/*
 * Lets Json.NET write and read small geometry value types as flat JSON objects of named fields.
 * The types are integer points and rectangles, float rectangles, and Unity vectors and
 * quaternions. Each converter claims only its exact type, and WriteJson writes the fields in a
 * fixed order. ReadJson walks the token stream with paired Read calls, skips over the property
 * names, and so relies on that same order. The reader boxes integer tokens as Int64 and float
 * tokens as Double, so each value is unboxed to that type before it is narrowed. The converters
 * share no state.
 */
using System;
using Newtonsoft.Json;

namespace Melvezo
{
    /// <summary>
    /// Serializes PointI as an object with integer x and y, for example {"x":3,"y":-2}.
    /// </summary>
    public class PointIJsonConverter : JsonConverter
    {
        //----------------------------------------------------------
        public PointIJsonConverter() { }

        //----------------------------------------------------------
        public override bool CanConvert(System.Type type)
        {
            return type == typeof(PointI);
        }
        //----------------------------------------------------------
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The unboxing cast needs a boxed PointI, which CanConvert secures when Json.NET picks
            // this converter by type.
            PointI val = (PointI)value;

            writer.WriteStartObject();

            writer.WritePropertyName("x");
            writer.WriteValue(val.x);

            writer.WritePropertyName("y");
            writer.WriteValue(val.y);

            writer.WriteEndObject();
        }
        //----------------------------------------------------------
        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Entered with the reader on StartObject. PointI.Zero is only a seed, since both
            // fields are overwritten below.
            PointI val = PointI.Zero;

            // The first Read lands on the "x" property name and the second on its value. The name
            // is never checked, so the fields must arrive in the order WriteJson writes them, and
            // extra or reordered properties are misread.
            reader.Read();
            reader.Read();
            // Json.NET reports integer tokens as boxed Int64, so the value is unboxed as long and
            // then narrowed to int. A float token such as 1.5 is a boxed Double, and this unboxing
            // throws InvalidCastException.
            val.x = (System.Int32)(System.Int64)reader.Value;

            reader.Read();
            reader.Read();
            val.y = (System.Int32)(System.Int64)reader.Value;

            // Leaves the reader on EndObject, the last token of this value, which is where
            // Json.NET expects a converter to stop. Without this read, the caller would take the
            // closing brace as its next token.
            reader.Read();

            return val;
        }
        //----------------------------------------------------------
    }
}

namespace Melvezo
{
    /// <summary>
    /// Serializes a Unity Quaternion as an object with float fields written and read in x, y, z, w
    /// order.
    /// </summary>
    public class QuaternionJsonConverter : JsonConverter
    {
        //----------------------------------------------------------
        public QuaternionJsonConverter() { }

        //----------------------------------------------------------
        public override bool CanConvert(System.Type type)
        {
            return type == typeof(UnityEngine.Quaternion);
        }
        //----------------------------------------------------------
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            UnityEngine.Quaternion val = (UnityEngine.Quaternion)value;

            writer.WriteStartObject();

            writer.WritePropertyName("x");
            writer.WriteValue(val.x);

            writer.WritePropertyName("y");
            writer.WriteValue(val.y);

            writer.WritePropertyName("z");
            writer.WriteValue(val.z);

            writer.WritePropertyName("w");
            writer.WriteValue(val.w);

            writer.WriteEndObject();
        }
        //----------------------------------------------------------
        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Starts from the default struct; all four components are replaced below.
            UnityEngine.Quaternion val = new UnityEngine.Quaternion();

            reader.Read();
            reader.Read();
            // Float tokens arrive as boxed Double and are narrowed to float. WriteJson writes a
            // float such as 1f as 1.0, so written quaternions read back. A hand-written integer
            // such as 1 would arrive as Int64, and this cast would throw.
            val.x = (System.Single)(System.Double)reader.Value;

            reader.Read();
            reader.Read();
            val.y = (System.Single)(System.Double)reader.Value;

            reader.Read();
            reader.Read();
            val.z = (System.Single)(System.Double)reader.Value;

            reader.Read();
            reader.Read();
            val.w = (System.Single)(System.Double)reader.Value;

            // After four name/value pairs, this read puts the reader on EndObject.
            reader.Read();

            return val;
        }
        //----------------------------------------------------------
    }
}

namespace Melvezo
{
    /// <summary>
    /// Serializes RectF as an object with float left, top, right and bottom. The edges are neither
    /// ordered nor validated, so any four values round-trip as written.
    /// </summary>
    public class RectFJsonConverter : JsonConverter
    {
        //----------------------------------------------------------
        public RectFJsonConverter() { }

        //----------------------------------------------------------
        public override bool CanConvert(System.Type type)
        {
            return type == typeof(RectF);
        }
        //----------------------------------------------------------
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            RectF val = (RectF)value;

            writer.WriteStartObject();

            writer.WritePropertyName("left");
            writer.WriteValue(val.left);

            writer.WritePropertyName("top");
            writer.WriteValue(val.top);

            writer.WritePropertyName("right");
            writer.WriteValue(val.right);

            writer.WritePropertyName("bottom");
            writer.WriteValue(val.bottom);

            writer.WriteEndObject();
        }
        //----------------------------------------------------------
        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            // ZeroRect is only a seed. All four edges are overwritten in left, top, right, bottom
            // order, the same order WriteJson uses.
            RectF val = RectF.ZeroRect;

            reader.Read();
            reader.Read();
            // Same Double-to-float rule as the quaternion reader: each edge must be a float token.
            val.left = (System.Single)(System.Double)reader.Value;

            reader.Read();
            reader.Read();
            val.top = (System.Single)(System.Double)reader.Value;

            reader.Read();
            reader.Read();
            val.right = (System.Single)(System.Double)reader.Value;

            reader.Read();
            reader.Read();
            val.bottom = (System.Single)(System.Double)reader.Value;

            // Consumes EndObject so the reader ends on the last token of this rectangle.
            reader.Read();

            return val;
        }
        //----------------------------------------------------------
    }
}

namespace Melvezo
{
    /// <summary>
    /// Integer counterpart of the RectF converter, with the same four edge names and order.
    /// </summary>
    public class RectIJsonConverter : JsonConverter
    {
        //----------------------------------------------------------
        public RectIJsonConverter() { }

        //----------------------------------------------------------
        public override bool CanConvert(System.Type type)
        {
            return type == typeof(RectI);
        }
        //----------------------------------------------------------
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            RectI val = (RectI)value;

            writer.WriteStartObject();

            writer.WritePropertyName("left");
            writer.WriteValue(val.left);

            writer.WritePropertyName("top");
            writer.WriteValue(val.top);

            writer.WritePropertyName("right");
            writer.WriteValue(val.right);

            writer.WritePropertyName("bottom");
            writer.WriteValue(val.bottom);

            writer.WriteEndObject();
        }
        //----------------------------------------------------------
        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Seed value only; every edge is read below.
            RectI val = RectI.ZeroRect;

            reader.Read();
            reader.Read();
            // Int64 is narrowed to Int32. In an unchecked context, a value outside the Int32 range
            // keeps only its low 32 bits instead of failing.
            val.left = (System.Int32)(System.Int64)reader.Value;

            reader.Read();
            reader.Read();
            val.top = (System.Int32)(System.Int64)reader.Value;

            reader.Read();
            reader.Read();
            val.right = (System.Int32)(System.Int64)reader.Value;

            reader.Read();
            reader.Read();
            val.bottom = (System.Int32)(System.Int64)reader.Value;

            // Leaves the reader on EndObject for the caller.
            reader.Read();

            return val;
        }
        //----------------------------------------------------------
    }
}

namespace Melvezo
{
    /// <summary>
    /// Serializes a Unity Vector2 as an object with float x and y.
    /// </summary>
    public class Vector2JsonConverter : JsonConverter
    {
        //----------------------------------------------------------
        public Vector2JsonConverter() { }

        //----------------------------------------------------------
        public override bool CanConvert(System.Type type)
        {
            return type == typeof(UnityEngine.Vector2);
        }
        //----------------------------------------------------------
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            UnityEngine.Vector2 val = (UnityEngine.Vector2)value;

            writer.WriteStartObject();

            writer.WritePropertyName("x");
            writer.WriteValue(val.x);

            writer.WritePropertyName("y");
            writer.WriteValue(val.y);

            writer.WriteEndObject();
        }
        //----------------------------------------------------------
        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Default struct; both components are overwritten by the reads below.
            UnityEngine.Vector2 val = new UnityEngine.Vector2();

            reader.Read();
            reader.Read();
            // Each pair of reads skips the property name and lands on a float token, which is
            // unboxed as Double.
            val.x = (System.Single)(System.Double)reader.Value;

            reader.Read();
            reader.Read();
            val.y = (System.Single)(System.Double)reader.Value;

            // Ends on EndObject, as Json.NET requires of a converter.
            reader.Read();

            return val;
        }
        //----------------------------------------------------------
    }
}

namespace Melvezo
{
    /// <summary>
    /// Serializes a Unity Vector3 as an object with float x, y and z in that fixed order.
    /// </summary>
    public class Vector3JsonConverter : JsonConverter
    {
        //----------------------------------------------------------
        public Vector3JsonConverter() { }

        //----------------------------------------------------------
        public override bool CanConvert(System.Type type)
        {
            return type == typeof(UnityEngine.Vector3);
        }
        //----------------------------------------------------------
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            UnityEngine.Vector3 val = (UnityEngine.Vector3)value;

            writer.WriteStartObject();

            writer.WritePropertyName("x");
            writer.WriteValue(val.x);

            writer.WritePropertyName("y");
            writer.WriteValue(val.y);

            writer.WritePropertyName("z");
            writer.WriteValue(val.z);

            writer.WriteEndObject();
        }
        //----------------------------------------------------------
        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Default struct; each component comes from the next name/value pair in the order x,
            // y, z.
            UnityEngine.Vector3 val = new UnityEngine.Vector3();

            reader.Read();
            reader.Read();
            val.x = (System.Single)(System.Double)reader.Value;

            reader.Read();
            reader.Read();
            val.y = (System.Single)(System.Double)reader.Value;

            reader.Read();
            reader.Read();
            val.z = (System.Single)(System.Double)reader.Value;

            // Third value read; this read moves onto EndObject.
            reader.Read();

            return val;
        }
        //----------------------------------------------------------
    }
}

namespace Melvezo
{
    /// <summary>
    /// Serializes a Unity Vector4 as an object with float x, y, z and w, matching the quaternion
    /// layout.
    /// </summary>
    public class Vector4JsonConverter : JsonConverter
    {
        //----------------------------------------------------------
        public Vector4JsonConverter() { }

        //----------------------------------------------------------
        public override bool CanConvert(System.Type type)
        {
            return type == typeof(UnityEngine.Vector4);
        }
        //----------------------------------------------------------
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            UnityEngine.Vector4 val = (UnityEngine.Vector4)value;

            writer.WriteStartObject();

            writer.WritePropertyName("x");
            writer.WriteValue(val.x);

            writer.WritePropertyName("y");
            writer.WriteValue(val.y);

            writer.WritePropertyName("z");
            writer.WriteValue(val.z);

            writer.WritePropertyName("w");
            writer.WriteValue(val.w);

            writer.WriteEndObject();
        }
        //----------------------------------------------------------
        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Default struct; four name/value pairs follow, in the order WriteJson writes them.
            UnityEngine.Vector4 val = new UnityEngine.Vector4();

            reader.Read();
            reader.Read();
            val.x = (System.Single)(System.Double)reader.Value;

            reader.Read();
            reader.Read();
            val.y = (System.Single)(System.Double)reader.Value;

            reader.Read();
            reader.Read();
            val.z = (System.Single)(System.Double)reader.Value;

            reader.Read();
            reader.Read();
            val.w = (System.Single)(System.Double)reader.Value;

            // Ends on EndObject so the serializer resumes after this vector.
            reader.Read();

            return val;
        }
        //----------------------------------------------------------
    }
}
