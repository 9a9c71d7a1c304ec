using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Melvezo {
	/// <summary>
	/// LocalStorage in a JSON file at Application.persistentDataPath/SavePath. The file is
	/// {"Version": SaveVersion, "Data": ...}, where Data is written by Serialize. On load the
	/// version is put in LoadedVersion, Deserialize reads Data with the reader on its first token
	/// (the sequential helpers of JsonReaderExtMethod), then Validate runs.
	/// </summary>
	public abstract class LocalJsonStorage : LocalStorage {
		public abstract string SavePath { get; }
		public abstract int SaveVersion { get; }

		protected bool UseIndentedFormat = false;
		protected int LoadedVersion = 0;

		public string FullPath {
			get { return Path.Combine(Application.persistentDataPath, SavePath); }
		}

		protected abstract void Serialize(JsonTextWriter w);
		protected abstract void Deserialize(JsonTextReader r);

		protected virtual void Validate() {
		}

		public override bool Load() {
			string path = FullPath;
			if (!File.Exists(path))
				return false;
			try {
				using (var sr = new StreamReader(path))
				using (var r = new JsonTextReader(sr)) {
					r.Read();
					r.ReadStartObject();
					r.ReadProperty("Version", out LoadedVersion, 0);
					if (!r.ScanProperty("Data"))
						return false;
					Deserialize(r);
				}
				Validate();
				return true;
			} catch (Exception e) {
				Debug.LogWarning("LocalJsonStorage.Load(): Can't read " + path + ": " + e.Message);
				return false;
			}
		}

		/// <summary>
		/// Writes to a temporary file first and then replaces the old file, so an interrupted save
		/// leaves the previous one intact.
		/// </summary>
		public override void Save() {
			string path = FullPath;
			string tmpPath = path + ".tmp";
			try {
				PathEx.AssurePath(path);
				using (var sw = new StreamWriter(tmpPath))
				using (var w = new JsonTextWriter(sw)) {
					w.Formatting = UseIndentedFormat ? Formatting.Indented : Formatting.None;
					w.WriteStartObject();
					w.WriteProperty("Version", SaveVersion);
					w.WritePropertyName("Data");
					Serialize(w);
					w.WriteEndObject();
				}
				if (File.Exists(path))
					File.Replace(tmpPath, path, null);
				else
					File.Move(tmpPath, path);
				LoadedVersion = SaveVersion;
			} catch (Exception e) {
				Debug.LogError("LocalJsonStorage.Save(): Can't write " + path + ": " + e.Message);
			}
		}
	}
}
