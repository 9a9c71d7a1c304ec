/*
 * Converts between project paths that start with "Assets", asset paths relative to the Assets
 * folder, and full disk paths, and chooses the separator each result uses. Full paths are built
 * with PlatformCombine, so they carry the platform's separator. Conversions from full paths go
 * through PathEx.ExtractRelativePath with a base path.
 */
using System.IO;
using UnityEngine;

namespace Melvezo {
    public class UnityPath {
	#region Properties
        public static string ProjectName                { get { return Path.GetFileName(ApplicationEx.ProjectPath); } }
        public static string ProjectPathBase            { get {
            // path without /Assets folder name
            var temp = Application.dataPath;
            // Drops the 7 characters of "/Assets", so "/work/Game/Assets" becomes "/work/Game".
            return temp.Substring(0, temp.Length-7);
        } }
        public static string AssetPathBase              { get { return Application.dataPath; } }
	#endregion
	#region seperator handling
	    private static readonly char[] SEPARATORS = new [] {'\\', '/'};
	    
	    /// <summary>
	    /// Windows gets backslashes and every other platform gets forward slashes; the cases listed
	    /// without changes keep the default.
	    /// </summary>
	    public static string PlatformSeperator( string path ) {
	        char from = '\\';
	        char to = '/';
	        switch ( ApplicationEx.Platform ) {
	        case PlatformKind.Windows:
	            from = '/';
	            to = '\\';
	            break;
	        case PlatformKind.OSX:
	        case PlatformKind.Android:
            case PlatformKind.IOS:
	        case PlatformKind.Etc:
	            break;
	        }
	        return path.Replace(from, to);
	    }
		// 합친 뒤 separator를 플랫폼에 맞춰준다.
		public static string PlatformCombine( string path1, string path2 ) {
			return PlatformSeperator(Path.Combine(path1, path2));
		}
		// 만약 path의 한쪽에 separator가 보이면 그쪽에 맞춰준다. 없으면 플랫폼에 맞춘다.
		public static string Combine( string path1, string path2 ) {
			// The first separator in path1 decides the style, then the first in path2. For
			// example, Combine("Data\\Sub", "x.txt") gives "Data\\Sub\\x.txt" on any platform.
			// When path2 is rooted, Path.Combine returns path2 alone.
			char style = ' ';
			var idx = path1.IndexOfAny(SEPARATORS);
			if ( idx!=-1 ) {
				style = path1[idx];
			} else {
				idx = path2.IndexOfAny(SEPARATORS);
				if ( idx!=-1 ) {
					style = path2[idx];
				}
			}
			switch ( style ) {
			case '\\':	return Path.Combine(path1, path2).Replace('/', '\\');
			case '/':	return Path.Combine(path1, path2).Replace('\\', '/');
			}
			return PlatformSeperator(Path.Combine(path1, path2));
		}
	#endregion
	#region public functions
	    // from project path (Assets/...) to asset path
		public static string ProjectToAssetPath( string projectPath ) {
			// "Assets/Tex/a.png" gives "Tex/a.png" and "ASSETS" gives "", because matching ignores
			// case. Any path outside Assets returns null, which callers must check.
			projectPath = PathEx.UnitySeperator(projectPath);
			if ( projectPath.StartsWith("Assets/", System.StringComparison.OrdinalIgnoreCase) ) {
				return projectPath.Substring("Assets/".Length);
			}
			if ( System.String.Compare(projectPath, "Assets", System.StringComparison.OrdinalIgnoreCase)==0 ) {
				return string.Empty;
			}
			return null;
		}
		public static string ProjectToFullPath( string projectPath ) {
			return PlatformCombine(ApplicationEx.ProjectPath, projectPath);
		}
		public static string AssetToProjectPath( string assetPath ) {
			// An empty asset path maps back to the Assets folder itself, the inverse of
			// ProjectToAssetPath's empty result.
			if ( assetPath.IsNullOrEmpty() ) return "Assets";
			return PathEx.UnitySeperator("Assets/"+assetPath);
		}
		public static string AssetToFullPath( string assetPath ) {
			return PlatformCombine(UnityPath.AssetPathBase, assetPath);
		}
    	
    	// from full path to project path && from full path to asset path
		public static string FullToProjectPath( string fullPath ) {
			return PathEx.ExtractRelativePath(ProjectPathBase, PathEx.UnitySeperator(fullPath));
		}
		public static string FullToAssetPath( string fullPath ) {
			return PathEx.ExtractRelativePath(AssetPathBase, PathEx.UnitySeperator(fullPath));
		}
	#endregion
    }
}
