/*
 * Starts the game client or a helper program as a new process, and returns null instead when the
 * expected file is missing. Both methods run synchronously and return a completed task.
 */
using System.Diagnostics;
using System.IO;
using QuaviRia.Core.Models;

namespace QuaviRia.Core.Services;

public sealed class GameLaunchService
{
    public Task<Process?> LaunchGameAsync(GameInstallInfo install, string? arguments = null, CancellationToken cancellationToken = default, string? loginArgument = null, bool use64Bit = false)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!File.Exists(install.ElementClientPath))
        {
            return Task.FromResult<Process?>(null);
        }

        // The ticket stays held until the method returns, which is after Process.Start, and the
        // readiness check runs while it is held.
        using var ticket = ClientRepairGuard.Acquire(install);
        ClientRepairGuard.RequireReady(install);

        // Existence was checked on ElementClientPath, but the file actually started comes from
        // ResolveLaunchExecutable, which depends on use64Bit.
        var startInfo = new ProcessStartInfo
        {
            FileName = install.ResolveLaunchExecutable(use64Bit),
            WorkingDirectory = install.RootPath,
            Arguments = arguments ?? string.Empty,
            UseShellExecute = true
        };

        // The login argument is validated and appended after any caller arguments with one space.
        // Off Windows, or with an invalid value, the method throws instead of launching.
        if (loginArgument is not null)
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Game login handoff requires Windows");
            if (!GameLoginHandoff.IsLaunchArgument(loginArgument)) throw new ArgumentException("Invalid private login rendezvous");
            startInfo.Arguments = string.IsNullOrEmpty(startInfo.Arguments)
                ? loginArgument
                : startInfo.Arguments + " " + loginArgument;
        }

        return Task.FromResult<Process?>(Process.Start(startInfo));
    }

    public Task<Process?> LaunchCompanionAsync(string executablePath, string arguments, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(executablePath)) return Task.FromResult<Process?>(null);
        // Helpers run without the shell and without a window, using their own folder as the
        // working directory.
        return Task.FromResult<Process?>(Process.Start(new ProcessStartInfo
        {
            FileName = executablePath,
            WorkingDirectory = Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        }));
    }
}
