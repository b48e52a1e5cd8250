/*
 * At startup the app enforces a single running instance through a named system mutex, shows a
 * splash window, and asks the licensing service for the license status while a minimum two-second
 * splash delay runs. A status that needs activation leads to a warning, the product site opening
 * in the browser, and a loop of activation dialogs that ends either in a valid license or in
 * shutdown. Only then is the maximized main window shown. The static mutex fields link startup to
 * exit, where the mutex is released only if this process created it. Global handlers report
 * unhandled errors in message boxes.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using TelneVan.Licensing;
using TelneVan.Views;

namespace TelneVan
{
    public partial class App : System.Windows.Application
    {
        // ================= Single instance =================
        private static System.Threading.Mutex? _mutex;
        /// <summary>
        /// True only when this process created the named mutex and with it received ownership;
        /// OnExit releases the mutex only in that case.
        /// </summary>
        private static bool _ownsMutex;
        /// <summary>
        /// Static guard so that a second startup pass in the same process shuts down instead of
        /// building another splash and main window.
        /// </summary>
        private static bool _booted;

        // Public API + links
        private const string ApiBase = "https://license-api.example";

        public App()
        {
            InitializeComponent();
            // Application.Current is already set by the base constructor at this point, so the
            // handlers can attach to it.
            HookGlobalHandlers();
        }

        protected override async void OnStartup(System.Windows.StartupEventArgs e)
        {
            try
            {
                // ---- SINGLE INSTANCE ----
                _mutex = new System.Threading.Mutex(true, "BrataZo_QuareLin_SingleInstance", out var createdNew);
                // Initial ownership was requested, but the mutex is owned only if createdNew is
                // true; otherwise another process already holds it.
                _ownsMutex = createdNew;

                if (!createdNew)
                {
                    System.Windows.MessageBox.Show("QuareLin is already running.");
                    // Do not call ReleaseMutex here (we don't own it)
                    _mutex.Dispose();
                    _mutex = null;
                    Shutdown(0);
                    return;
                }

                // AFTER SINGLE-INSTANCE CHECK (critical)
                if (_booted)
                {
                    Shutdown(0);
                    return;
                }

                _booted = true;

                var splash = new SplashWindow();
                splash.Show();

                // The delay starts before the license check, so both run together: a check taking
                // 0.5 s leaves 1.5 s of waiting, and a check taking 3 s adds no wait at all.
                var minSplashDelay = Task.Delay(TimeSpan.FromSeconds(2.0));

                try
                {
                    var svc = new LicensingService(ApiBase);
                    // The second tuple element is discarded; only the status decides what follows.
                    var (licStatus, _) = await svc.LoadStatusAsync(ApiBase);
                    // Any status other than these four goes straight to the main window after the
                    // splash delay.
                    bool needActivation =
                        licStatus == LicenseStatus.NeedActivation ||
                        licStatus == LicenseStatus.Expired ||
                        licStatus == LicenseStatus.TamperedOrReinstall ||
                        licStatus == LicenseStatus.InternetRequired;

                    if (needActivation)
                    {
                        await minSplashDelay;
                        splash.Hide();

                        System.Windows.MessageBox.Show(
                            licStatus == LicenseStatus.InternetRequired
                                ? "Internet is required to validate your license.\nPlease connect internet and try again."
                                : "License is not valid / expired.\nPlease activate or renew.\nVisit https://product-site.example",
                            "License",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        // Auto open website
                        Process.Start(new ProcessStartInfo("https://product-site.example") { UseShellExecute = true });

                        // Repeats until the service reports Active or Perpetual. Any other
                        // status after a dialog re-prompts, and only cancelling the dialog leaves
                        // the loop.
                        while (true)
                        {
                            var dlg = new ActivationDialog { Owner = splash, ApiBase = ApiBase };
                            bool? ok = dlg.ShowDialog();
                            // False and null both count as cancel, which closes the splash and
                            // ends the app with exit code 0.
                            if (ok != true)
                            {
                                splash.Close();
                                Shutdown(0);
                                return;
                            }

                            (licStatus, _) = await svc.LoadStatusAsync(ApiBase);
                            if (licStatus == LicenseStatus.Active || licStatus == LicenseStatus.Perpetual)
                                break;

                            System.Windows.MessageBox.Show(
                                "Activation did not complete. Please try again.",
                                "Activation",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                        }
                    }
                    else
                    {
                        await minSplashDelay;
                    }

                    var main = new MainWindow();
                    // The main window is created and made the application's main window before the
                    // splash is closed.
                    System.Windows.Application.Current.MainWindow = main;
                    splash.Close();

                    main.WindowState = WindowState.Maximized;
                    main.Show();
                }
                catch (Exception ex)
                {
                    // Errors from the license check, the dialogs or window creation land here; the
                    // splash is closed before the error text is shown, and the app exits with code
                    // -1.
                    splash.Close();
                    System.Windows.MessageBox.Show(ex.ToString(), "Startup Error");
                    Shutdown(-1);
                }
            }
            catch (Exception ex)
            {
                // Catches failures that happen before the inner try, such as mutex creation or
                // building and showing the splash.
                System.Windows.MessageBox.Show(ex.ToString(), "Fatal");
                Shutdown(-1);
            }
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            try
            {
                // ReleaseMutex throws if the calling thread does not own the mutex, so it is
                // called only when this process acquired it at startup.
                if (_ownsMutex && _mutex != null)
                    _mutex.ReleaseMutex();
            }
            catch { /* ignore release errors on messy exits */ }
            finally
            {
                // Runs even when release throws, so the handle is disposed and the static state is
                // cleared before the base exit logic.
                _mutex?.Dispose();
                _mutex = null;
                _ownsMutex = false;
                base.OnExit(e);
            }
        }

        // -------- Helpers --------
        private static void HookGlobalHandlers()
        {
            AppDomain.CurrentDomain.UnhandledException += (s, ev) =>
            {
                // This handler only reports the error; it cannot stop the process from
                // terminating.
                System.Windows.MessageBox.Show(ev.ExceptionObject?.ToString() ?? "Unknown fatal", "Unhandled");
            };

            System.Windows.Application.Current.DispatcherUnhandledException += (s, ev) =>
            {
                System.Windows.MessageBox.Show(ev.Exception.ToString(), "UI Exception");
                // Marking the exception handled keeps the dispatcher and the app running after the
                // message box.
                ev.Handled = true;
            };

            TaskScheduler.UnobservedTaskException += (s, ev) =>
            {
                // Marks the faulted task's exception as observed without showing anything to the
                // user.
                ev.SetObserved();
            };
        }
    }
}
