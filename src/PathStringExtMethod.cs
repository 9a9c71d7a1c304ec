using System.IO;

/// <summary>
/// File operations on a string that holds a file path.
/// </summary>
public static class PathStringExtMethod
{
    /// <summary>
    /// The whole text of the file at this path.
    /// </summary>
    public static string ReadAllText(this string path)
    {
        return File.ReadAllText(path);
    }
}
