using System.Text;

namespace Valnovik.Common;

/// <summary>Windows shortcut (.lnk) files, written and read in the Shell Link binary format ([MS-SHLLINK]), without COM.</summary>
public static class ShellLink
{
    private static readonly Guid LinkClsid = new("00021401-0000-0000-C000-000000000046");
    /// <summary>The property set of System.AppUserModel.ID, whose property id is 5.</summary>
    private static readonly Guid AppUserModelFormat = new("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3");

    private const uint HasLinkTargetIdList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasWorkingDir = 0x10, IsUnicode = 0x80;
    private const int LinkInfoHeaderSize = 0x24;

    /// <summary>
    /// Writes a shortcut to <paramref name="target"/>, carrying the AppUserModelID so that Start pins it to the product.
    /// </summary>
    public static void Create(string link, string target, string workingDir, string description, string appUserModelId)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(link)!);
        using var file = new BinaryWriter(File.Create(link));
        // ShellLinkHeader: no ID list, the target as LinkInfo's local base path, strings in UTF-16.
        file.Write(0x4C);
        file.Write(LinkClsid.ToByteArray());
        file.Write(HasLinkInfo | HasName | HasWorkingDir | IsUnicode);
        file.Write(0);               // file attributes
        file.Write(new byte[24]);    // creation, access and write times
        file.Write(0);               // file size
        file.Write(0);               // icon index
        file.Write(1);               // SW_SHOWNORMAL
        file.Write(new byte[12]);    // hot key and reserved

        // LinkInfo: header, VolumeID (a fixed drive without a label), then the path in ANSI and in UTF-16.
        var volume = new byte[] { 17, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 16, 0, 0, 0, 0 };
        var ansiPath = Encoding.ASCII.GetBytes(target + "\0");
        var unicodePath = Encoding.Unicode.GetBytes(target + "\0");
        var volumeOffset = LinkInfoHeaderSize;
        var pathOffset = volumeOffset + volume.Length;
        var suffixOffset = pathOffset + ansiPath.Length;
        var unicodePathOffset = suffixOffset + 1;
        var unicodeSuffixOffset = unicodePathOffset + unicodePath.Length;
        file.Write(unicodeSuffixOffset + 2);
        file.Write(LinkInfoHeaderSize);
        file.Write(1);               // VolumeIDAndLocalBasePath
        file.Write(volumeOffset);
        file.Write(pathOffset);
        file.Write(0);               // no network location
        file.Write(suffixOffset);
        file.Write(unicodePathOffset);
        file.Write(unicodeSuffixOffset);
        file.Write(volume);
        file.Write(ansiPath);
        file.Write((byte)0);
        file.Write(unicodePath);
        file.Write((ushort)0);

        // StringData: the description (NAME_STRING), then the working directory.
        foreach (var text in new[] { description, workingDir })
        {
            file.Write((ushort)text.Length);
            file.Write(Encoding.Unicode.GetBytes(text));
        }

        // PropertyStoreDataBlock with one serialized property storage: System.AppUserModel.ID as VT_LPWSTR.
        var id = Encoding.Unicode.GetBytes(appUserModelId + "\0");
        var padded = (id.Length + 3) / 4 * 4;
        var valueSize = 4 + 4 + 1 + 2 + 2 + 4 + padded;
        var storageSize = 4 + 4 + 16 + valueSize + 4;
        file.Write(8 + storageSize + 4);
        file.Write(0xA0000009);
        file.Write(storageSize);
        file.Write(0x53505331);      // "1SPS"
        file.Write(AppUserModelFormat.ToByteArray());
        file.Write(valueSize);
        file.Write(5);
        file.Write((byte)0);
        file.Write((ushort)0x1F);    // VT_LPWSTR
        file.Write((ushort)0);
        file.Write(id.Length / 2);
        file.Write(id);
        file.Write(new byte[padded - id.Length]);
        file.Write(0);               // end of the property values
        file.Write(0);               // end of the property store
        file.Write(0);               // TerminalBlock
    }

    /// <summary>The path the shortcut points to; null for a file that is not a readable shortcut.</summary>
    public static string? TargetOf(string link)
    {
        try
        {
            using var file = new BinaryReader(new MemoryStream(File.ReadAllBytes(link)));
            if (file.ReadInt32() != 0x4C || new Guid(file.ReadBytes(16)) != LinkClsid) return null;
            var flags = file.ReadUInt32();
            file.BaseStream.Position = 0x4C;
            if ((flags & HasLinkTargetIdList) != 0) file.BaseStream.Position += file.ReadUInt16();
            if ((flags & HasLinkInfo) == 0) return null;

            var info = file.BaseStream.Position;
            file.ReadInt32();
            var headerSize = file.ReadInt32();
            var infoFlags = file.ReadInt32();
            file.ReadInt32();
            var pathOffset = file.ReadInt32();
            file.ReadInt32();
            var suffixOffset = file.ReadInt32();
            if ((infoFlags & 1) == 0) return null;
            if (headerSize >= LinkInfoHeaderSize)
            {
                var unicodePathOffset = file.ReadInt32();
                var unicodeSuffixOffset = file.ReadInt32();
                if (unicodePathOffset != 0)
                    return Text(file, info + unicodePathOffset, Encoding.Unicode) + Text(file, info + unicodeSuffixOffset, Encoding.Unicode);
            }
            return Text(file, info + pathOffset, Encoding.Default) + Text(file, info + suffixOffset, Encoding.Default);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>A NUL-terminated string at <paramref name="offset"/>.</summary>
    private static string Text(BinaryReader file, long offset, Encoding encoding)
    {
        file.BaseStream.Position = offset;
        var width = encoding == Encoding.Unicode ? 2 : 1;
        var bytes = new List<byte>();
        while (true)
        {
            var unit = file.ReadBytes(width);
            if (unit.Length < width) throw new EndOfStreamException();
            if (unit.All(b => b == 0)) return encoding.GetString(bytes.ToArray());
            bytes.AddRange(unit);
        }
    }
}
