/*
 * End-to-end tests of AMRegistrar.exe. Each test builds an install in its own temporary folder
 * with layout.sh, then runs AMRegistrar under mono with verbs such as register, unregister and
 * cleanup. It then checks what was left behind: the lines the registration tools wrote to
 * registry.txt, the copied resource folders, the AirMount log and standard output. Run launches
 * every process and fails the test on a timeout or a nonzero exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each test lays out its own install with stubs/layout.sh in a temporary folder and runs the real
// AMRegistrar.exe under mono there, with that folder as working directory and ApplicationData.
public class RegistrarTests : IDisposable
{
    /// <summary>
    /// Walks up from the test binary's folder to the first ancestor that holds stubs/layout.sh.
    /// </summary>
    static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    /// <summary>
    /// An instance field, so every test gets a fresh folder; Dispose deletes it with everything the
    /// tools wrote.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("amregistrar").FullName;

    static string FindRepo(string from) =>
        File.Exists(Path.Combine(from, "stubs", "layout.sh")) ? from : FindRepo(Path.GetDirectoryName(from));

    static string Run(string file, string args, string workingDirectory)
    {
        var info = new ProcessStartInfo(file, args) { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        // Under mono on Linux, ApplicationData follows XDG_CONFIG_HOME, so the AirMount log lands
        // under this folder's config directory, where Log reads it.
        info.Environment["XDG_CONFIG_HOME"] = Path.Combine(workingDirectory, "config");
        using var process = Process.Start(info);
        // Both pipes are drained asynchronously before waiting, so a child that fills one pipe
        // cannot block while the other is pending.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // Waits up to 120000 ms, two minutes; on timeout the whole process tree is killed and the
        // assertion below fails.
        bool exited = process.WaitForExit(120000);
        if (!exited) process.Kill(true);
        // The failure message carries the command line and everything it printed, which is the
        // only diagnostic a failed tool run leaves.
        Assert.True(exited && process.ExitCode == 0, file + " " + args + ": " + output.Result + error.Result);
        return output.Result;
    }

    /// <summary>
    /// layout.sh prints the install folder, so the trimmed output is the install path the tests
    /// compare against.
    /// </summary>
    string Layout(string version) => Run("bash", $"\"{Path.Combine(Repo, "stubs", "layout.sh")}\" \"{dir}\" {version}", dir).Trim();

    string AMRegistrar(string version, string args) =>
        Run("mono", $"\"{Path.Combine(dir, "AirMount", version, "AMRegistrar.exe")}\" {args}", dir);

    string Resource(string version) => Path.Combine(dir, "AirMountResource", version);
    /// <summary>
    /// Empty when no tool ever ran, so tests can assert an exact empty registry.
    /// </summary>
    string Registry => File.Exists(Path.Combine(dir, "registry.txt")) ? File.ReadAllText(Path.Combine(dir, "registry.txt")) : "";
    string Log => File.ReadAllText(Path.Combine(dir, "config", "AirMount", "logs", "AirMount.log"));

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void RegisterCopiesTheDllsAndRegistersTheExeAndTheNamespaceLibrary()
    {
        string install = Layout("1.0");
        string output = AMRegistrar("1.0", "register");

        foreach (string file in Directory.GetFiles(Path.Combine(install, "dll")))
            Assert.True(File.Exists(Path.Combine(Resource("1.0"), Path.GetFileName(file))), file);
        // Registry lines have the form "<tool file name> <full path>", as the registration tool
        // program writes them.
        Assert.Contains($"RegAsm_x64.exe {install}/AirMount.exe", Registry);
        foreach (string tool in new[] { "RegisterExtensionDotNet40_x86.exe", "RegisterExtensionDotNet40_x64.exe" })
        {
            Assert.Contains($"{tool} {Resource("1.0")}/AirMount.dll", Registry);
            Assert.Contains($"{tool} {Resource("1.0")}/LogicNP.EZNamespaceExtensions.dll", Registry);
        }
        Assert.Contains("Successfully registered AirMount EXE", Log);
        Assert.Contains("Successfully registered AirMount EXE", output);
    }

    [Fact]
    public void UnregisterRemovesWhatRegisterAdded()
    {
        Layout("1.0");
        AMRegistrar("1.0", "register");
        AMRegistrar("1.0", "unregister");

        Assert.Equal("", Registry.Trim());
    }

    [Fact]
    public void RegisterCleanupUnregistersAndDeletesOlderResourceFolders()
    {
        Layout("1.0");
        AMRegistrar("1.0", "register");
        string install = Layout("2.0");
        // The cleanup verb on version 2.0 is expected to unregister and delete version 1.0's
        // resource folder while registering 2.0.
        AMRegistrar("2.0", "register cleanup");

        Assert.False(Directory.Exists(Resource("1.0")));
        Assert.DoesNotContain(Resource("1.0"), Registry);
        Assert.Contains($"RegAsm_x64.exe {install}/AirMount.exe", Registry);
        Assert.Contains($"RegisterExtensionDotNet40_x64.exe {Resource("2.0")}/AirMount.dll", Registry);
    }

    [Theory]
    [InlineData("", "Will exit due to invalid argument")]
    [InlineData("install", "Will exit due to unsupported argument (install)")]
    public void AMissingOrUnsupportedVerbDoesNothing(string args, string message)
    {
        Layout("1.0");
        string output = AMRegistrar("1.0", args);

        // AMRegistrar still has to exit with 0 here, because Run asserts it.
        Assert.Equal("", Registry);
        Assert.False(Directory.Exists(Resource("1.0")));
        Assert.Contains(message, Log);
        Assert.Contains(message, output);
    }

    // Error paths that the jobs rest on.

    [Fact]
    public void ADllMissingFromTheInstallRegistersTheExeButNotTheNamespaceLibrary()
    {
        string install = Layout("1.0");
        // Removing the namespace library DLL should leave the EXE registration intact and log
        // which DLL was missing.
        File.Delete(Path.Combine(install, "dll", "LogicNP.EZNamespaceExtensions.dll"));
        AMRegistrar("1.0", "register");

        Assert.Contains($"RegAsm_x64.exe {install}/AirMount.exe", Registry);
        Assert.DoesNotContain("RegisterExtensionDotNet40", Registry);
        Assert.Contains("Missing EZNamespace DLL LogicNP.EZNamespaceExtensions.dll", Log);
    }

    [Fact]
    public void ARegistrationToolThatWritesMuchToStandardErrorDoesNotHangRegister()
    {
        string install = Layout("1.0");
        string tool = Path.Combine(install, "dll", "RegisterExtensionDotNet40_x64.exe");
        // Swaps the x64 extension tool for a script that writes 200000 bytes to standard error,
        // far beyond a typical pipe buffer, before reporting success.
        File.WriteAllText(tool, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' w >&2\necho Assembly registered for COM Interop\n");
        Run("chmod", $"+x \"{tool}\"", dir);
        AMRegistrar("1.0", "register");

        Assert.Contains($"RegisterExtensionDotNet40_x86.exe {Resource("1.0")}/AirMount.dll", Registry);
        Assert.DoesNotContain("FAILED", Log);
    }

    [Fact]
    public void NoRegAsmToolStopsRegisterBeforeTheDllStep()
    {
        string install = Layout("1.0");
        // Without RegAsm, register must stop before copying DLLs, so no resource folder may
        // appear.
        File.Delete(Path.Combine(install, "RegAsm_x64.exe"));
        AMRegistrar("1.0", "register");

        Assert.Equal("", Registry);
        Assert.False(Directory.Exists(Resource("1.0")));
        Assert.Contains("FAILED to construct RegAsmToolPath", Log);
    }
}
