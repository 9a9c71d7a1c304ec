/*
 * Loads text and binary data from two sources: assets in Unity's Resources folders, addressed by
 * paths without extensions, and plain files on disk. Resource loaders return null on a miss,
 * except LoadTextResource, which returns an empty string. Disk loaders return null when the file
 * is absent, and the save methods return false only when opening the file throws. The reader
 * factories copy the whole content into a MemoryStream first, so the returned reader holds no file
 * handle. ConfigAsset keeps a list of key/value pairs sorted by key, marks itself dirty on each
 * change, and can export itself as Key=Value text.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using Object=UnityEngine.Object;
using Melvezo;

namespace Melvezo {
	/// <summary>
	/// Resources.Load()을 쉽게 쓰게 해주는 몇 gn의 wrapping method
	/// </summary>
	public class ResourcesEx {	
		/// <summary>
		/// The asset is loaded once and then cloned, so the caller owns the copy. A missing path or
		/// an asset of another type gives null without a log.
		/// </summary>
		public static T Instantiate<T>( string path ) where T:Object {
			T res = Resources.Load<T>(path);
			if ( res==null ) return null;
			return Object.Instantiate(res) as T;
		}
		/// <summary>
		/// A miss is logged and returns string.Empty, so a missing asset can't be told from an
		/// empty one by the result alone.
		/// </summary>
		public static string LoadTextResource( string path ) {
			TextAsset asset = Resources.Load(path) as TextAsset;
			if ( asset == null ) {
				Debug.LogError("ResourcesEx.LoadTextResource(): No Such File: "+path);
				return string.Empty;
			}
			return asset.text;
		}
		/// <summary>
		/// Binary content must be imported as a TextAsset, for example a .bytes file; an asset of
		/// any other type casts to null.
		/// </summary>
		public static byte[] LoadBinaryResource( string path ) {
			TextAsset asset = Resources.Load(path) as TextAsset;
			if ( asset == null ) return null;
			return asset.bytes;
		}

		/// <summary>
		/// The buffer is sized from the stream length and filled in one Read. Only a missing path
		/// returns null; an open failure still throws.
		/// </summary>
		public static byte[] LoadBinaryFromHDD( string path ) {
			if ( !File.Exists(path) ) return null;
			FileStream sc = File.Open(path, FileMode.Open, FileAccess.Read);
			byte[] buf = new byte[sc.Length];
			sc.Read ( buf, 0, buf.Length );
			sc.Close ();
			return buf;
		}
		public static string LoadTextFromHDD( string path ) {
			if ( !File.Exists(path) ) return null;
			FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read);
			StreamReader sr = new StreamReader( fs, Encoding.UTF8 );
			string s = sr.ReadToEnd ();
			sr.Close ();
			fs.Close ();
			return s;
		}

		public static bool SaveTextToHDD( string path, string content, Encoding encoding = null ) {
            FileStream sc;
			try {
			    sc = File.Open( path, FileMode.Create, FileAccess.ReadWrite );
			} catch ( Exception ex ) {
			    Debug.LogError("ResourcesEx.SaveTextToHDD(): Can't open the file: "+path+" / "+ex.Message);
			    return false;
			}
			// The writer must close first so its buffered text is flushed into the still-open
			// stream.
			StreamWriter sw = new StreamWriter( sc, encoding??Encoding.UTF8 );
			sw.Write ( content );
			sw.Close ();
			sc.Close ();
		    return true;
		}
		/// <summary>
		/// FileMode.Create truncates an existing file before anything is written. Exceptions raised
		/// while writing reach the caller.
		/// </summary>
		public static bool SaveBinaryToHDD( string path, byte[] data ) {
		    FileStream sc;
			try {
			    sc = File.Open( path, FileMode.Create, FileAccess.ReadWrite );
			} catch ( Exception ex ) {
			    Debug.LogError("ResourcesEx.SaveBinaryToHDD(): Can't open the file: "+path+" / "+ex.Message);
			    return false;
			}
			BinaryWriter bw = new BinaryWriter(sc);
			bw.Write(data, 0, data.Length);
			bw.Close();
	        sc.Close ();
	        return true;
        }

		/// <summary>
		/// A missing file or asset yields a null buffer, and the MemoryStream constructor throws
		/// ArgumentNullException on null.
		/// </summary>
		public static BinaryReader BinaryReaderFromHDD( string path ) {
			MemoryStream ms = new MemoryStream(LoadBinaryFromHDD(path));
			return new BinaryReader(ms);
		}
		public static BinaryReader BinaryReaderFromResources(string path) {
			MemoryStream ms = new MemoryStream(LoadBinaryResource(path));
			return new BinaryReader(ms);
		}
		/// <summary>
		/// A null encoding means UTF-8, which is the only decoding LoadTextFromHDD offers.
		/// </summary>
		public static StreamReader TextReaderFromHDD( string path, Encoding encoding=null ) {
			MemoryStream ms = new MemoryStream(LoadBinaryFromHDD(path));
			return new StreamReader(ms, encoding??Encoding.UTF8);
		}
		public static StreamReader TextReaderFromResources(string path, Encoding encoding=null) {
			MemoryStream ms = new MemoryStream(LoadBinaryResource(path));
			return new StreamReader(ms, encoding??Encoding.UTF8);
		}

		/// <summary>
		/// Existence is tested by loading the asset, so this check costs a real load of any type
		/// found at that path.
		/// </summary>
		public static bool Exists( string path ) {
			Object obj = Resources.Load(path);
			if ( obj!=null ) return true;
			return false;
		}
		/// <summary>
		/// The same string is tried as a Resources path first and then as a disk path. For example,
		/// "config/settings" can match a TextAsset, while "C:/data/settings.txt" finds none and is
		/// read from disk. It logs and returns null only when both lookups miss.
		/// </summary>
		public static string LoadText(string path) {
			TextAsset asset = Resources.Load(path) as TextAsset;
			if ( asset!=null ) return asset.text;
			if ( !File.Exists(path) ) {
                Debug.LogError("ResourcesEx.LoadText(): Not Exist: "+path);
                return null;
            }
			FileStream fs = File.Open( path, FileMode.Open, FileAccess.Read );
			StreamReader sr = new StreamReader(fs, Encoding.UTF8);
			string s = sr.ReadToEnd();
			sr.Close();
			fs.Close();
			return s;
		}

		// clean up unity's resource acording the ext types
		private static readonly string[] EXTENSIONS = new string[] {
			".txt",
			".html",
			".htm",
			".xml",
			".bytes",
			".json",
			".csv",
			".yaml",
			".fnt",
		};

		/// <summary>
		/// The first extension in EXTENSIONS that the name ends with is stripped, giving the path
		/// Resources.Load expects. "levels/map.json" becomes "levels/map", while "a.png" and
		/// "MAP.JSON" come back unchanged because EndsWith here is case-sensitive.
		/// </summary>
		public static string RemoveUnityResourceExtension(string filename) {
			for (int i = 0; i < EXTENSIONS.Length; i++) {
				if (filename.EndsWith(EXTENSIONS[i])) {
					return filename.Substring(0, filename.Length-EXTENSIONS[i].Length);
				}
			}
			return filename;
		}
	}

	/// <summary>
	/// Key,Value 목록으로 구성된 Data Asset
	/// </summary>
	public class ConfigAsset : ScriptableObject {
	#region Data Structure
		/// <summary>
		/// Pairs built through the constructor start with Overload true; SaveTo does not write
		/// Overload.
		/// </summary>
		[Serializable]
		public class KeyValue {
			public string	Key;
			public string	Value;
			public bool		Overload;
			
			public KeyValue(string key, string value) {
				Key = key;	Value = value;	Overload = true;
			}
		}
	#endregion

		/// <summary>
		/// Add and AddSorted keep this list sorted by Key with no duplicates; editing the public
		/// list directly can break both rules.
		/// </summary>
		public List<KeyValue> KeyValues = new List<KeyValue>();

	#region General Interface
		/// <summary>
		/// SetDirty runs before the lookup, so a replace also marks the asset dirty. An existing
		/// key has its whole entry, including Overload, swapped in place and returns false. A new
		/// key is inserted in order and returns true.
		/// </summary>
		public bool Add( KeyValue kv ) {
			EditorUtilityEx.SetDirty(this);
			var pos = KeyValues.FindIndex( (e)=> e.Key==kv.Key );
			if ( pos!=-1 ) {
				KeyValues[pos] = kv;
				return false;
			}
			AddSorted( kv );
			return true;
		}
		public bool Add( string key, string value ) {
			return Add( new KeyValue(key, value) );
		}
		public bool Contain( string key ) {
			return ( KeyValues.FindIndex( (e)=> e.Key==key )!=-1 );
		}
		/// <summary>
		/// Nothing changes if key is absent or newKey is taken. The same entry object is removed
		/// and reinserted, so its position follows the new name.
		/// </summary>
		public bool Rename( string key, string newKey ) {
			var pos = KeyValues.FindIndex( (e)=> e.Key==key );
			if ( pos==-1 ) return false;
			var pos2 = KeyValues.FindIndex( (e)=> e.Key==newKey );
			if ( pos2!=-1 ) return false;
			var val = KeyValues[pos]; val.Key = newKey;
			KeyValues.RemoveAt( pos );
			AddSorted( val );
			EditorUtilityEx.SetDirty(this);
			return true;
		}
		public string Get( string key ) {
			var kv = KeyValues.Find( (e)=>e.Key==key );
			if ( kv==null ) return null;
			return kv.Value;
		}
		/// <summary>
		/// Set and SetOverload only modify existing entries; a missing key returns false and adds
		/// nothing.
		/// </summary>
		public bool Set( string key, string value ) {
			var kv = KeyValues.Find( (e)=>e.Key==key );
			if ( kv==null ) return false;
			kv.Value = value;
			EditorUtilityEx.SetDirty(this);
			return true;
		}
		public bool GetOverload( string key ) {
			var kv = KeyValues.Find( (e)=>e.Key==key );
			if ( kv==null ) return false;
			return kv.Overload;
		}
		public bool SetOverload( string key, bool value ) {
			var kv = KeyValues.Find( (e)=>e.Key==key );
			if ( kv==null ) return false;
			kv.Overload = value;
			EditorUtilityEx.SetDirty(this);
			return true;
		}
		public bool Remove( string key ) {
			var pos = KeyValues.FindIndex( (e)=> e.Key==key );
			if ( pos!=-1 ) {
				KeyValues.RemoveAt( pos );
				EditorUtilityEx.SetDirty(this);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Writes a header naming the asset, then one Key=Value line per entry in list order.
		/// Values are written as they are, including any '=' or line breaks. File.WriteAllText
		/// replaces the file and throws on failure, so this method never returns false.
		/// </summary>
		public bool SaveTo( string path ) {
			var sb = new StringBuilder();
			sb.AppendFormat( "#### Generated from {0} ####", name ); sb.AppendLine();
			for ( int i=0; i<KeyValues.Count; ++i ) {
				KeyValue kv = KeyValues[i];
				sb.Append( kv.Key );
				sb.Append( '=' );
				sb.Append( kv.Value );
				sb.AppendLine();
			}
			File.WriteAllText(path, sb.ToString());
			return true;
		}
		private void AddSorted( KeyValue kv ) {
			// The entry goes before the first key that compares greater, using culture-sensitive
			// CompareTo. With keys [a, c], adding b inserts at index 1; adding d finds no greater
			// key and appends.
			var pos = KeyValues.FindIndex( (e)=> e.Key.CompareTo(kv.Key)>0 );
			if ( pos==-1 ) {
				KeyValues.Add(kv);
			} else {
				KeyValues.Insert(pos, kv);
			}
		}
	#endregion
	}
}
