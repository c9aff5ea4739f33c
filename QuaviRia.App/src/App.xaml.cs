/*
 * Starts the launcher and keeps one running instance per profile by holding a named mutex for the
 * life of the process. A second launch does not open windows: it writes its request ("show" or
 * "play <locale>") to a shared file, sets a named event, and exits. The first instance waits on
 * that event on the thread pool and passes the request to the main window on the UI thread.
 * Preview and smoke-test arguments are checked before the mutex is taken, and the
 * QUAVIRIA_TEST_ROOT variable gives a test profile its own mutex and event names. Unhandled
 * exceptions from the dispatcher, the AppDomain and unobserved tasks are all written to the crash
 * log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using QuaviRia.App.Chrome;
using QuaviRia.App.Controls;
using Microsoft.Web.WebView2.Core;
using QuaviRia.App.Services;
using QuaviRia.Core.Infrastructure;
using WinForms = System.Windows.Forms;

namespace QuaviRia.App
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Used only when no test root is set; the Local\ prefix limits the mutex to the current
        /// session.
        /// </summary>
        private const string SingleInstanceMutexName = @"Local\RespawnLauncher.App";
        /// <summary>
        /// Created owned in OnStartup and released in OnExit; a secondary instance also stores it
        /// here even though it does not own it.
        /// </summary>
        private static Mutex? _singleInstanceMutex;
        /// <summary>
        /// Kept in a static field so the event stays alive while the thread-pool wait is registered
        /// on it.
        /// </summary>
        private static EventWaitHandle? _activationEvent;
        private static RegisteredWaitHandle? _activationWait;
        /// <summary>
        /// Set true only when --lottery-preview is passed and the hall view reports a local preview
        /// configuration.
        /// </summary>
        internal static bool IsLocalLotteryPreview
        {
            get;
            private set;
        }

        /// <summary>
        /// Set only in OnStartup; true only when the preview configuration exists and
        /// --lottery-preview is absent.
        /// </summary>
        internal static bool IsConnectedPreview
        {
            get;
            private set;
        }

        /// <summary>
        /// Registered in the constructor so failures during startup are logged too; none of the
        /// handlers set Handled, so exceptions still follow their default path.
        /// </summary>
        public App()
        {
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        /// <summary>
        /// Preview arguments are checked before the mutex, so a rejected preview exits without
        /// taking the instance slot; --play is parsed first so a secondary instance can forward it.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            if (e.Args.Contains("--connected-preview"))
            {
                // The two preview modes cannot be combined: passing both flags, or a missing
                // preview configuration, shuts the app down here.
                IsConnectedPreview = GameHallView.IsLocalPreviewConfigured
                    && !e.Args.Contains("--lottery-preview");
                if (!IsConnectedPreview)
                {
                    StartupCrashLog.Append(
                        "Connected preview requires its own test root and loopback UI.");
                    Shutdown();
                    return;
                }
            }

            if (e.Args.Contains("--lottery-preview"))
            {
                IsLocalLotteryPreview = GameHallView.IsLocalPreviewConfigured;
                if (!IsLocalLotteryPreview)
                {
                    StartupCrashLog.Append(
                        "Lottery preview requires an isolated test root and the exact loopback preview route.");
                    Shutdown();
                    return;
                }
            }

            // The flag match ignores case, unlike the exact Contains checks above. For example,
            // "--PLAY", " EN-us " yields "en-us"; a trailing --play with no value leaves the
            // locale null.
            var playIndex = Array.FindIndex(e.Args, a => a.Equals("--play", StringComparison.OrdinalIgnoreCase));
            if (playIndex >= 0 && playIndex + 1 < e.Args.Length)
                PendingPlayLocale = e.Args[playIndex + 1].Trim().ToLowerInvariant();

            RespawnShortcuts.SetProcessAppUserModelId();

            // createdNew is false when another process already holds this name, and in that case
            // this process does not get ownership.
            _singleInstanceMutex = new Mutex(true, ResolveSingleInstanceMutexName(), out bool createdNew);
            if (!createdNew)
            {
                SignalRunningInstance(PendingPlayLocale);
                StartupCrashLog.Append("Duplicate launcher instance detected. Exiting secondary instance.");
                Shutdown();
                return;
            }

            // Only the instance that created the mutex listens, so there is at most one listener
            // per mutex name.
            ListenForActivation();
            // Disposable test sandboxes must run beside an installed launcher
            // without ending that isolated profile's own parent process.
            if (string.IsNullOrWhiteSpace(
                Environment.GetEnvironmentVariable("QUAVIRIA_TEST_ROOT")))
                CleanupDuplicateLauncherProcesses();
            // Startup does not wait on this call's result.
            QuaviRia.Core.Services.RespawnLegacyInstallCleanup.RunAsync(TimeSpan.FromSeconds(60));

            // A lottery smoke run inside an isolated test root skips the
            // login window and drives the hall window off-screen.
            if (e.Args.Contains("--lottery-smoke")
                && !string.IsNullOrWhiteSpace(
                    Environment.GetEnvironmentVariable("QUAVIRIA_TEST_ROOT")))
            {
                // Clearing StartupUri keeps WPF from also opening the normal startup window, so
                // the hall becomes the only window.
                StartupUri = null;
                base.OnStartup(e);
                // The large negative Left places the window off-screen, and ShowActivated false
                // keeps it from taking focus.
                var hall = new GameHallWindow(() => null)
                {
                    ShowActivated = false,
                    Left = -12000,
                    Top = 0
                };
                MainWindow = hall;
                hall.Show();
                // Not awaited; OnStartup returns while the smoke run continues on the dispatcher.
                hall.RunLocalSmokeAsync();
                return;
            }

            base.OnStartup(e);
        }

        /// <summary>
        /// Holds the trimmed, lower-cased value after --play, or null when none was given.
        /// </summary>
        public static string? PendingPlayLocale { get; set; }

        /// <summary>
        /// There is only one request file, so a newer request overwrites an earlier one that has
        /// not been read yet.
        /// </summary>
        private static string ActivationRequestPath =>
            Path.Combine(LauncherRuntimePaths.LocalAppRoot, "activation-request.txt");

        /// <summary>
        /// The file is written before the event is set, so the listener reads the current request
        /// when it wakes. If the event cannot be opened, the file stays in place and is read on the
        /// next signal. Failures are swallowed because this instance exits anyway.
        /// </summary>
        private static void SignalRunningInstance(string? playLocale)
        {
            try
            {
                Directory.CreateDirectory(LauncherRuntimePaths.LocalAppRoot);
                File.WriteAllText(ActivationRequestPath,
                    playLocale is null ? "show" : "play " + playLocale);
                if (EventWaitHandle.TryOpenExisting(
                    ResolveSingleInstanceMutexName() + ".Activate",
                    out var signal))
                {
                    using (signal)
                        signal.Set();
                }
            }
            catch (Exception ex) when (ex is
                IOException or
                UnauthorizedAccessException or
                WaitHandleCannotBeOpenedException)
            {
            }
        }

        private void ListenForActivation()
        {
            try
            {
                // With auto-reset, each Set releases exactly one callback. Deriving the name from
                // the mutex name gives test profiles their own event.
                _activationEvent = new EventWaitHandle(
                    false,
                    EventResetMode.AutoReset,
                    ResolveSingleInstanceMutexName() + ".Activate");
                // An infinite timeout together with executeOnlyOnce false makes the callback run
                // on a pool thread each time the event is set, for as long as the process lives.
                _activationWait = ThreadPool.RegisterWaitForSingleObject(
                    _activationEvent,
                    (_, _) =>
                    {
                        string? request;
                        try
                        {
                            // The file is deleted after reading so an old request is not replayed.
                            // If reading fails, the request falls back to "show".
                            request = File.ReadAllText(ActivationRequestPath).Trim();
                            File.Delete(ActivationRequestPath);
                        }
                        catch (Exception ex) when (ex is
                            IOException or
                            UnauthorizedAccessException)
                        {
                            request = "show";
                        }

                        // The callback runs on a pool thread, so window work is marshalled to the
                        // dispatcher. It is dropped if the current main window is not the shell.
                        // "play en-us" passes "en-us", and anything else passes null.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (MainWindow is not MainWindow shell)
                                return;
                            shell.HandleActivationRequest(
                                request?.StartsWith("play ", StringComparison.Ordinal) == true
                                    ? request["play ".Length..]
                                    : null);
                        }));
                    },
                    null,
                    Timeout.Infinite,
                    executeOnlyOnce: false);
            }
            catch (Exception ex) when (ex is
                WaitHandleCannotBeOpenedException or
                UnauthorizedAccessException or
                IOException)
            {
            }
        }

        /// <summary>
        /// Example: a test root of " C:\t " is trimmed, hashed with SHA-256, and its first 8 bytes
        /// become 16 upper-case hex characters appended to the test prefix. Equal roots map to the
        /// same name, and different roots almost surely do not.
        /// </summary>
        private static string ResolveSingleInstanceMutexName()
        {
            // An isolated development profile must not collide with the real
            // installed launcher. The normal mutex remains untouched without
            // an explicit safety root.
            var testRoot = Environment.GetEnvironmentVariable("QUAVIRIA_TEST_ROOT");
            if (string.IsNullOrWhiteSpace(testRoot))
                return SingleInstanceMutexName;
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(testRoot.Trim()));
            return @"Local\RespawnLauncher.App.Test." +
                Convert.ToHexString(hash[..8]);
        }

        /// <summary>
        /// ReleaseMutex throws when the calling thread does not own the mutex, as in a secondary
        /// instance, so the error is ignored and the handle is still disposed.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                _singleInstanceMutex?.ReleaseMutex();
            }
            catch
            {
            }
            finally
            {
                _singleInstanceMutex?.Dispose();
                _singleInstanceMutex = null;
            }

            base.OnExit(e);
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            StartupCrashLog.Append("DispatcherUnhandledException", e.Exception);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var message = $"AppDomain UnhandledException (terminating={e.IsTerminating})";
            // ExceptionObject can be a non-Exception object, so it is wrapped in one to give the
            // log an Exception.
            var ex = e.ExceptionObject as Exception
                     ?? new Exception(e.ExceptionObject?.ToString() ?? "Unknown exception object");

            StartupCrashLog.Append(message, ex);
        }

        private void TaskScheduler_UnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            StartupCrashLog.Append("TaskScheduler.UnobservedTaskException", e.Exception);
        }

        /// <summary>
        /// Only processes with the same process name and the same full executable path (compared
        /// ignoring case) are killed, together with their child processes, and each kill waits up
        /// to five seconds. A process whose module cannot be read throws inside its own try, so it
        /// is logged and the loop moves on.
        /// </summary>
        private static void CleanupDuplicateLauncherProcesses()
        {
            try
            {
                using var current = Process.GetCurrentProcess();
                // Environment.ProcessPath is tried first, and the main module file name is the
                // fallback.
                var currentPath = Environment.ProcessPath ?? current.MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(currentPath))
                    return;

                var normalizedCurrentPath = Path.GetFullPath(currentPath);
                foreach (var candidate in Process.GetProcessesByName(current.ProcessName))
                {
                    try
                    {
                        if (candidate.Id == current.Id)
                            continue;

                        var candidatePath = candidate.MainModule?.FileName;
                        if (string.IsNullOrWhiteSpace(candidatePath))
                            continue;

                        var normalizedCandidatePath = Path.GetFullPath(candidatePath);
                        if (!string.Equals(normalizedCandidatePath, normalizedCurrentPath, StringComparison.OrdinalIgnoreCase))
                            continue;

                        StartupCrashLog.Append($"Stopping duplicate launcher instance {candidate.Id} at {normalizedCandidatePath}.");
                        candidate.Kill(entireProcessTree: true);
                        candidate.WaitForExit(5000);
                    }
                    catch (Exception ex)
                    {
                        StartupCrashLog.Append($"Failed to stop duplicate launcher instance {candidate.Id}", ex);
                    }
                    finally
                    {
                        // Every Process object returned by GetProcessesByName is disposed,
                        // including skipped ones.
                        candidate.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                StartupCrashLog.Append("CleanupDuplicateLauncherProcesses failed", ex);
            }
        }
    }

}
