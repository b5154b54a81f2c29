/*
 * Runs a single-instance WPF background host that turns command-line arguments into screenshot or
 * video-recording actions. The first process creates a named mutex, builds settings, an HttpClient
 * and a CaptureRunner, then listens on a named pipe, while any later launch forwards its arguments
 * through that pipe and exits. Arguments from either source pass through ProcessArgs, which
 * records an optional owner-process binding, parses a CaptureCommand and runs it on the UI
 * dispatcher. Two dispatcher timers end the process: one after an hour with no open windows and no
 * pending transfers, the other once the bound owner process is gone. Unhandled exceptions from
 * every source are reported and appended to a log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FutureCap.AppSettings;
using FutureCap.Helpers;
using System.Text;

using FutureCap.VideoRecorder.Services.Video;
using FutureCap.Models.Enums;

namespace FutureCap.CaptureHost
{
    public partial class App : Application
    {
        /// <summary>
        /// Every launch opens the mutex under this name, and whichever process creates it first
        /// becomes the resident host.
        /// </summary>
        private const string MutexName = "9C7D92F1-7472-4D59-8EA4-AC8B04EE7D5C";
        /// <summary>
        /// The server in StartIpcServer and the client in SendArgsToRunningInstance must use the
        /// same name, or forwarded arguments never arrive.
        /// </summary>
        private const string PipeName = "FutureCapSnap";
        /// <summary>
        /// Read at startup and again before each capture by RefreshRuntimeSettings, which first
        /// checks that the file exists under Globals.AppDir.
        /// </summary>
        private const string SettingsFileName = "FutureCapSetts.json";

        /// <summary>
        /// Held in a static field so the mutex created with initiallyOwned true stays referenced
        /// while the host runs.
        /// </summary>
        private static Mutex mutex;
        private static readonly TimeSpan IdleShutdownAfter = TimeSpan.FromMinutes(60);
        /// <summary>
        /// CheckIdleShutdown resets this whenever a window is open or transfers are pending, so the
        /// idle hour is counted from the last such tick.
        /// </summary>
        private DateTime lastWindowSeenUtc = DateTime.UtcNow;

        private Settings settings;
        private HttpClient client;
        private CaptureRunner captureRunner;
        private DispatcherTimer idleShutdownTimer;
        private DispatcherTimer ownerWatchdogTimer;
        /// <summary>
        /// While this is null, IsOwnerAlive returns true and the watchdog never closes the host.
        /// </summary>
        private int? ownerPid;
        private long? ownerStartTicksUtc;

        protected override void OnStartup(StartupEventArgs e)
        {
            // The handlers are attached first so that failures during mutex creation and
            // dependency setup are also logged.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            DispatcherUnhandledException += OnDispatcherUnhandledException;

            bool createdNew;
            try
            {
                mutex = new Mutex(true, MutexName, out createdNew);
            }
            catch (Exception ex)
            {
                CriticalErrorReporter.ReportCritical("SnapCore.App.OnStartup", ex);
                WriteErrorLog($"SnapCore.App.OnStartup: ошибка создания mutex single-instance. Exception: {ex}");
                // If the mutex cannot be created, the process carries on as the primary instance
                // rather than forwarding to a host that may not exist.
                createdNew = true;
            }

            if (!createdNew)
            {
                // SendArgsToRunningInstance swallows its own errors, so this secondary launch
                // always shuts down, at most after the five-second connect timeout.
                SendArgsToRunningInstance(e.Args);
                Shutdown();
                return;
            }

            base.OnStartup(e);

            // Prewarm Media Foundation on UI thread
            try
            {
                // A failure here is ignored and startup continues.
                MfManager.Startup();
            }
            catch
            {
            }

            // Init dependencies
            try
            {
                // Any exception in this block, including from settings, handler or URI creation,
                // shuts the host down before the pipe server starts.
                settings = Settings.GetSettings(SettingsFileName, true);
                CriticalErrorReporter.Configure(settings, "SnapCore");
                var handler = ConnectHelper.CreateHttpClientHandler(settings);
                var serverPath = Settings.GetServerPath();
                client = new HttpClient(handler) { BaseAddress = new Uri(serverPath) };
                // The same HttpClient is passed to this runner and to every runner
                // RefreshRuntimeSettings creates later.
                captureRunner = new CaptureRunner(settings, client);
            }
            catch (Exception ex)
            {
                CriticalErrorReporter.ReportCritical("SnapCore.App.OnStartup", ex, true);
                WriteErrorLog($"SnapCore.App.OnStartup: ошибка инициализации зависимостей. Exception: {ex}");
                Shutdown();
                return;
            }

            // Start IPC listener
            StartIpcServer();

            // Close automatically after the last window is gone.
            StartIdleShutdownMonitor();
            // The watchdog can start before any binding exists, because IsOwnerAlive treats a
            // missing owner PID as alive.
            StartOwnerWatchdog();

            // A bare launch with no arguments exits straight away, even though the pipe server and
            // timers were just started.
            if (e.Args == null || e.Args.Length == 0)
            {
                Shutdown();
                return;
            }

            // Called on the UI thread here, so the Dispatcher.Invoke inside ProcessArgs runs the
            // command synchronously.
            ProcessArgs(e.Args);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Release MF resources even if the app is terminating in the background.
            try
            {
                // Each cleanup step has its own try so that a failure in one does not skip the
                // following steps.
                MfWriterDeviceProvider.Dispose();
            }
            catch
            {
            }

            try
            {
                MfManager.Shutdown();
            }
            catch
            {
            }

            try
            {
                client?.Dispose();
            }
            catch
            {
            }

            client = null;
            mutex = null;

            try
            {
                base.OnExit(e);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reached from OnStartup on the UI thread and from the pipe loop on a thread-pool thread;
        /// Dispatcher.Invoke marshals the command to the UI thread and blocks the caller until it
        /// finishes.
        /// </summary>
        private void ProcessArgs(string[] args)
        {
            if (args == null || args.Length == 0)
                return;

            // The owner binding is applied before parsing, so it takes effect even when Parse
            // returns null.
            ApplyOwnerBindingFromArgs(args);

            // A null result, for unrecognised or incomplete arguments, is ignored by
            // ExecuteCommand.
            var command = CaptureCommand.Parse(args);
            Dispatcher.Invoke(() => ExecuteCommand(command));
        }

        private enum CaptureCommandType
        {
            Exit,
            Capture,
            PauseVideo,
            StopVideo,
            StartStopVideo
        }

        private sealed class CaptureCommand
        {
            public CaptureCommandType Type { get; private set; }
            public HotkeyType? Hotkey { get; private set; }
            public ScreenshotRequest CardData { get; private set; }
            /// <summary>
            /// Flags are matched case-insensitively in any order, and a later --capture or "s"
            /// overrides an earlier one. A --capture or --cardDataPath at the end with no following
            /// value is ignored, as is every unknown token such as --ownerPid.
            /// </summary>
            public static CaptureCommand Parse(string[] args)
            {
                if (args == null || args.Length == 0)
                    return null;

                string captureValue = null;
                string cardDataPath = null;
                bool pause = false;
                bool stop = false;
                bool startStop = false;
                bool exit = false;

                for (var i = 0; i < args.Length; i++)
                {
                    var arg = args[i];
                    // The value is consumed by advancing i, so it is not itself tested as a flag
                    // on the next pass.
                    if (arg.Equals("--capture", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                        captureValue = args[++i];
                    else if (arg.Equals("--pause-video", StringComparison.OrdinalIgnoreCase))
                        pause = true;
                    else if (arg.Equals("--stop-video", StringComparison.OrdinalIgnoreCase))
                        stop = true;
                    else if (arg.Equals("--start-stop-video", StringComparison.OrdinalIgnoreCase))
                        startStop = true;
                    else if (arg.Equals("--exit", StringComparison.OrdinalIgnoreCase))
                        exit = true;
                    else if (arg.Equals("--cardDataPath", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                        cardDataPath = args[++i];
                    else if (arg.Equals("s", StringComparison.OrdinalIgnoreCase))
                        captureValue = nameof(HotkeyType.RectRegion);
                }

                // Precedence is exit, pause, stop, start-stop, then capture; for example
                // "--pause-video --exit" yields Exit and any capture value is discarded.
                if (exit)
                    return new CaptureCommand { Type = CaptureCommandType.Exit };

                if (pause)
                    return new CaptureCommand { Type = CaptureCommandType.PauseVideo };

                if (stop)
                    return new CaptureCommand { Type = CaptureCommandType.StopVideo };

                if (startStop)
                    return new CaptureCommand { Type = CaptureCommandType.StartStopVideo };

                if (string.IsNullOrWhiteSpace(captureValue))
                    return null;

                // An unrecognised capture value makes the whole command null, so nothing runs.
                if (!TryParseHotkeyType(captureValue, out var hotkeyType))
                    return null;

                var cardData = CaptureRunner.TryLoadScreenshotRequest(cardDataPath);
                return new CaptureCommand
                {
                    Type = CaptureCommandType.Capture,
                    Hotkey = hotkeyType,
                    CardData = cardData
                };
            }

            /// <summary>
            /// Unlike the flag names, values are matched case-sensitively after trimming: "
            /// FullScreen " succeeds, but "fullscreen" returns false and sets HotkeyType.None.
            /// </summary>
            private static bool TryParseHotkeyType(string value, out HotkeyType type)
            {
                switch (value?.Trim())
                {
                    case nameof(HotkeyType.RectRegion):
                        type = HotkeyType.RectRegion;
                        return true;
                    case nameof(HotkeyType.Panorama):
                        type = HotkeyType.Panorama;
                        return true;
                    case nameof(HotkeyType.FullScreen):
                        type = HotkeyType.FullScreen;
                        return true;
                    case nameof(HotkeyType.ActiveWin):
                        type = HotkeyType.ActiveWin;
                        return true;
                    case nameof(HotkeyType.CustomWin):
                        type = HotkeyType.CustomWin;
                        return true;
                    case nameof(HotkeyType.RegionVideo):
                        type = HotkeyType.RegionVideo;
                        return true;
                    case nameof(HotkeyType.FullScreenVideo):
                        type = HotkeyType.FullScreenVideo;
                        return true;
                    case nameof(HotkeyType.ActiveWinVideo):
                        type = HotkeyType.ActiveWinVideo;
                        return true;
                    case nameof(HotkeyType.CustomWinVideo):
                        type = HotkeyType.CustomWinVideo;
                        return true;
                    default:
                        type = HotkeyType.None;
                        return false;
                }
            }
        }

        /// <summary>
        /// Always runs on the UI thread; the null-conditional calls skip the action when dependency
        /// setup did not create a runner.
        /// </summary>
        private void ExecuteCommand(CaptureCommand command)
        {
            if (command == null)
                return;

            switch (command.Type)
            {
                case CaptureCommandType.Exit:
                    Shutdown();
                    break;
                case CaptureCommandType.PauseVideo:
                    captureRunner?.ToggleVideoPause();
                    break;
                case CaptureCommandType.StopVideo:
                    captureRunner?.StopVideoRecording();
                    break;
                case CaptureCommandType.StartStopVideo:
                    captureRunner?.ToggleVideoRecording();
                    break;
                case CaptureCommandType.Capture:
                    // Settings are reloaded only for captures, not for the video pause, stop or
                    // toggle commands.
                    RefreshRuntimeSettings();
                    if (command.Hotkey.HasValue)
                        captureRunner?.RunCapture(command.Hotkey.Value, command.CardData);
                    break;
            }
        }

        /// <summary>
        /// Keeps the current settings and runner when the file is missing or fails to load.
        /// Otherwise it replaces the CaptureRunner on every capture, even when nothing in the file
        /// changed.
        /// </summary>
        private void RefreshRuntimeSettings()
        {
            var path = Path.Combine(Globals.AppDir, SettingsFileName);
            if (!File.Exists(path))
                return;

            var reloaded = Settings.GetSettings(SettingsFileName, true);
            if (reloaded == null)
                return;

            // Drop the authorization when the user changed, then recreate the
            // runner with the reloaded settings.
            if (!string.Equals(settings?.UserData, reloaded.UserData, StringComparison.Ordinal))
                client.DefaultRequestHeaders.Authorization = null;
            // Authorization is cleared only when UserData differs by ordinal comparison; two null
            // values count as equal.
            settings = reloaded;
            CriticalErrorReporter.Configure(settings, "SnapCore");
            captureRunner = new CaptureRunner(settings, client);
        }

        private void StartIdleShutdownMonitor()
        {
            // A one-second tick bounds how long after the idle hour the host actually exits.
            idleShutdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            idleShutdownTimer.Tick += (_, __) => CheckIdleShutdown();
            idleShutdownTimer.Start();
        }

        private void StartOwnerWatchdog()
        {
            // Close the host once the owning process is gone.
            ownerWatchdogTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            ownerWatchdogTimer.Tick += (_, __) =>
            {
                // Checked every two seconds, so the host exits within about two seconds of the
                // owner ending.
                if (!IsOwnerAlive())
                {
                    // Stopping the timer first keeps further ticks from calling Shutdown again.
                    try { ownerWatchdogTimer?.Stop(); } catch { }
                    Shutdown();
                }
            };
            ownerWatchdogTimer.Start();
        }

        /// <summary>
        /// Only positive numbers are accepted. The binding is replaced only when a valid PID is
        /// present, and the start ticks are replaced along with it. For example, "--ownerPid 4120"
        /// alone binds PID 4120 and clears earlier start ticks, while a later call without
        /// --ownerPid leaves the previous binding intact.
        /// </summary>
        private void ApplyOwnerBindingFromArgs(string[] args)
        {
            if (args == null || args.Length == 0)
                return;

            int? pid = null;
            long? startTicks = null;

            for (var i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("--ownerPid", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    if (int.TryParse(args[++i], out var v) && v > 0)
                        pid = v;
                }
                else if (args[i].Equals("--ownerStartTicks", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    if (long.TryParse(args[++i], out var v) && v > 0)
                        startTicks = v;
                }
            }

            if (pid.HasValue)
            {
                ownerPid = pid;
                ownerStartTicksUtc = startTicks;
            }
        }

        private bool IsOwnerAlive()
        {
            if (!ownerPid.HasValue)
                return true; // No explicit owner binding.

            try
            {
                using (var p = System.Diagnostics.Process.GetProcessById(ownerPid.Value))
                {
                    // An exited process with this PID counts as the owner being gone.
                    if (p == null || p.HasExited)
                        return false;

                    // Guard against PID reuse using captured process creation time.
                    if (ownerStartTicksUtc.HasValue)
                    {
                        try
                        {
                            // The owner must pass its start time as UTC ticks; a local-time value
                            // would never match and would end the host on the next tick.
                            var actualStart = p.StartTime.ToUniversalTime().Ticks;
                            // A different start time means the PID now belongs to another process.
                            if (actualStart != ownerStartTicksUtc.Value)
                                return false;
                        }
                        catch
                        {
                            // If we cannot read start time, still rely on exited flag above.
                        }
                    }

                    return true;
                }
            }
            catch
            {
                // Process no longer exists (or access denied).
                return false;
            }
        }

        /// <summary>
        /// The host quits only after a full hour in which no tick saw pending transfers or open
        /// windows.
        /// </summary>
        private void CheckIdleShutdown()
        {
            // Do not quit while transfers are still pending.
            if (TryGetPendingTransfers() > 0)
            {
                lastWindowSeenUtc = DateTime.UtcNow;
                return;
            }

            // Keep the resident host available while any window is open.
            if (Current.Windows.Count > 0)
            {
                lastWindowSeenUtc = DateTime.UtcNow;
                return;
            }

            if (DateTime.UtcNow - lastWindowSeenUtc > IdleShutdownAfter)
            {
                try { idleShutdownTimer?.Stop(); } catch { }
                Shutdown();
            }
        }

        /// <summary>
        /// Any failure, a missing property or a non-int value yields 0, which the idle check treats
        /// as nothing pending.
        /// </summary>
        private static int TryGetPendingTransfers()
        {
            try
            {
                // Internal counter in the core library (PendingTransferCount).
                var pendingProp = typeof(InstanceManager)
                    .GetProperty("PendingTransferCount", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                var value = pendingProp?.GetValue(null);
                // The property is read with BindingFlags.NonPublic and Static, so it must stay a
                // static, non-public int on InstanceManager.
                if (value is int i) return i;
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Every handler wraps its reporting in try/catch so a failure while logging cannot raise a
        /// second exception.
        /// </summary>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                CriticalErrorReporter.ReportCriticalObject(
                    "SnapCore.App.OnUnhandledException",
                    e?.ExceptionObject,
                    e?.IsTerminating ?? false);

                var ex = e?.ExceptionObject as Exception;
                var text = ex?.ToString() ?? e?.ExceptionObject?.ToString();
                WriteErrorLog($"SnapCore.App.OnUnhandledException: неперехваченное исключение AppDomain. Exception: {text}");
            }
            catch
            {
            }
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                CriticalErrorReporter.ReportCritical("SnapCore.App.OnDispatcherUnhandledException", e.Exception);
                WriteErrorLog($"SnapCore.App.OnDispatcherUnhandledException: неперехваченное исключение UI-потока. Exception: {e.Exception}");
            }
            catch
            {
            }
            // Marking the exception handled keeps the dispatcher and the resident host running
            // instead of letting WPF end the process.
            e.Handled = true;
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                CriticalErrorReporter.ReportCritical("SnapCore.App.OnUnobservedTaskException", e.Exception);
                WriteErrorLog($"SnapCore.App.OnUnobservedTaskException: ненаблюдаемое исключение фоновой задачи. Exception: {e.Exception}");
                // SetObserved stops the unobserved exception from escalating further.
                e.SetObserved();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends one line with a local timestamp, creating the folder on first use; any I/O
        /// failure is silently dropped.
        /// </summary>
        private static void WriteErrorLog(string message)
        {
            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelleNix", "Journal");
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                var path = Path.Combine(folder, "FutureCap.log");
                File.AppendAllText(path, $"{DateTime.Now}: {message}\r\n", Encoding.Default);
            }
            catch
            {
            }
        }

        #region IPC

        /// <summary>
        /// Declared async void and not awaited, so OnStartup continues while the loop runs on the
        /// thread pool. The inner catch absorbs per-connection errors, so the outer catch sees only
        /// failures outside it.
        /// </summary>
        private async void StartIpcServer()
        {
            try
            {
                await Task.Run(async () =>
                {
                    while (true)
                    {
                        try
                        {
                            // A fresh server stream is created for each connection, so one client
                            // is served at a time with a 100 ms pause between connections.
                            using (var pipe = new NamedPipeServerStream(PipeName))
                            {
                                await pipe.WaitForConnectionAsync();
                                using (var br = new BinaryReader(pipe, Encoding.UTF8))
                                {
                                    // The wire format is an Int32 count followed by that many
                                    // length-prefixed UTF-8 strings, exactly what
                                    // SendArgsToRunningInstance writes with BinaryWriter.
                                    var c = br.ReadInt32();
                                    var args = new List<string>();
                                    for (var i = 0; i < c; i++)
                                        args.Add(br.ReadString());
                                    // Because ProcessArgs blocks on Dispatcher.Invoke, the next
                                    // connection is not accepted until this command has run on the
                                    // UI thread.
                                    ProcessArgs(args.ToArray());
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Keep the IPC loop alive when a single pipe connection fails.
                        }

                        await Task.Delay(100);
                    }
                });
            }
            catch (Exception ex)
            {
                CriticalErrorReporter.ReportCritical("SnapCore.App.StartIpcServer", ex);
                WriteErrorLog($"SnapCore.App.StartIpcServer: фатальная ошибка IPC-сервера именованного канала. Exception: {ex}");
            }
        }

        /// <summary>
        /// Writes the same format the pipe server reads; a missing host, a timeout or a write error
        /// is swallowed so the secondary instance can still exit.
        /// </summary>
        private static void SendArgsToRunningInstance(string[] args)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", PipeName))
                {
                    // Waits up to 5000 ms for the resident host's pipe before giving up.
                    pipe.Connect(5000);
                    using (var bw = new BinaryWriter(pipe, Encoding.UTF8))
                    {
                        bw.Write(args.Length);
                        foreach (var a in args)
                            bw.Write(a);
                    }
                }
            }
            catch (Exception)
            {
                // Running instance is not available or did not consume the request.
            }
        }

        #endregion
    }
}
