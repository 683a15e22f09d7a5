using System.IO.Compression;

namespace Valnovik.Common;

/// <summary>Unpacks the files a program carries beside itself, and keeps a manifest of them so the next install can tidy up.</summary>
public static class PayloadInstaller
{
    /// <summary>
    /// Unpacks <paramref name="zip"/> into <paramref name="folder"/>, overwriting, but never over a file in
    /// <paramref name="keep"/>; deletes what the previous manifest listed and this payload no longer has.
    /// </summary>
    public static void Install(Stream zip, string folder, string manifest, IEnumerable<string> keep)
    {
        var previous = Listed(manifest);
        var written = new List<string>();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Read))
        {
            foreach (var entry in archive.Entries.Where(e => e.Name.Length > 0))
            {
                var target = Path.Combine(folder, entry.FullName);
                if (keep.Any(kept => AppPaths.SamePath(kept, target))) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using (var source = entry.Open())
                using (var file = File.Create(target))
                    source.CopyTo(file);
                written.Add(entry.FullName);
            }
        }
        foreach (var gone in previous.Except(written, StringComparer.OrdinalIgnoreCase))
            Delete(Path.Combine(folder, gone));
        File.WriteAllLines(manifest, written);
    }

    /// <summary>Deletes the files that <paramref name="manifest"/> lists, and the manifest.</summary>
    public static void RemovePrevious(string folder, string manifest)
    {
        foreach (var file in Listed(manifest)) Delete(Path.Combine(folder, file));
        Delete(manifest);
    }

    private static string[] Listed(string manifest) =>
        File.Exists(manifest) ? File.ReadAllLines(manifest).Where(line => line.Length > 0).ToArray() : [];

    private static void Delete(string file)
    {
        try { File.Delete(file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* a leftover file is harmless */ }
    }
}
