using System.Security;

namespace Valnovik.Common;

public static class FileOps
{
    /// <summary>Puts a copy of <paramref name="source"/> at <paramref name="target"/>; a copy that fails halfway leaves the old file in place.</summary>
    public static void CopyReplacing(string source, string target)
    {
        var partial = target + ".new";
        try
        {
            File.Copy(source, partial, overwrite: true);
            if (File.Exists(target)) File.Replace(partial, target, null);
            else File.Move(partial, target);
        }
        finally
        {
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    /// <summary>The bytes of every file below <paramref name="folder"/>.</summary>
    public static long FolderSize(string folder) =>
        Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length)
            : 0;

    /// <summary>Deletes the folder and all it holds; true when it is gone afterwards, also when it never existed.</summary>
    public static bool DeleteFolder(string folder)
    {
        try { Directory.Delete(folder, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* told by what stays */ }
        return !Directory.Exists(folder);
    }

    /// <summary>Removes the folder only when it is empty. Never throws.</summary>
    public static void DeleteFolderIfEmpty(string? folder)
    {
        try
        {
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or SecurityException) { }
    }
}
