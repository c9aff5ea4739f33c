/*
 * Gives every test run its own temporary root and passes it to the launcher code through
 * QUAVIRIA_TEST_ROOT before any test runs. It also hands out fresh subfolders and finds the
 * repository root for the stub scripts.
 */
using System.Runtime.CompilerServices;

namespace QuaviRia.Tests;

/// <summary>Redirects all launcher state (LauncherRuntimePaths) before any test touches it.</summary>
internal static class TestRoot
{
    /// <summary>
    /// The GUID in the folder name keeps separate runs apart.
    /// </summary>
    public static string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "quaviria-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A module initializer runs when the assembly loads, before any test code, so the variable is
    /// set before the launcher code reads it.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Path);
        Environment.SetEnvironmentVariable("QUAVIRIA_TEST_ROOT", Path);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // Cleanup at exit is best effort: locked or protected files leave the folder behind
            // rather than failing the run.
            try { Directory.Delete(Path, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
    }

    /// <summary>The checkout's root, where stubs/ lies.</summary>
    public static string RepoRoot { get; } = FindRepoRoot();

    /// <summary>
    /// Walks up from the test binaries' folder until it reaches the folder that holds QuaviRia.sln.
    /// </summary>
    private static string FindRepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(System.IO.Path.Combine(directory!.FullName, "QuaviRia.sln"))) directory = directory.Parent;
        return directory.FullName;
    }

    public static string NewFolder()
    {
        // Each call returns a new, empty folder under the run's root.
        var folder = System.IO.Path.Combine(Path, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
