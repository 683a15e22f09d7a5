// Stand-in for the .NET members that net48 and Mono lack: Environment.ProcessPath, Icon.ExtractIcon,
// ProcessStartInfo.ArgumentList, ObjectDisposedException.ThrowIf, Application.SetHighDpiMode and
// Application.SetColorMode. C# 14 extension members, so that the calls in src/ compile as they stand.

using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace System.Windows.Forms
{
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    public enum SystemColorMode { Classic, System, Dark }
}

namespace System
{
    public static class NetMembers
    {
        extension(Environment)
        {
            /// <summary>The running program's file. Under Mono the process is mono itself, so it is the entry assembly's file.</summary>
            public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location is { Length: > 0 } path ? path : null;
        }

        extension(ObjectDisposedException)
        {
            public static void ThrowIf(bool condition, object instance)
            {
                if (condition) throw new ObjectDisposedException(instance.GetType().FullName);
            }
        }

        extension(Application)
        {
            // Mono has no per-monitor DPI or colour modes: the calls run and change nothing.
            public static bool SetHighDpiMode(HighDpiMode mode) => true;

            public static void SetColorMode(SystemColorMode mode) { }
        }

        extension(ProcessStartInfo info)
        {
            /// <summary>Each element added is quoted onto Arguments, so that the started program gets it whole.</summary>
            public ArgumentList ArgumentList => new(info);
        }

        extension(Icon)
        {
            /// <summary>
            /// Icon group number <paramref name="id"/> of the PE file's resources, at the size nearest
            /// <paramref name="size"/>; null when the file has no such group.
            /// </summary>
            /// <exception cref="ArgumentException">The file is not a PE file.</exception>
            /// <exception cref="IOException">The file can't be read, or its resources run past its end.</exception>
            public static Icon? ExtractIcon(string filePath, int id, int size) => PeIcons.Extract(filePath, id, size);
        }
    }

    public sealed class ArgumentList(ProcessStartInfo info)
    {
        public void Add(string argument) =>
            info.Arguments = info.Arguments.Length == 0 ? Quote(argument) : info.Arguments + " " + Quote(argument);

        // The quoting that the started program's command line parser undoes (CommandLineToArgvW's rules).
        private static string Quote(string argument)
        {
            if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '\n', '"']) < 0) return argument;
            var quoted = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in argument)
            {
                if (c == '\\') { backslashes++; continue; }
                // Backslashes before a quote are doubled, and the quote itself escaped.
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            return quoted.Append('\\', backslashes * 2).Append('"').ToString();
        }
    }

    /// <summary>Reads an icon group out of a PE file's resource section.</summary>
    internal static class PeIcons
    {
        private const int RtIcon = 3;
        private const int RtGroupIcon = 14;

        public static Icon? Extract(string path, int index, int size)
        {
            using var pe = new BinaryReader(new MemoryStream(File.ReadAllBytes(path)));
            if (pe.BaseStream.Length < 64 || pe.ReadUInt16() != 0x5A4D) throw new ArgumentException("Not a PE file.", nameof(path));
            var header = At(pe, 0x3C).ReadInt32();
            if (At(pe, header).ReadUInt32() != 0x4550) throw new ArgumentException("Not a PE file.", nameof(path));
            var sections = At(pe, header + 6).ReadUInt16();
            var optionalSize = At(pe, header + 20).ReadUInt16();
            var optional = header + 24;
            // The resource table is data directory 2; PE32+ has four more bytes of header before them.
            var directories = optional + (At(pe, optional).ReadUInt16() == 0x20B ? 112 : 96);
            var resourceRva = At(pe, directories + 16).ReadUInt32();
            if (resourceRva == 0) return null;

            // Maps a virtual address to its place in the file, through the section that holds it.
            long Offset(uint rva)
            {
                for (var i = 0; i < sections; i++)
                {
                    var section = optional + optionalSize + i * 40;
                    var virtualSize = At(pe, section + 8).ReadUInt32();
                    var address = At(pe, section + 12).ReadUInt32();
                    var raw = At(pe, section + 20).ReadUInt32();
                    if (rva >= address && rva < address + Math.Max(virtualSize, At(pe, section + 16).ReadUInt32()))
                        return raw + (rva - address);
                }
                throw new EndOfStreamException("A resource lies outside every section.");
            }

            var root = Offset(resourceRva);
            // A directory's entries, each as (name or id, offset below the root; high bit = subdirectory).
            List<(uint Name, uint Target)> Entries(long directory)
            {
                var count = At(pe, directory + 12).ReadUInt16() + pe.ReadUInt16();
                var entries = new List<(uint, uint)>();
                for (var i = 0; i < count; i++) entries.Add((pe.ReadUInt32(), pe.ReadUInt32()));
                return entries;
            }
            // The first language's data of a resource.
            byte[] Data(uint target)
            {
                while ((target & 0x80000000) != 0) target = Entries(root + (target & 0x7FFFFFFF))[0].Target;
                var rva = At(pe, root + target).ReadUInt32();
                var length = pe.ReadInt32();
                var bytes = At(pe, Offset(rva)).ReadBytes(length);
                return bytes.Length == length ? bytes : throw new EndOfStreamException("A resource runs past the end of the file.");
            }
            uint? Subdirectory(long directory, uint type) =>
                Entries(directory).Where(e => e.Name == type).Select(e => (uint?)e.Target).FirstOrDefault();

            var groups = Subdirectory(root, RtGroupIcon);
            var icons = Subdirectory(root, RtIcon);
            if (groups is null || icons is null) return null;
            var groupList = Entries(root + (groups.Value & 0x7FFFFFFF));
            if (index < 0 || index >= groupList.Count) return null;

            // GRPICONDIR: six bytes of header, then 14 bytes an image; a width of 0 means 256.
            using var group = new BinaryReader(new MemoryStream(Data(groupList[index].Target)));
            var images = At(group, 4).ReadUInt16();
            var best = Enumerable.Range(0, images)
                .Select(i => (Entry: At(group, 6 + i * 14).ReadBytes(12), Id: group.ReadUInt16()))
                .OrderBy(image => Math.Abs((image.Entry[0] == 0 ? 256 : image.Entry[0]) - size))
                .ThenByDescending(image => BitConverter.ToUInt16(image.Entry, 6))
                .FirstOrDefault();
            if (best.Entry is null) return null;
            var iconTarget = Entries(root + (icons.Value & 0x7FFFFFFF)).Where(e => e.Name == best.Id).Select(e => (uint?)e.Target).FirstOrDefault();
            if (iconTarget is null) return null;

            // The one image as an .ico file: ICONDIR, its entry (the group's, with an offset for an id), the image.
            var image = Data(iconTarget.Value);
            var ico = new MemoryStream();
            var writer = new BinaryWriter(ico);
            writer.Write((ushort)0);
            writer.Write((ushort)1);
            writer.Write((ushort)1);
            writer.Write(best.Entry);
            writer.Write(22);
            writer.Write(image);
            ico.Position = 0;
            return new Icon(ico, size, size);
        }

        private static BinaryReader At(BinaryReader reader, long offset)
        {
            reader.BaseStream.Position = offset;
            return reader;
        }
    }
}
