/*
 * Starts the WPF application in one of two modes, chosen from the command-line arguments. In
 * headless mode it hooks up console output, runs the headless command and exits with that
 * command's exit code. In GUI mode it checks and, if the user agrees, rebuilds the database
 * format. It then registers the 1252 code page, builds the grading, data and license services, and
 * stops unless the license check passes. Finally it wires a MainViewModel into MainWindow,
 * restores the saved window placement, shows the window modally and writes the final placement
 * back as settings once the window closes.
 */
using Framework;
using System;
using System.Collections.Frozen;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Text;
using System.Windows;
using System.Windows.Markup;

namespace LORVEVEL
{
    public partial class App : Application
    {
        /// <summary>
        /// Matches the Win32 RECT layout of four ints in left, top, right, bottom order, so it can
        /// be passed by reference to MonitorFromRect.
        /// </summary>
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// Lower bound for restored width and height, so a saved width of 250 comes back as 400.
        /// </summary>
        private const int MinWindowDimension = 400;
        /// <summary>
        /// Makes MonitorFromRect return IntPtr.Zero, not the nearest monitor, when the rectangle
        /// touches no display; TryRestoreWindowPlacement depends on that zero.
        /// </summary>
        private const uint MONITOR_DEFAULTTONULL = 0x00000000;

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromRect([In] ref RECT lprc, uint dwFlags);

        public string myUniqueFileName;
        public string myUniqueFileNameMain;

