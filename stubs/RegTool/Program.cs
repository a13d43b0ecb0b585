// Stand-in for the Windows registration tools RegAsm and RegisterExtensionDotNet40 (x86 and x64),
// which can't be had here; the layout copies this program under their four names. It registers
// nothing in Windows: it checks that every file named in its arguments exists and keeps the
// registrations as lines "<its own file name> <file path>" in registry.txt in its working directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

static class RegTool
{
    const string REGISTRY_FILE = "registry.txt";
    static readonly string[] registerFlags = { "/register", "-i" };
    static readonly string[] unregisterFlags = { "/unregister", "-u" };

    static int Main(string[] args)
    {
        string tool = Path.GetFileName(Assembly.GetEntryAssembly().Location);
        bool register = args.Any(registerFlags.Contains);
        bool unregister = args.Any(unregisterFlags.Contains);
        List<string> files = args.Where(a => a != "/tlb" && !registerFlags.Contains(a) && !unregisterFlags.Contains(a)).ToList();

        if (register == unregister || files.Count == 0)
        {
            Console.Error.WriteLine("{0}: expected /register, /unregister, -i or -u and at least one file", tool);
            return 1;
        }
        string missing = files.FirstOrDefault(f => !File.Exists(f));
        if (missing != null)
        {
            Console.Error.WriteLine("{0}: file does not exist ({1})", tool, missing);
            return 2;
        }

        List<string> entries = files.Select(f => tool + " " + Path.GetFullPath(f)).ToList();
        List<string> registry = File.Exists(REGISTRY_FILE) ? File.ReadAllLines(REGISTRY_FILE).ToList() : new List<string>();
        registry.RemoveAll(entries.Contains);
        if (register)
        {
            registry.AddRange(entries);
        }
        File.WriteAllLines(REGISTRY_FILE, registry);

        Console.WriteLine(register ? "Assembly registered for COM Interop" : "Assembly unregistered from COM Interop");
        return 0;
    }
}
