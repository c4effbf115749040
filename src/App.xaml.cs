/*
 * Starts the launcher process. A static constructor repairs launcher files and adds a fallback for
 * assemblies that fail to bind. OnStartup then configures networking, culture and crash handlers,
 * and takes a single-instance lock. A second copy signals the first copy to restore its window and
 * shuts down. The first copy starts its services, most of them guarded so that one failure doesn't
 * stop startup, and listens for later activation signals. The lock field is the shared state:
 * RelaunchElevated and OnExit release it, and only a copy that still holds it at exit removes the
 * session files.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using Quavilia.Libs;
using Quavilia.Windows;

namespace Quavilia
{
    public partial class App : Application
    {
        /// <summary>
        /// Runs once, before any other App member. A failed repair is swallowed so the process
        /// still starts.
        /// </summary>
        static App()
        {
            try { LauncherFiles.Repair(); } catch { }
            // The handler is called only when normal binding fails to find an assembly.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromAppDirectory;
        }

        static Assembly ResolveFromAppDirectory(object sender, ResolveEventArgs args)
        {
            try
            {
                string name = new AssemblyName(args.Name).Name;
                // Satellite resource lookups are declined, so a missing culture resource falls
                // back in the usual way and isn't logged as a binding problem.
                if (string.IsNullOrEmpty(name) || name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
                    return null;

                string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".dll");
                if (!File.Exists(dll)) return null;

                var asm = Assembly.LoadFrom(dll);
                Logger.Warn($"Resolved '{args.Name}' to {name}.dll v{asm.GetName().Version} " +
                            "from the app folder — a binding redirect is missing or stale.");
                return asm;
            }
            catch (Exception ex)
            {
                Logger.Debug("AssemblyResolve fallback failed for " + args.Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Held for the whole run.
        /// </summary>
        private SingleInstance _instanceLock;

        /// <summary>
        /// COMException.HResult is a signed int, so the high-bit value needs the unchecked cast.
        /// Only IsBenignDwmGlitch compares against it.
        /// </summary>
        const int DwmCompositionDisabled = unchecked((int)0x80263001);

        /// <summary>
        /// Networking, culture and crash handlers are set first, before anything can make requests,
        /// build UI or throw. The instance check comes next so that a second copy does no further
        /// work.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            ConfigureNetworking();
            ConfigureCulture();
            HookCrashHandlers();

            // A launch with --post-update waits up to 15 seconds for the lock. Any other launch
            // tries once and doesn't wait.
            bool postUpdate = e.Args?.Contains("--post-update") == true;
            _instanceLock = SingleInstance.Acquire(postUpdate ? TimeSpan.FromSeconds(15) : TimeSpan.Zero);

            // A losing copy nulls the field after disposing the lock, and OnExit treats the null
            // as "doesn't own the session files".
            if (!_instanceLock.IsFirstInstance)
            {
                _instanceLock.SignalFirstInstance();
                _instanceLock.Dispose();
                _instanceLock = null;
                Shutdown();
                return;
            }

            // Runs only in the instance that holds the lock.
            SelfUpdater.CleanupAfterUpdate(e.Args);

            ReportRepairedFiles();

            // Each service gets its own try, so a failure in one doesn't keep the others or the
            // window from starting.
            try { PlayTicket.Initialize(); } catch { }

            try { AntiCheatReports.Initialize(); AntiCheatReports.StartForwarding(); } catch { }

            try { ItemIconPaths.WarmStart(); } catch { }
            try { MarketItemNames.EnsureLoadedAsync(); } catch { }

            try { WheelBubble.Initialize(); } catch { }

            base.OnStartup(e);
            BeginActivationListener();

            try { DiscordPresence.Initialize(); }
            catch (Exception ex) { Logger.Debug("Discord init failed: " + ex.Message); }

            try { HardwareFingerprint.Warm(); }
            catch (Exception ex) { Logger.Debug("Fingerprint warm failed: " + ex.Message); }
        }

        /// <summary>
        /// Restores the main window from the tray when another launch
        /// signals this instance.
        /// </summary>
        void BeginActivationListener()
        {
            // The callback touches the window, so it goes through the UI dispatcher. A null main
            // window makes it a no-op, and failures are logged instead of being thrown back into
            // the listener.
            _instanceLock?.StartActivationListener(() =>
            {
                try
                {
                    Dispatcher.Invoke(() => Statics.mainWindow?.RestoreFromTray());
                }
                catch (Exception ex)
                {
                    Logger.Warn("Activation surface failed", ex);
                }
            });
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try { DiscordPresence.Shutdown(); } catch { }

            // The field is null in a copy that bowed out at startup and after a successful
            // elevated relaunch. In both cases the session files are left alone.
            bool ownsSession = _instanceLock != null;
            _instanceLock?.Dispose();
            _instanceLock = null;

            // A copy that bowed out leaves its session files to the one
            // running it.
            if (ownsSession) Launcher.RemoveSessionFilesOnExit();

            base.OnExit(e);
        }

        /// <summary>
        /// Restarts the process elevated.
        /// Returns true when the elevated instance started and the caller
        /// should shut this one down.
        /// </summary>
        public bool RelaunchElevated()
        {
            try
            {
                // MainModule can be null. If there's no path, the method returns false before the
                // lock is touched.
                string exe = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(exe)) return false;

                // The "runas" verb with shell execute shows the UAC prompt. A declined prompt
                // throws Win32Exception.
                var psi = new ProcessStartInfo(exe)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = Path.GetDirectoryName(exe),
                };

                // Free the lock first: on this path the caller ends the
                // process without waiting for OnExit, and the elevated copy
                // would otherwise find this one still alive and bow out.
                _instanceLock?.Dispose();
                _instanceLock = null;

                Process.Start(psi);
                Shutdown();
                return true;
            }
            catch (Win32Exception)
            {
                // UAC declined or unavailable — reacquire and carry on unelevated.
                _instanceLock = SingleInstance.Acquire(TimeSpan.Zero);
                // The earlier listener was started on the lock object disposed above, so it is
                // started again on the new one.
                BeginActivationListener();
                return false;
            }
            catch (Exception ex)
            {
                // Other failures are logged and return false.
                Logger.Error("RelaunchElevated failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Raises the per-host connection limit to at least 64 (the usual default of 2 becomes 64,
        /// and a higher existing value is kept). It also turns off the Expect: 100-continue
        /// handshake and Nagle batching, drops idle connections after 30 seconds and enables TLS
        /// 1.0 through 1.2. A failure is logged and startup continues.
        /// </summary>
        static void ConfigureNetworking()
        {
            try
            {
                ServicePointManager.DefaultConnectionLimit = Math.Max(64, ServicePointManager.DefaultConnectionLimit);
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.UseNagleAlgorithm = false;
                ServicePointManager.MaxServicePointIdleTime = 30000;
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch (Exception ex)
            {
                Logger.Warn("ServicePointManager configuration failed", ex);
            }
        }

        /// <summary>
        /// WPF elements default to en-US for Language, which governs formatting in bindings.
        /// Overriding the metadata makes every element follow the current UI culture. WPF rejects a
        /// second override for the same type, so this may run only once per process.
        /// </summary>
        static void ConfigureCulture()
        {
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag)));
        }

        /// <summary>
        /// Walks the InnerException chain, so a composition error wrapped in another exception
        /// still counts as benign.
        /// </summary>
        static bool IsBenignDwmGlitch(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
                if (e is COMException com && com.HResult == DwmCompositionDisabled)
                    return true;
            return false;
        }

        void HookCrashHandlers()
        {
            // Every UI-thread exception is marked handled, so the app keeps running. The
            // composition glitch is dropped with a debug line. Everything else is logged, reported
            // and shown in a dialog.
            DispatcherUnhandledException += (s, ex) =>
            {
                if (IsBenignDwmGlitch(ex.Exception))
                {
                    Logger.Debug("Ignored a transient desktop-composition error from " +
                                 "WindowChrome (DWM restart or remote-session change); the window is unaffected.");
                    ex.Handled = true;
                    return;
                }
                Logger.Error("Unhandled UI exception", ex.Exception);
                ReportCrash("Dispatcher", ex.Exception);
                // Gives a library name when the exception comes from a launcher file that can't be
                // loaded. Otherwise it gives null, which selects the generic message.
                string broken = LauncherFiles.UnloadableLibrary(ex.Exception);
                ThemedDialog.Show(broken != null
                    ? $"{broken} is damaged or missing, and the launcher couldn't replace it.\n\n" +
                      "Run the launcher as administrator, or download it again from game-portal.example."
                    : "Something went wrong. See the launcher log for details.",
                broken != null ? "Launcher file damaged" : "Unexpected error",
                MessageBoxButton.OK, MessageBoxImage.Hand);
                ex.Handled = true;
            };

            // A domain-level exception can't be handled here, only logged and reported.
            // ExceptionObject may not be an Exception, and then null is passed on and ReportCrash
            // sends nothing.
            AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
            {
                var exception = ex.ExceptionObject as Exception;
                Logger.Error("Unhandled domain exception", exception);
                ReportCrash("AppDomain", exception);
            };

            TaskScheduler.UnobservedTaskException += (s, ex) =>
            {
                Logger.Warn("Unobserved task exception", ex.Exception);
                ReportCrash("TaskScheduler", ex.Exception);
                // Marking the exception observed keeps the runtime from escalating it.
                ex.SetObserved();
            };
        }

        /// <summary>
        /// Reports each launcher file repaired this session.
        /// </summary>
        static void ReportRepairedFiles()
        {
            try
            {
                foreach (string file in LauncherFiles.Repaired)
                {
                    string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
                    // Reuses the crash-report call with no user id. "file-repair" takes the source
                    // slot, the fixed text takes the type slot and the file path takes the message
                    // slot. The returned task isn't awaited.
                    ApiHandler.SubmitCrashReportAsync("", version, Environment.OSVersion.VersionString,
                        "file-repair", "Launcher file repaired", file, "");
                }
            }
            catch { }
        }

        /// <summary>
        /// Sends nothing for a null exception. Any failure while reporting is swallowed, so the
        /// crash handlers that call this can't throw from it.
        /// </summary>
        static void ReportCrash(string source, Exception ex)
        {
            try
            {
                if (ex == null) return;
                string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
                string os = Environment.OSVersion.VersionString;
                ApiHandler.SubmitCrashReportAsync(
                    Session.Current?.UserId ?? "",
                    version,
                    os,
                    source,
                    ex.GetType().FullName,
                    ex.Message,
                    ex.ToString());
            }
            catch { }
        }
    }
}
