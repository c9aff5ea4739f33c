using System.Runtime.InteropServices;
using QuaviRia.Core.Infrastructure;

namespace QuaviRia.App;

/// <summary>
/// One Start menu shortcut per client locale (and a desktop copy when asked) that starts the
/// launcher with --play &lt;code&gt;; the running launcher takes the request over.
/// </summary>
public static class RespawnShortcuts
{
    public const string AppUserModelId = RespawnBrand.ShortName + ".Launcher";

    public sealed record ClientSlot(string Code, string Subtitle, string? ClientExePath);

    /// <summary>Groups the launcher's windows and its shortcuts under one taskbar identity.</summary>
    public static void SetProcessAppUserModelId() => SetCurrentProcessExplicitAppUserModelID(AppUserModelId);

    public static void Refresh(IReadOnlyList<ClientSlot> slots, bool desktop)
    {
        var launcher = Environment.ProcessPath!;
        var startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), RespawnBrand.ProductName);
        var desktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        Directory.CreateDirectory(startMenu);
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        foreach (var slot in slots)
        {
            var name = $"{RespawnBrand.ShortName} {slot.Subtitle}.lnk";
            var icon = slot.ClientExePath is not null && File.Exists(slot.ClientExePath) ? slot.ClientExePath : launcher;
            Save(shell, Path.Combine(startMenu, name), launcher, slot.Code, icon);
            // Switching the desktop option off removes the copies made earlier.
            if (desktop)
            {
                Save(shell, Path.Combine(desktopFolder, name), launcher, slot.Code, icon);
            }
            else
            {
                File.Delete(Path.Combine(desktopFolder, name));
            }
        }
    }

    private static void Save(dynamic shell, string path, string launcher, string code, string icon)
    {
        var link = shell.CreateShortcut(path);
        link.TargetPath = launcher;
        link.Arguments = "--play " + code;
        link.WorkingDirectory = Path.GetDirectoryName(launcher);
        link.IconLocation = icon + ",0";
        link.Save();
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SetCurrentProcessExplicitAppUserModelID(string appId);
}
