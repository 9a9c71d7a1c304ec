/*
 * Holds string settings in one key-to-value dictionary, filled from a Unity ConfigAsset, from the
 * build asset under Resources, or from a text file of key=value lines, and read back as string,
 * bool, int or float. The Load methods and MergeTo decide per key whether an existing value is
 * kept or replaced. Typed getters without a default throw when the key is missing, while those
 * with a default fall back to it. ApplyToDevVariable pushes keys that contain a dot to
 * GameSystem.Watcher.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Melvezo
{
	public class Config
	{
		/// <summary>
		/// Concatenation of two constants, so it is fixed at compile time. For example, it resolves
		/// to "Assets/Resources/Melvezo/BuildConfig.asset".
		/// </summary>
		public const string		BUILD_CONFIG_PATH			=	"Assets/Resources/" + BUILD_CONFIG_RESOURCE_PATH + ".asset";
		/// <summary>
		/// Path without extension, relative to a Resources folder, as Resources.Load expects.
		/// </summary>
		public const string		BUILD_CONFIG_RESOURCE_PATH	=	"Melvezo/BuildConfig";

		public Dictionary<string, string>			KeyValues				=	new Dictionary<string, string>();


		public Config()
		{
		}


		public void Add(string key, string value)
		{
			KeyValues.Add(key, value);
		}

		public bool Rename(string key, string newKey)
		{
			return KeyValues.Rename(key, newKey);
		}

		public bool Remove(string key)
		{
			return KeyValues.Remove(key);
		}

		public bool Contain(string key)
		{
			return KeyValues.ContainsKey(key);
		}

		public bool IsBool(string key)
		{
			return KeyValues.GetOrDefault(key).IsBoolString();
		}

		public string Get(string key)
		{
			return KeyValues.GetOrDefault(key);
		}

		public bool Set(string key, string value)
		{
			return	KeyValues.AddOrUpdate(key, value);
		}

		public bool GetBool(string key)
		{
			string	str		=	KeyValues.GetOrDefault(key);
			// GetOrDefault giving null is read as a missing key here. A key stored with an empty
			// value would pass this check.
			if (str == null)
				throw new Exception("No Such Key: " + key);

			return str.IsBoolTrueString();
		}

		public int GetInt(string key)
		{
			string	str		=	KeyValues.GetOrDefault(key);
			if (str == null)
				throw new Exception("No Such Key: " + key);

			return int.Parse(str);
		}

		public float GetFloat(string key)
		{
			string	str		=	KeyValues.GetOrDefault(key);
			if (str == null)
				throw new Exception("No Such Key: " + key);

			return float.Parse(str);
		}

		public bool GetBool(string key, bool defaultValue)
		{
			string	str		=	KeyValues.GetOrDefault(key);
			// A missing key yields the default. Any stored value other than exactly "True" or
			// "true" yields false, including "TRUE" and "1".
			if (str == null)
				return defaultValue;

			return str == "True" || str == "true";
		}

		public int GetInt(string key, int defaultValue)
		{
			string	str		=	KeyValues.GetOrDefault(key);
			if (str == null)
				return defaultValue;

			// A present but non-numeric value still throws FormatException; the default only
			// covers a missing key.
			return int.Parse(str);
		}

		public float GetFloat(string key, float defaultValue)
		{
			string	str		=	KeyValues.GetOrDefault(key);
			if (str == null)
				return defaultValue;

			return float.Parse(str);
		}

		/// <summary>
		/// Copies this config's pairs into the target. With overwrite false, keys the target
		/// already has keep their values.
		/// </summary>
		public void MergeTo(Config config, bool overwrite = true)
		{
			foreach (KeyValuePair<string, string> pair in KeyValues)
			{
				if (overwrite)
					config.KeyValues.AddOrUpdate(pair.Key, pair.Value);
				else if (!config.KeyValues.ContainsKey(pair.Key))
					config.KeyValues.Add(pair.Key, pair.Value);
			}
		}

		public void Load(ConfigAsset asset, bool overwrite = false)
		{
			for (int i = 0; i < asset.KeyValues.Count; ++i)
			{
				ConfigAsset.KeyValue pair	=	asset.KeyValues[i];
				// An entry flagged Overload replaces an existing value even when overwrite is
				// false. Other entries are only added if the key is absent.
				if (overwrite || pair.Overload)
					KeyValues.AddOrUpdate(pair.Key, pair.Value);
				else
					KeyValues.TryAdd(pair.Key, pair.Value);
			}
		}

		public void Clear()
		{
			KeyValues.Clear();
		}

		public void Dump()
		{
			StringBuilder	builder		=	new StringBuilder();
			builder.AppendLine(GetType().Name + ".Dump():");
			foreach (KeyValuePair<string, string> pair in KeyValues)
				builder.AppendLine(pair.Key + " / " + pair.Value);

			Debug.Log(builder.ToString());
		}

		public bool SetBool(string key, bool value)
		{
			// Writes the same "True"/"False" spelling that the two-argument GetBool accepts.
			return KeyValues.AddOrUpdate(key, value? "True" : "False");
		}

		public bool ToggleBool(string key)
		{
			// Throws for a missing key, because GetBool without a default does.
			bool	value	=	!GetBool(key);
			KeyValues.AddOrUpdate(key, value? "True" : "False");
			return	value;
		}

		public bool ToggleBool(string key, bool defaultValue)
		{
			bool	value	=	!GetBool(key, defaultValue);
			KeyValues.AddOrUpdate(key, value? "True" : "False");
			return	value;
		}

		public void ApplyToDevVariable()
		{
			foreach (KeyValuePair<string, string> pair in KeyValues)
			{
				string			key		=	pair.Key;
				// Only dotted keys, such as "Player.Speed", are forwarded. Undotted keys stay
				// local to the config.
				if (key.IndexOf('.') < 0)
					continue;

				GameSystem.Watcher.EditVariable(key, pair.Value);
			}
		}

		public void LoadBuiltInConfig()
		{

		}

		public void LoadBuildConfig()
		{
			ConfigAsset			buildConfig		=	Resources.Load<ConfigAsset>(BUILD_CONFIG_RESOURCE_PATH);
			// No build asset is not an error; the config is left unchanged.
			if (buildConfig == null)
				return;

			// overwrite is false, so values already set win unless the asset entry is flagged
			// Overload.
			Load(buildConfig, false);
		}

		public bool LoadFileConfig(string path, bool overwrite = true)
		{
			// The path is resolved against the parent of Application.dataPath, the project folder
			// when run in the editor.
			path				=	UnityPath.PlatformCombine(Application.dataPath + "/..", path);

			string[]			lines		=	Melvezo.FileEx.ReadAllLines(path);
			// Only a missing file makes this return false. Bad lines are logged and skipped.
			if (lines == null)
			{
				Debug.LogError("Config.LoadFileConfig(): No file found: " + path);
				return	false;
			}

			for (int i = 0; i < lines.Length; ++i)
			{
				string		line	=	lines[i];

				// skip blank string
				if (line.IsNullOrEmpty())
					continue;
				
				// skip comment behavior
				if (line[0] == '#')
					continue;

				int		splitPos	=	line.IndexOf('=');
				// Rejects lines with no '=' (-1) and lines starting with '=' (0), which would have
				// an empty key.
				if (splitPos <= 0)
				{
					// i is zero-based, so it is one less than the line number an editor shows.
					Debug.LogError("Config.LoadFileConfig(): Invalid Line: " + i + " / " + line);
					continue;
				}

				string		key, value;
				// Splits around the first '=', so for "speed = 3.5" splitPos is 6, and after
				// trimming the key is "speed" and the value is "3.5". Any later '=' stays in the
				// value.
				line.Slice(splitPos, out key, out value);
				key			=	key.Trim();
				value		=	value.Trim();

				// A line such as "speed =" has an empty value after trimming and is rejected
				// rather than stored.
				if (key.IsNullOrEmpty() || value.IsNullOrEmpty())
				{
					Debug.LogError("Config.LoadFileConfig(): Invalid Line: " + i + " / " + line);
					continue;
				}

				if (overwrite)
					KeyValues.AddOrUpdate(key, value);
				else
					KeyValues.TryAdd(key, value);
			}

			return	true;
		}


		/// <summary>
		/// The getter returns whatever GetOrDefault gives for a missing key. The setter adds or
		/// replaces the value.
		/// </summary>
		public string this[string key]
		{
			get
			{
				return	KeyValues.GetOrDefault(key);
			}
			set
			{
				KeyValues.AddOrUpdate(key, value);
			}
		}
	}

}
