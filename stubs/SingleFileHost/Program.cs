// Stand-in for .NET's single-file host, which Mono has no equivalent of. This exe carries the program
// (program.exe) and its native libraries (native/*) as resources, loads the program from memory, so
// that its Assembly.Location is empty as in a single-file build, and runs its entry point with the
// arguments. Like .NET's host, it extracts the native libraries to a folder of their own; it loads
// them there, so the program's DllImports find them.

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

internal static class SingleFileHost
{
    private const int RtldNow = 0x2, RtldGlobal = 0x100;

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlopen(string file, int flags);

    [STAThread]
    private static int Main(string[] args)
    {
        var host = typeof(SingleFileHost).Assembly;
        var natives = Path.Combine(Path.GetTempPath(), ".valnovik-single-file", host.ManifestModule.ModuleVersionId.ToString("N"));
        Directory.CreateDirectory(natives);
        foreach (var name in host.GetManifestResourceNames().Where(n => n.StartsWith("native/", StringComparison.Ordinal)))
        {
            var file = Path.Combine(natives, name.Substring("native/".Length));
            if (!File.Exists(file))
            {
                using var resource = host.GetManifestResourceStream(name)!;
                using var target = File.Create(file);
                resource.CopyTo(target);
            }
            dlopen(file, RtldNow | RtldGlobal);
        }

        using var stream = host.GetManifestResourceStream("program.exe")!;
        var bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);
        var entry = Assembly.Load(bytes).EntryPoint!;
        var result = entry.Invoke(null, entry.GetParameters().Length == 0 ? null : [args]);
        return result is int code ? code : 0;
    }
}
