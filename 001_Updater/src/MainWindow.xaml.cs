/*
 * Shows the visible update window, which App creates only when the visibility argument isn't
 * "Hidden". The constructor sets an icon chosen by application type, binds a ViewModel built with
 * a language flag and keeps the window topmost. On Loaded the window is moved to the right edge of
 * the primary screen and centred vertically. ViewModel.Start is then queued on the dispatcher.
 */
using System;
using System.Windows;
using System.Drawing;
using Updater.Enums;
using Updater.Properties;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Controls;
using Updater.Wpf;

namespace Updater
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Joined with a file name, this gives the manifest resource name, e.g.
        /// "Updater.Resources.futurecap_16.png".
        /// </summary>
        private const string EmbeddedResourcePrefix = "Updater.Resources."; 
        public MainWindow()
        {
            InitializeComponent();
            // LoadImage reads App.ApplicationStarts, which App sets in AppValidation before this
            // window exists.
            LoadImage();
            // Создаем ViewModel с указанием языка данных
            bool isRussian = App.AppLanguage == Updater.Enums.Language.Russian;
            // English and German both pass false here.
            this.DataContext = new ViewModel(isRussian);
            Topmost = true;
            // Позиционируем окно справа по центру
            this.Loaded += MainWindow_Loaded;
        }

        private ImageSource LoadIconFromEmbeddedResource(string resourceName)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                // A name that isn't embedded returns null, and LoadImage assigns that null to Icon
                // as is.
                if (stream == null)
                    return null;

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = stream;
                // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                // when the using block ends.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
        }

        private void LoadImage()
        {
            switch(App.ApplicationStarts)
            {
                case ApplicationVar.Revit: Icon = LoadIconFromEmbeddedResource(EmbeddedResourcePrefix + "mellenix_16.png"); break;
                case ApplicationVar.FutureCap: Icon = LoadIconFromEmbeddedResource(EmbeddedResourcePrefix + "futurecap_16.png"); break;
                case ApplicationVar.FutureBI: Icon = LoadIconFromEmbeddedResource(EmbeddedResourcePrefix + "futurebi_16.png"); break;
                // The Undifined type leaves Icon unchanged.
                default: return;
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Устанавливаем режим позиции для ручного управления
            WindowStartupLocation = WindowStartupLocation.Manual;
            
            // Получаем размер основного экрана
            double screenWidth = SystemParameters.PrimaryScreenWidth;
            double screenHeight = SystemParameters.PrimaryScreenHeight;
            
            // Получаем размер окна
            double windowWidth = this.Width;
            double windowHeight = this.Height;
            
            // Позиционируем окно справа по центру
            this.Left = screenWidth - windowWidth;
            // Example: with a 1920x1080 screen and a 400x200 window, Left = 1520 and Top = 440.
            this.Top = (screenHeight - windowHeight) / 2;
            
            // Запускаем процесс обновления через ViewModel
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                var viewModel = DataContext as ViewModel;
                // Loaded priority lets this handler finish first, so the position is set before
                // Start runs.
                viewModel?.Start();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }
}