        /// <summary>
        /// Each name reads DateTime.Now on its own, so the two tick prefixes can differ, while the
        /// .txt and -main.txt suffixes keep the names distinct even when the ticks match.
        /// </summary>
        public App()
        {
            myUniqueFileName = $"{DateTime.Now.Ticks}.txt";
            myUniqueFileNameMain = $"{DateTime.Now.Ticks}-main.txt";
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// -11 selects the standard output handle for GetStdHandle, and -1 tells AttachConsole to
        /// use the parent process's console.
        /// </summary>
        private const int StdOutputHandle = -11;
        private const int AttachParentProcess = -1;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Headless runs skip every GUI step below, including the database and license checks.
            // RunHeadless is not awaited, so the process ends only when it calls Shutdown with its
            // exit code.
            if (HeadlessArguments.IsHeadless(e.Args))
            {
                // No window: stay out of the GUI event pump and its exit-on-last-window logic.
                base.OnStartup(e);
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                RunHeadless(e.Args);
                return;
            }

            try
            {
                // hack to make the file name live for the duration of the main application
                Services.DataProcurer.myUniqueFileName = myUniqueFileName;
                Services.DataProcurer.myUniqueFileNameMain = myUniqueFileNameMain;

                base.OnStartup(e);
                // WPF formats bound dates and numbers with en-US by default; overriding the
                // Language metadata for every FrameworkElement makes them use the user's current
                // culture instead.
                FrameworkElement.LanguageProperty.OverrideMetadata(
                    typeof(FrameworkElement),
                    new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                // The window is created here but is shown only after the database and license
                // checks pass.
                var window = new MainWindow();


                var assembly = typeof(App).GetTypeInfo().Assembly;
                var assemblyFileVersion = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
                var productName = assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
                var persistenceService = new Services.PersistenceService();

                // When the stored database fails validation, Yes recreates it and No shuts the app
                // down before any service is built.
                if (!persistenceService.Validated)
                {
                    if (System.Windows.MessageBox.Show("The format of our database must be updated for this version. In some cases, you may have to re-import your projects. Continue?",
                        "LORVEVEL Compatibility Checker",
                        MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        persistenceService.RecreateDatabase();
                    }
                    else
                    {
                        Shutdown();
                        return;
                    }
                }

                // On .NET, code page 1252 is available only after CodePagesEncodingProvider is
                // registered, so registration must come before GetEncoding.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                Encoding encodingIfNoBOM = Encoding.GetEncoding(1252); // extended ASCII characters (such as Ö) won't import otherwise

                var gradingSchemeService = new Services.GradingSchemeService(persistenceService);

                var dataProcurer = new Services.DataProcurer(gradingSchemeService, myUniqueFileName, persistenceService, encodingIfNoBOM);

                var appManager = new Framework.AppManager(KeyLibrary.Products.APSchedulerExtensions, assemblyFileVersion, productName, "https://licensing.example/support/get_license.php");
                // A false result shuts the app down before a view model exists or the window is
                // shown.
                var authorized = appManager.CheckLicense(null, false, true);

                if (!authorized)
                {
                    Shutdown();
                    return;
                }

                var viewModel = new MainViewModel(dataProcurer, gradingSchemeService, persistenceService, productName, assemblyFileVersion, appManager);

                window.DataContext = viewModel;

                if (!TryRestoreWindowPlacement(window, persistenceService))
                {
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                // ShowDialog blocks until the main window closes, so the placement saved below is
                // the final one.
                window.ShowDialog();

                // Settings are written one at a time, and a failed write throws. The catch then
                // logs the error, shows it and shuts down, so settings after the failed one are
                // never written. Values use current-culture ToString, which matches the
                // current-culture TryParse in TryRestoreWindowPlacement.
                var writeSuccessState = persistenceService.SaveSetting(new Services.PersistenceService.AP6Setting("WindowState", window.WindowState.ToString()));
                if (!writeSuccessState) { throw new Exception("Error saving window state"); }
                var writeSuccessHeight = persistenceService.SaveSetting(new Services.PersistenceService.AP6Setting("WindowHeight", window.Height.ToString()));
                if (!writeSuccessHeight) { throw new Exception("Error saving window height"); }
                var writeSuccessWidth = persistenceService.SaveSetting(new Services.PersistenceService.AP6Setting("WindowWidth", window.Width.ToString()));
                if (!writeSuccessWidth) { throw new Exception("Error saving window width"); }
                var writeSuccessTop = persistenceService.SaveSetting(new Services.PersistenceService.AP6Setting("WindowTop", window.Top.ToString()));
                if (!writeSuccessTop) { throw new Exception("Error saving window top position"); }
                var writeSuccessLeft = persistenceService.SaveSetting(new Services.PersistenceService.AP6Setting("WindowLeft", window.Left.ToString()));
                if (!writeSuccessLeft) { throw new Exception("Error saving window left position"); }
            }
            catch (Exception ex)
            {
                // Every failure in GUI startup, including a failed settings write, ends here, is
                // shown in full to the user and closes the app.
                Log.Error(ex, "OnStartup error");
                MessageBox.Show("Error: " + ex.ToString(), "Error", MessageBoxButton.OK);
                Shutdown();
            }
        }

        /// <summary>
        /// Shows only a generic message; the exception held in e is not logged or displayed.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            //This happened when the project was close to finishing. I'm surprised a an Exception propogated to here
            //and wasn't handled appropriately.
            MessageBox.Show("Unhandled Error", "Error", MessageBoxButton.OK);
        }

        /// <summary>
        /// Headless entry point. Attaches to the parent's console when there is no
        /// standard output, runs the headless command and shuts down with its exit code.
        /// </summary>
        private async void RunHeadless(string[] args)
        {
            // When the process has no standard output handle, attaching to the parent console lets
            // output reach the terminal that launched it.
            if (GetStdHandle(StdOutputHandle) == IntPtr.Zero)
            {
                AttachConsole(AttachParentProcess);
            }

            // AutoFlush sends each write straight to the underlying stream, because nothing
            // flushes these writers before Shutdown.
            var stdout = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            var stderr = new StreamWriter(Console.OpenStandardError()) { AutoFlush = true };

            // Console.Out and Console.Error are replaced with null writers, so any other Console
            // writes in the process are dropped. Only the two writers handed to Headless.RunAsync
            // reach the real streams.
            Console.SetOut(TextWriter.Null);
            Console.SetError(TextWriter.Null);

            int exitCode;
            try
            {
                exitCode = await Headless.RunAsync(args, stdout, stderr);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "headless run failed");
                stderr.WriteLine("Error: " + ex.Message);
                // 6 is the exit code used when the headless command throws instead of returning
                // one.
                exitCode = 6;
            }

            Shutdown(exitCode);
        }

        /// <summary>
        /// Returns false, leaving the window untouched, when any of the four position settings is
        /// missing or unparsable, or when the saved rectangle lies on no monitor; the caller then
        /// centers the window. A missing WindowState alone does not block restoring.
        /// </summary>
        private static bool TryRestoreWindowPlacement(Window window, Services.PersistenceService persistenceService)
        {
            var top = persistenceService.ReadSetting(new Services.PersistenceService.AP6Setting("WindowTop"));
            var left = persistenceService.ReadSetting(new Services.PersistenceService.AP6Setting("WindowLeft"));
            var width = persistenceService.ReadSetting(new Services.PersistenceService.AP6Setting("WindowWidth"));
            var height = persistenceService.ReadSetting(new Services.PersistenceService.AP6Setting("WindowHeight"));
            var windowState = persistenceService.ReadSetting(new Services.PersistenceService.AP6Setting("WindowState"));

            if (top is null || left is null || width is null || height is null)
            {
                return false;
            }

            if (!double.TryParse(top, out var parsedTop)
                || !double.TryParse(left, out var parsedLeft)
                || !double.TryParse(width, out var parsedWidth)
                || !double.TryParse(height, out var parsedHeight))
            {
                return false;
            }

            // Clamping happens before the monitor test, so the monitor check uses the enlarged
            // size.
            parsedWidth = Math.Max(MinWindowDimension, parsedWidth);
            parsedHeight = Math.Max(MinWindowDimension, parsedHeight);

            // A restored rect on a since-disconnected or rearranged monitor comes back as IntPtr.Zero.
            var restoredRect = new RECT { Left = (int)parsedLeft, Top = (int)parsedTop, Right = (int)(parsedLeft + parsedWidth), Bottom = (int)(parsedTop + parsedHeight) };
            if (MonitorFromRect(ref restoredRect, MONITOR_DEFAULTTONULL) == IntPtr.Zero)
            {
                return false;
            }

            window.Top = parsedTop;
            window.Left = parsedLeft;
            window.Width = parsedWidth;
            window.Height = parsedHeight;
            // Only the exact text Maximized restores a maximized window. Minimized, Normal or a
            // missing value all open as Normal, so the app never starts minimized.
            window.WindowState = windowState == "Maximized" ? WindowState.Maximized : WindowState.Normal;

            return true;
        }
    }
}
