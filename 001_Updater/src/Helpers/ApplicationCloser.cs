using System;
using System.Windows;

namespace Updater.Helpers
{
    public static class ApplicationCloser
    {
        // Shutdown goes through the dispatcher, so OnExit runs on the thread that owns the mutex.
        public static void SafeClose()
        {
            var app = Application.Current;
            app?.Dispatcher.BeginInvoke(new Action(() => app.Shutdown()));
        }
    }
}
