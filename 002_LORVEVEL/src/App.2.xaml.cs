using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Markup;
using LORVEVEL.Services;
using UtilFs;
using Framework;
using KeyLibrary;

namespace LORVEVEL;

/// <summary>
/// App.xaml の相互作用ロジック
/// </summary>
public partial class App : System.Windows.Application
{
    public string myUniqueFileName;
    public string myUniqueFileNameMain;

    public App()
    {
        // Tick counts give each run its own file names. The two reads may differ by a few ticks.
        myUniqueFileName = $"{DateTime.Now.Ticks}.txt";
        myUniqueFileNameMain = $"{DateTime.Now.Ticks}-main.txt";
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            // Set before any DataProcurer is constructed.
            DataProcurer.myUniqueFileName = myUniqueFileName;
            DataProcurer.myUniqueFileNameMain = myUniqueFileNameMain;

            base.OnStartup(e);

            // Must run before any FrameworkElement exists, so it comes before the window is
            // created at 56. Without it, WPF bindings format numbers and dates as en-US rather
            // than the user's culture.
            FrameworkElement.LanguageProperty.OverrideMetadata(
              typeof(FrameworkElement),
              new FrameworkPropertyMetadata(
                XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            var mainWindow = new MainWindow();
            var version = typeof(App).GetTypeInfo().Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
            var title = typeof(App).GetTypeInfo().Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
            var persistenceService = new PersistenceService();
            if (!persistenceService.Validated)
            {
                if (MessageBox.Show(
                    "The format of our database must be updated for this version. " +
                    "In some cases, you may have to re-import your projects. " +
                    "Continue?",
                    "LORVEVEL Compatibility Checker",
                    MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    persistenceService.RecreateDatabase();
                }
                else
                {
                    return;
                }
            }

            // On .NET 6, code page 1252 is unavailable until this provider is registered, and the
            // GetEncoding call below would throw.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var fileEncoding = Encoding.GetEncoding(1252);

            var gradingSchemeService = new GradingSchemeService(persistenceService);
            var procurer = new DataProcurer(gradingSchemeService, myUniqueFileName, persistenceService, fileEncoding);
            var appManager = new AppManager(KeyLibrary.Products.lorvevel, version, title, "https://licensing.example/lorvevel_eap.php");

            if (!appManager.CheckLicense(null, false, true))
            {
              Shutdown();
              return;
            }

            var mainViewModel = new MainViewModel(procurer, gradingSchemeService, persistenceService, title, version, appManager);
            mainWindow.DataContext = mainViewModel;

            string? savedSetting;

            savedSetting = persistenceService.ReadSetting(new PersistenceService.AP6Setting("WindowTop"));
            if (savedSetting != null && double.TryParse(savedSetting, out double top))
            {
                mainWindow.Top = top;
            }
            savedSetting = persistenceService.ReadSetting(new PersistenceService.AP6Setting("WindowLeft"));
            if (savedSetting != null && double.TryParse(savedSetting, out double left))
            {
                mainWindow.Left = left;
            }
            savedSetting = persistenceService.ReadSetting(new PersistenceService.AP6Setting("WindowState"));
            if (savedSetting != null)
            {
                // Matches the WindowState.ToString() value saved after the window closes.
                if (savedSetting.ToString().Equals("Maximized"))
                {
                    mainWindow.WindowState = WindowState.Maximized;
                }
                else
                {
                    // Size is restored only when a state was saved and it is not maximized. A
                    // maximized window keeps its default restore size.
                    savedSetting = persistenceService.ReadSetting(new PersistenceService.AP6Setting("WindowHeight"));
                    if (savedSetting != null && double.TryParse(savedSetting, out double height))
                    {
                        mainWindow.Height = height;
                    }
                    savedSetting = persistenceService.ReadSetting(new PersistenceService.AP6Setting("WindowWidth"));
                    if (savedSetting != null && double.TryParse(savedSetting, out double width))
                    {
                        mainWindow.Width = width;
                    }
                }
            }

            // Blocks until the window closes, so the settings below record the final size and
            // position.
            mainWindow.ShowDialog();

            // The first failed save throws to the catch below, and the keys after it are not
            // saved.
            if (!persistenceService.SaveSetting(new PersistenceService.AP6Setting("WindowState", mainWindow.WindowState.ToString())))
            {
                throw new Exception("Error saving window state");
            }
            // ToString and the TryParse calls above both use the current culture, so values
            // round-trip only while that culture stays the same.
            if (!persistenceService.SaveSetting(new PersistenceService.AP6Setting("WindowHeight", mainWindow.Height.ToString())))
            {
                throw new Exception("Error saving window height");
            }
            if (!persistenceService.SaveSetting(new PersistenceService.AP6Setting("WindowWidth", mainWindow.Width.ToString())))
            {
                throw new Exception("Error saving window width");
            }
            if (!persistenceService.SaveSetting(new PersistenceService.AP6Setting("WindowTop", mainWindow.Top.ToString())))
            {
                throw new Exception("Error saving window top position");
            }
            if (!persistenceService.SaveSetting(new PersistenceService.AP6Setting("WindowLeft", mainWindow.Left.ToString())))
            {
                throw new Exception("Error saving window left position");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "OnStartup error");
            MessageBox.Show("Error: " + ex.ToString(), "Error", MessageBoxButton.OK);
            Shutdown();
        }
    }

    /// <summary>
    /// Only shows a message. The exception is not logged here.
    /// </summary>
    void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        MessageBox.Show("Unhandled Error", "Error", MessageBoxButton.OK);
    }
}
