using Newtonsoft.Json;

namespace Melvezo {
	/// <summary>
	/// The framework's JSON settings: engine vectors, quaternions, PointI and the rectangles go
	/// through the converters of ProtocolConverter.cs.
	/// </summary>
	public static class MelvezoJsonSerializer {
		public static JsonSerializer Create() {
			var serializer = new JsonSerializer();
			serializer.Converters.Add(new PointIJsonConverter());
			serializer.Converters.Add(new RectIJsonConverter());
			serializer.Converters.Add(new RectFJsonConverter());
			serializer.Converters.Add(new Vector2JsonConverter());
			serializer.Converters.Add(new Vector3JsonConverter());
			serializer.Converters.Add(new Vector4JsonConverter());
			serializer.Converters.Add(new QuaternionJsonConverter());
			return serializer;
		}
	}
}
