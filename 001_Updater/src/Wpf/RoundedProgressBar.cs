using System.Windows.Controls;

namespace Updater.Wpf
{
    public class RoundedProgressBar : ProgressBar
    {
    }
}
