/*
 * Drives a WPF updater window: it waits for or ends a parent process, finds or downloads an MSI
 * setup file, checks it with App.IsMsiFileBroken and SigVerit.VerifyDigitalSignature, runs
 * msiexec, and closes the window. Start chooses the entry path. With a known parent process it
 * waits for that process's Exited event or for a one-second timer; otherwise it calls
 * StartUpdateProcessAsync directly, where an interlocked flag and a one-slot semaphore keep a
 * second concurrent run out. Downloads go through DownloadFileAsync, using an HttpClient from
 * CreateHttpClient whose proxy depends on system, environment and file settings. Progress is
 * shared state: a download fills it up to 65, then UpdateTimer adds one point every 400 ms during
 * install until it reaches 100 or StopProgressTimer cancels it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Linq;

using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Threading;
using Updater.Enums;
using Updater.Helpers;
using Updater.Wpf;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Authentication;
using System.Runtime.InteropServices;
namespace Updater
{
    /// <summary>
    /// Holds the bindable state of the updater window and runs the whole update workflow. Property
    /// setters raise PropertyChanged through ViewModelBase so bindings refresh, and the ru flag
    /// given to the constructor selects Russian or English for every status text.
    /// </summary>
    public class ViewModel : ViewModelBase
    {
        // Семафор для синхронизации запуска обновления
        private readonly SemaphoreSlim _updateProcessSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Holds only 0 or 1 and is changed only through Interlocked. A CompareExchange from 0 to 1
        /// lets the first arrival among Start, the Exited handler and the timer tick enter
        /// StartUpdateProcessAsync. The flag is set back to 0 on each exit from that method and in
        /// CloseWindow.
        /// </summary>
        private int _updateProcessStarted = 0; // Флаг для предотвращения множественного запуска
        /// <summary>
        /// Read in UpdateInstallFileAsync. While it is true, a failed first download gets up to
        /// five more attempts, and the retry loop checks it again after every attempt.
        /// </summary>
        private bool tryToLoad = true;
        /// <summary>
        /// All user-facing texts are fixed here once, so the language cannot change later. With a
        /// parent application name, the title shows App.ApplicationStarts as text and the first
        /// operation names that application; otherwise a generic title and the plain waiting text
        /// are used.
        /// </summary>
        public ViewModel(bool ru)
        {
            waitForCloseRvt = ru ? "Ожидание закрытия приложения" : "Waiting for application to close";
            if (!string.IsNullOrEmpty(App.ParentApplicationName))
            {
                Title = App.ApplicationStarts.ToString();
                OperationName = ru ? "Ожидание закрытия " + App.ParentApplicationName : "Waiting for " + App.ParentApplicationName + " to close";

            }
            else
            {
                Title = ru ? "Обновление" : "Update";
                OperationName = waitForCloseRvt;

            }
            MainMessage = ru ? "Идет обновление..." : "Update started...";
            corruptedFile = ru ? "Не удалось скачать файл обновления или он был поврежден!\nПопытка скачать файл обновления: " : "The update file could not be downloaded or it was corrupted!\nAttempt to download the update file: ";
            attemptToDownload = ru ? "Повторная попытка загрузить файл" : "Trying to download the file again";
            startInsall = ru ? "Начало установки" : "Starting installation";
            errLoad = ru ? "Не удалось загрузить обновление" : "Failed to download the update";
            succLoad = ru ? "Обновление загрузилось" : "The update has loaded";
            loadOperation = ru ? "Загрузка файла обновления" : "Downloading the update file";
            installOperation = ru ? "Установка файлов" : "Installing files";
            errSetup = ru ? "Не удалось запустить файл обновления" : "The update file could not be started";
            overSetup = ru ? "Установка успешно завершилась!" : "The installation ended";
            msiFileBroken = ru ? "Файл установка был сломан, повторая попытка установить" : "File installation was broken, trying to download/install again";
        }


        /// <summary>
        /// Запускает отладочный режим: только визуальный прогресс 0% -> 100%, без скачивания и установки.
        /// </summary>
        private async Task RunViewDebugProgressOnlyAsync()
        {
            // Cancels any running progress loop first, so the loop cannot move Progress at the
            // same time as this count.
            StopProgressTimer();
            var dispatcher = Application.Current?.Dispatcher;
            // Without a live dispatcher there is no UI thread to send updates to, so the method
            // ends at once.
            if (dispatcher == null || dispatcher.HasShutdownStarted) return;
            // The speed label and the text panel are hidden and the bar is reset on the UI thread
            // before counting starts.
            await dispatcher.InvokeAsync(() =>
            {
                IsShowSpeed = false;
                TextMessageVis = false;
                Progress = 0;
            });
            // Steps from 1 to 100 with 100 ms between steps, so a full run takes about ten
            // seconds; the loop stops early once the dispatcher begins or finishes shutting down.
            for (int p = 1; p <= 100; p++)
            {
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) break;
                // A fresh local for each pass gives the lambda a fixed value instead of the shared
                // loop variable.
                int value = p;
                await dispatcher.InvokeAsync(() => Progress = value);
                // ConfigureAwait(false) lets the loop resume off the UI thread, while every write
                // to Progress still goes through the dispatcher.
                await Task.Delay(100).ConfigureAwait(false);
            }
        }

        // Editable
        #region Properties

        /// <summary>
        /// True: visible
        /// False: Collapsed
        /// </summary>
        public bool ViewVis { get { return viewVis; } set { viewVis = value; RaisePropertyChanged(nameof(ViewVis)); } }

        /// <summary>
        /// Current window title
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Current main message
        /// </summary>
        public string MainMessage
        {
            get
            {
                return _mainMessage;
            }
            set
            {
                _mainMessage = value;
                RaisePropertyChanged(nameof(MainMessage));
            }
        }

        /// <summary>
        /// Current name of operation
        /// </summary>
        public string OperationName
        {
            get
            {
                return operationName;
            }
            set
            {
                operationName = value;
                RaisePropertyChanged(nameof(OperationName));
            }
        }

        /// <summary>
        /// Current progress of progressbar
        /// </summary>
        public double Progress
        {
            get
            {
                return progress;
            }
            set
            {
                progress = value;
                RaisePropertyChanged(nameof(Progress));
            }
        }


        /// <summary>
        /// True: show main message
        /// False: show progressbar
        /// </summary>
        public bool TextMessageVis
        {
            get
            {
                return textMessageVis;
            }
            set
            {
                textMessageVis = value;
                RaisePropertyChanged(nameof(TextMessageVis));
                // OperationNameVis is derived from TextMessageVis and has no setter, so its change
                // must be announced here or bindings to it would keep the old value.
                RaisePropertyChanged(nameof(OperationNameVis));
            }
        }
        /// <summary>
        /// Hide operationname, when show log
        /// </summary>
        public bool OperationNameVis { get => !TextMessageVis; }

        // Конвертируем байты в человеко читабельный текст
        private string HumanizeByteSize(long byteCount)
        {
            // Each unit is 1024 times the one before it, and place indexes this array directly.
            string[] suffix = { "B", "KB", "MB", "GB", "TB", "PB", "EB" }; //Longs run out around EB

            // The logarithm of zero is negative infinity, so zero is handled before the logarithm
            // is taken.
            if (byteCount == 0)
                return "0" + suffix[0];

            // The sign is set aside and restored at the end so the logarithm only sees a positive
            // value; for example, -2048 gives place 1, num 2 and the text -2KB.
            long bytes = Math.Abs(byteCount);
            // The floor of the base-1024 logarithm picks the largest unit not above the value:
            // 1536 gives a log of about 1.06, so place is 1 (KB).
            int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
            // Rounded to one decimal place: 1536 / 1024 = 1.5, so 1536 becomes 1.5KB.
            double num = Math.Round(bytes / Math.Pow(1024, place), 1);
            // ToString uses the current culture, so the decimal separator follows it.
            return (Math.Sign(byteCount) * num).ToString() + suffix[place];
        }

        // Конвертация байтов в КБ, ...
        private string HumanizeByteSize(double byteCount)
        {
            // NaN or infinity can come from a speed divided by zero elapsed seconds. These values
            // and zero return an empty string rather than 0B, so the speed label stays blank.
            if (double.IsNaN(byteCount) || double.IsInfinity(byteCount))
                return string.Empty;
            if (byteCount == 0) return string.Empty;
            // The fractional part is cut toward zero before the long overload formats the value.
            return HumanizeByteSize((long)byteCount);
        }

        /// <summary>
        /// Значения сетевой скорости (входящий трафик) 
        /// </summary>
        public string NetworkspeedValue
        {
            get
            {
                // Formats the stored bytes-per-second value on every read; for example, 1048576 is
                // shown as 1MB, with no per-second mark in the suffix.
                return HumanizeByteSize(networkSpeed);
            }
            set
            {
                double result;
                // The setter takes text. Anything that does not parse as a double in the current
                // culture is ignored, and no change is raised.
                if (!double.TryParse(value, out result))
                    return;
                networkSpeed = result;
                RaisePropertyChanged(nameof(NetworkspeedValue));
            }
        }

        /// <summary>
        /// True: Show networkspeed
        /// False: Hide networkspeed
        /// </summary>
        public bool IsShowSpeed
        {
            get
            {
                return isShowSpeed;
            }
            set
            {
                isShowSpeed = value;
                RaisePropertyChanged(nameof(IsShowSpeed));
            }
        }

        /// <summary>
        /// Resolved on each read from the current user's roaming application data folder.
        /// </summary>
        private static string DeffaultUserAppDataPath => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        #endregion

        #region PrivateFields 
        // Properties
        private bool viewVis;
        private readonly string startInsall;
        private readonly string corruptedFile;
        private readonly string waitForCloseRvt;
        private readonly string errLoad;
        private readonly string succLoad;
        private readonly string loadOperation;
        private readonly string installOperation;
        private readonly string errSetup;
        private readonly string errToGetUrl;
        private readonly string attemptToDownload;
        private readonly string overSetup;
        private readonly string msiFileBroken;
        private string _mainMessage;
        private string operationName;
        private double progress;
        private double networkSpeed;
        private bool isShowSpeed;
        /// <summary>
        /// Created in WaitForParentProcessCloseAsync. It is stopped either by its own Elapsed
        /// handler or, together with disposal, by ParentProcess_ExitedAsync.
        /// </summary>
        private System.Timers.Timer _parentProcessTimer;
        /// <summary>
        /// When set, StopProgressTimer stops, disposes and clears it.
        /// </summary>
        private System.Timers.Timer _progressTimer;
        /// <summary>
        /// Background loop started by UpdateTimer that raises Progress by one point every 400 ms.
        /// </summary>
        private Task _progressUpdateTask;
        /// <summary>
        /// StopProgressTimer cancels this source, waits up to one second for the loop, then
        /// disposes the source and clears it along with the task.
        /// </summary>
        private CancellationTokenSource _progressUpdateCancellation;

        #endregion
        private bool textMessageVis;

        private CancellationTokenSource cancellationToken;
        /// <summary>
        /// Being async void, it returns to its caller at the first await, and an exception thrown
        /// after that goes to the synchronization context rather than to the caller. Its only job
        /// is to pick the path into StartUpdateProcessAsync.
        /// </summary>
        internal async void Start()
        {
            // Waiting needs both a parent name and a Process object; if either is missing, the
            // update starts immediately.
            if (!string.IsNullOrEmpty(App.ParentApplicationName) && App.ParentProcess != null)
            {
                // Ожидаем закрытия родительского процесса в фоне
                await WaitForParentProcessCloseAsync();
            }
            else
            {
                // Если родительский процесс не указан, сразу начинаем обновление
                await StartUpdateProcessAsync();
            }
        }

        /// <summary>
        /// Returns as soon as the event handler and the timer are wired up; the update itself
        /// starts later from whichever of them fires.
        /// </summary>
        private async Task WaitForParentProcessCloseAsync()
        {
            try
            {
                // If the parent has already exited, neither the event nor the timer is set up.
                if (App.ParentProcess.HasExited)
                {
                    // Процесс уже закрыт, начинаем обновление
                    await StartUpdateProcessAsync();
                    return;
                }

                // Используем событие Exited вместо Thread.Sleep
                App.ParentProcess.EnableRaisingEvents = true;
                // Exited is raised only because EnableRaisingEvents was set just above. The
                // handler stops the timer before starting the update.
                App.ParentProcess.Exited += async (sender, e) =>
                {
                    // Процесс закрылся, запускаем обновление
                    await ParentProcess_ExitedAsync(sender, e);
                };

                // Таймер для периодической проверки статуса родительского процесса
                _parentProcessTimer = new System.Timers.Timer(1000) { AutoReset = false }; // Проверяем раз в секунду
                // The single one-second tick deals with a parent that is still running. For the
                // ApplicationVar case checked below it launches the parent executable with -exit;
                // otherwise it kills the parent and waits up to one second. In both cases it then
                // tries to start the update.
                _parentProcessTimer.Elapsed += async (sender, e) =>
                {
                    _parentProcessTimer.Stop();

                    if (App.ParentProcess != null && !App.ParentProcess.HasExited)
                    {
                        try
                        {
                            // Пробуем закрыть родительский процесс
                            if (App.ApplicationStarts == ApplicationVar.Revit)
                            {
                                // Asks the parent to close by running its executable through the
                                // shell with -exit, then allows one second before continuing.
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = App.ParentProcessPath,
                                    Arguments = "-exit",
                                    UseShellExecute = true
                                });
                                await Task.Delay(1000);
                            }
                            else
                            {
                                // Kill ends the process abruptly. WaitForExit runs on the thread
                                // pool, so the timer thread waits at most one second.
                                App.ParentProcess.Kill();
                                await Task.Run(() => App.ParentProcess.WaitForExit(1000));
                            }
                        }
                        catch
                        {
                            // Процесс уже закроется сам, продолжаем
                        }
                    }

                    // Запускаем обновление
                    await StartUpdateProcessAsync();
                };
                // Either the tick or the Exited event can reach StartUpdateProcessAsync; while one
                // run is inside it, the flag and the semaphore turn the other arrival away.
                _parentProcessTimer.Start();
            }
            catch
            {
                // Any failure while reading the process state or wiring the events falls back to
                // starting the update directly.
                await StartUpdateProcessAsync();
            }
        }

        /// <summary>
        /// Runs on the thread that raises Exited. It stops and disposes the fallback timer,
        /// ignoring any error from that, then starts the update.
        /// </summary>
        private async Task ParentProcess_ExitedAsync(object sender, EventArgs e)
        {
            // Останавливаем таймер, т.к. процесс закрылся
            if (_parentProcessTimer != null)
            {
                try
                {
                    _parentProcessTimer.Stop();
                    _parentProcessTimer.Dispose();
                }
                catch { }
            }
            
            // Родительский процесс закрылся, запускаем обновление
            await StartUpdateProcessAsync();
        }

        /// <summary>
        /// After two entry guards it looks for the setup file in the parent executable's folder and
        /// downloads it if absent. It checks the file, replaces it once if it is broken or badly
        /// signed, then installs. A package that msiexec rejects as corrupt leads to one more
        /// download, check and install round.
        /// </summary>
        private async Task StartUpdateProcessAsync()
        {
            // Проверяем, не запущен ли уже процесс обновления
            if (Interlocked.CompareExchange(ref _updateProcessStarted, 1, 0) != 0)
            {
                // Процесс обновления уже запущен
                return;
            }
            
            // Дополнительная проверка: если родительский процесс еще запущен, не начинаем обновление
            try
            {
                // If the parent is still running, for example because a timer tick came before it
                // closed, the flag is released so a later Exited event can start the update.
                if (App.ParentProcess != null && !App.ParentProcess.HasExited)
                {
                    // Родительский процесс еще запущен, не начинаем обновление
                    Interlocked.Exchange(ref _updateProcessStarted, 0);
                    return;
                }
            }
            catch
            {
                // Если не удалось проверить, продолжаем
            }
            
            // Пробуем захватить семафор без ожидания
            if (!await _updateProcessSemaphore.WaitAsync(0))
            {
                // Семафор уже захвачен, значит процесс обновления уже запущен
                Interlocked.Exchange(ref _updateProcessStarted, 0);
                return;
            }

            try
            {
                // Without a parent path there is no folder to look in or download to, so the
                // window closes.
                if (string.IsNullOrEmpty(App.ParentProcessPath))
                {
                    CloseWindow();
                    return;
                }
                
                string parentDirectory = Path.GetDirectoryName(App.ParentProcessPath);
                if (string.IsNullOrEmpty(parentDirectory) || !Directory.Exists(parentDirectory))
                {
                    CloseWindow();
                    return;
                }
                
                OperationName = startInsall;
                await Task.Delay(2000);
                
                // Пробуем получить существующий файл
                var msi = Directory.GetFiles(parentDirectory, App.GetSetupName(), SearchOption.TopDirectoryOnly);
                string msiFilePath = string.Empty;
                
                // GetSetupName is used as a search pattern for GetFiles, so wildcards in it can
                // match several files; the first entry of the returned array is used.
                if (msi != null && msi.Length > 0)
                {
                    msiFilePath = msi[0];
                }
                else
                {
                    // When nothing matches, the exact setup name in the parent folder becomes the
                    // target.
                    msiFilePath = Path.Combine(parentDirectory, App.GetSetupName());
                    // Загружаем файл асинхронно, только если его нет
                    if (!File.Exists(msiFilePath))
                    {
                        // UpdateInstallFileAsync returns false only after calling CloseWindow
                        // itself, so returning here leaves nothing else to do apart from the
                        // finally block.
                        if (!await UpdateInstallFileAsync(msiFilePath)) return;
                    }
                }
                
                // The signature is checked only for a file not already judged broken; a broken
                // file goes straight to replacement.
                bool fileBroken = App.IsMsiFileBroken(msiFilePath);
                if (!fileBroken)
                {
                    // Task.Run moves the signature check off the current thread.
                    bool validSignature = await Task.Run(() => SigVerit.VerifyDigitalSignature(msiFilePath));
                    if (!validSignature)
                    {
                        string fileName = Path.GetFileName(msiFilePath);
                        // A bad signature on a file whose name differs from the exact setup name,
                        // such as another pattern match, closes the window. Only a file with the
                        // exact name is marked broken and replaced.
                        if (string.IsNullOrEmpty(fileName) || fileName != App.GetSetupName())
                        {
                            CloseWindow();
                            return;
                        }
                        fileBroken = true;
                    }
                }

                if (fileBroken)
                {
                    OperationName = corruptedFile;
                    await Task.Delay(1500);
                    // The replacement always targets the exact setup name, and the download's
                    // FileMode.Create overwrites any existing file there.
                    msiFilePath = Path.Combine(parentDirectory, App.GetSetupName());
                    if (!await UpdateInstallFileAsync(msiFilePath)) return;
                    
                    // Проверяем файл в отдельном потоке
                    bool isBroken = await Task.Run(() => App.IsMsiFileBroken(msiFilePath));
                    bool isValid = await Task.Run(() => SigVerit.VerifyDigitalSignature(msiFilePath));
                    
                    // The fresh file must pass both checks; otherwise the error shows for two
                    // seconds and the window closes without installing.
                    if (isBroken || !isValid)
                    {
                        MainMessage = errSetup;
                        TextMessageVis = true;
                        await Task.Delay(2000);
                        CloseWindow();
                        return;
                    }
                }

                // 65 is where download progress tops out, since downloaded bytes are scaled to
                // 0..65, so the install timer continues from this point toward 100.
                Progress = 65;
                // StartUpdateAsync returns true for every other outcome, and in each of those it
                // has already called CloseWindow itself.
                if (!await StartUpdateAsync(msiFilePath))
                {
                    // msiexec could not open the package and it was deleted: it is downloaded,
                    // checked and installed once more, and the window closes if that fails too.
                    if (!await UpdateInstallFileAsync(msiFilePath)) return;
                    // The || chain short-circuits in order: the signature is checked only for a
                    // file not judged broken, and the install runs only if both checks pass.
                    if (App.IsMsiFileBroken(msiFilePath)
                        || !await Task.Run(() => SigVerit.VerifyDigitalSignature(msiFilePath))
                        || !await StartUpdateAsync(msiFilePath))
                        CloseWindow();
                }
            }
            finally
            {
                // Освобождаем семафор и сбрасываем флаг начала обновления
                _updateProcessSemaphore.Release();
                // Clearing the flag after releasing the semaphore lets a later event begin a fresh
                // run.
                Interlocked.Exchange(ref _updateProcessStarted, 0);
            }
        }

        // Start the update process
        private async Task<bool> StartUpdateAsync(string filePath)
        {
            OperationName = installOperation;
            
            // Обновляем UI в UI потоке
            if (Application.Current?.Dispatcher != null)
            {
                // When a dispatcher exists, UpdateTimer is started through it. Invoke blocks until
                // that call has run, so the progress loop is already live before the pause below.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    UpdateTimer();
                });
            }
            else
            {
                UpdateTimer();
            }
            
            // The bar keeps moving during this pause: 2000 ms at 400 ms per tick is about five
            // points.
            await Task.Delay(2000);
            try
            {
                // Запускаем MSI файл без видимого окна
                var process = new ProcessStartInfo
                {
                    FileName = "msiexec.exe",
                    Arguments = $"/i \"{filePath}\" {App.MsiArguments ?? string.Empty}",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                
                // msiexec is started directly, without the shell, using /i, the quoted path and
                // App.MsiArguments. The quotes keep a path containing spaces as one argument.
                var msiProcess = Process.Start(process);
                
                // A null Process means no new process was started; the method then goes straight
                // to CloseWindow and returns true.
                if (msiProcess != null)
                {
                    // Ждем завершения процесса асинхронно, не блокируя UI
                    await Task.Run(() => msiProcess.WaitForExit());
                    
                    // Проверяем код возврата
                    if (msiProcess.ExitCode == 0)
                    {
                        // Установка успешна
                        OperationName = overSetup;
                        // Progress is set to 100 directly; on its next tick the timer loop sees
                        // 100 and stops itself.
                        Progress = 100;
                        await Task.Delay(200);
                    }
                    else if (msiProcess.ExitCode == 1620)
                    {
                        // Файл установки поврежден, нужно скачать заново
                        OperationName = msiFileBroken;
                        if (msiProcess != null && !msiProcess.HasExited)
                        {
                            msiProcess.Kill();
                            await Task.Delay(1000);
                        }
                        // Deleting the package makes the caller's retry fetch a fresh copy.
                        // Returning false here skips CloseWindow, so the window stays open for
                        // that retry.
                        File.Delete(filePath);
                        return false;
                    }
                    else
                    {
                        // Установка не удалась или отменена: родительский процесс не запускаем
                        MainMessage = errSetup;
                        // Any other nonzero exit code shows the error for two seconds; the
                        // relaunch below is skipped because it requires exit code 0.
                        TextMessageVis = true;
                        await Task.Delay(2000);
                    }
                    
                    // Запускаем родительский процесс после установки
                    if (msiProcess.ExitCode == 0 && File.Exists(App.ParentProcessPath) && App.ApplicationStarts == ApplicationVar.Revit)
                    {
                        await Task.Delay(200);
                        // After a successful install, the parent executable is relaunched through
                        // the shell with App.AppArguments. This happens only if the file still
                        // exists and only for the ApplicationVar case checked.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = App.ParentProcessPath,
                            Arguments = App.AppArguments ?? string.Empty,
                            UseShellExecute = true
                        });
                    }
                }
            }
            catch (Exception e)
            {
                string text = $"Не удалось установить обновление: {e.Message}";
                if (e.InnerException != null && !string.IsNullOrEmpty(e.InnerException.Message))
                {
                    text += $"Внутренняя ошибка: {e.InnerException.Message}";
                }
                // The exception message, followed by the inner message when that has text, is
                // shown in the message area for two seconds before the window closes.
                MainMessage = text;
                TextMessageVis = true;
                await Task.Delay(2000);
            }
            // Reached after success, an install error, a failure to start or an exception. All of
            // these close the window and return true, so the caller does not retry.
            CloseWindow();
            return true;
        }

        // Download file
        private async Task<bool> UpdateInstallFileAsync(string file)
        {
            // The speed display stays on for the whole download and is turned off on the path that
            // returns true at the end of this method.
            IsShowSpeed = true;
            OperationName = loadOperation;
            await Task.Delay(200);
            string url = App.UpdateUrl;

            // The text "error" is treated like a missing URL: the error is shown, the window
            // closes, and false tells the caller to stop.
            if (string.IsNullOrEmpty(url) || url == "error")
            {
                MainMessage = errLoad;
                TextMessageVis = true;
                await Task.Delay(2000);
                CloseWindow();
                return false;
            }

            // The result string is shown directly as the operation name: succLoad on success,
            // errLoad on any failure.
            OperationName = await GetAnswerByServerAsync(url, file);
            if (string.IsNullOrEmpty(OperationName) || OperationName == errLoad)
            {
                OperationName = errLoad;
                await Task.Delay(1000);
                // With tryToLoad set, up to five more attempts follow. For example, success on
                // attempt 3/5 leaves the loop after four downloads in total.
                if (tryToLoad)
                {
                    string answer;
                    bool isSucc = false;
                    int i = 0;
                    // Progress restarts at 0 for the retries, and each attempt rewrites the file
                    // from its start.
                    Progress = 0;
                    while (i < 5)
                    {
                        i += 1;
                        OperationName = attemptToDownload + $" {i}/5";
                        answer = await GetAnswerByServerAsync(url, file);
                        // Checked after every attempt, so clearing tryToLoad stops the retries
                        // even partway through the loop.
                        if (!tryToLoad) break;
                        if (answer == succLoad)
                        {
                            isSucc = true;
                            break;
                        }
                    }
                    // After six failed downloads in total, the window closes and the caller is
                    // told so with false.
                    if (!isSucc)
                    {
                        OperationName = errLoad;
                        await Task.Delay(1000);
                        CloseWindow();
                        return false;
                    }
                }
            }

            // The speed display is hidden again, and a one-second pause follows before the caller
            // checks the file.
            IsShowSpeed = false;
            await Task.Delay(1000);
            return true;
        }

        // Update timer (показывает шкалу при обновлении в процентах)
        private void UpdateTimer()
        {
            // Any earlier loop is stopped first, so only one loop advances Progress at a time.
            StopProgressTimer();

            // Each start gets a new source; StopProgressTimer disposes the old one, so an old
            // token is never reused.
            _progressUpdateCancellation = new CancellationTokenSource();
            var cancellationToken = _progressUpdateCancellation.Token;

            // Используем Task.Run вместо Timer для более надежной работы
            _progressUpdateTask = Task.Run(async () =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Each tick is 400 ms, so starting from 65 the bar reaches 100 after 35
                        // ticks, about 14 seconds, unless the install finishes first.
                        await Task.Delay(400, cancellationToken);
                        
                        if (cancellationToken.IsCancellationRequested)
                            break;
                        
                        // Falls back to Dispatcher.CurrentDispatcher, which returns the dispatcher
                        // of this pool thread, creating one if needed.
                        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
                        if (dispatcher != null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
                        {
                            // BeginInvoke at Background priority queues the step behind input and
                            // rendering work and does not wait for it to run.
                            dispatcher.BeginInvoke((Action)(() =>
                            {
                                try
                                {
                                    // The backing field is changed and the change announced by
                                    // name, which has the same effect as the Progress setter. At
                                    // 100, or once cancellation is requested, the loop stops
                                    // itself.
                                    if (this.progress < 100 && !cancellationToken.IsCancellationRequested)
                                    {
                                        this.progress += 1;
                                        try
                                        {
                                            this.RaisePropertyChanged(nameof(Progress));
                                        }
                                        catch
                                        {
                                            // Игнорируем ошибки при обновлении UI
                                        }
                                    }
                                    else
                                    {
                                        this.StopProgressTimer();
                                    }
                                }
                                catch
                                {
                                    this.StopProgressTimer();
                                }
                            }), DispatcherPriority.Background);
                        }
                        else
                        {
                            // Dispatcher недоступен, используем прямое обновление (может быть небезопасно, но лучше чем зависание)
                            try
                            {
                                // The same step as the dispatched one, but run on the loop's own
                                // thread; here reaching 100 also exits the loop.
                                if (this.progress < 100 && !cancellationToken.IsCancellationRequested)
                                {
                                    this.progress += 1;
                                    try
                                    {
                                        this.RaisePropertyChanged(nameof(Progress));
                                    }
                                    catch
                                    {
                                        // Игнорируем ошибки при обновлении UI
                                    }
                                }
                                else
                                {
                                    this.StopProgressTimer();
                                    break;
                                }
                            }
                            catch
                            {
                                this.StopProgressTimer();
                                break;
                            }
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // Задача отменена, выходим
                        break;
                    }
                    catch
                    {
                        // Игнорируем другие ошибки
                    }
                }
            }, _progressUpdateCancellation.Token);
        }
        
        // Остановка таймера обновления прогресса
        private void StopProgressTimer()
        {
            if (_progressUpdateCancellation != null)
            {
                try
                {
                    // Cancel ends the pending Task.Delay, and the loop then gets up to one second
                    // to finish. Any exception from Wait is absorbed by the catch.
                    _progressUpdateCancellation.Cancel();
                    _progressUpdateTask?.Wait(1000);
                }
                catch
                {
                    // Игнорируем ошибки при остановке
                }
                finally
                {
                    // The fields are cleared in finally, so a repeated call finds nothing to stop
                    // and the next UpdateTimer starts fresh.
                    _progressUpdateCancellation?.Dispose();
                    _progressUpdateCancellation = null;
                    _progressUpdateTask = null;
                }
            }
            
            if (_progressTimer != null)
            {
                try
                {
                    _progressTimer.Stop();
                    _progressTimer.Dispose();
                }
                catch
                {
                    // Игнорируем ошибки при остановке
                }
                _progressTimer = null;
            }
        }

        // Get an answer from server (async version)
        private async Task<string> GetAnswerByServerAsync(string url, string fileName)
        {
            
            // Passes the call straight through; callers compare the returned text with succLoad or
            // errLoad.
            return await DownloadFileAsync(url, fileName);
        }

        // Download file with progress tracking (async with HttpClient)
        private async Task<string> DownloadFileAsync(string url, string fileName)
        {
            try
            {
                // A new HttpClient is built for each attempt, so proxy settings are read again on
                // every retry.
                using (var httpClient = CreateHttpClient())
                {
                    
                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // to disk in chunks rather than held in memory.
                    using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                    {
                       
                        // A non-success status throws into the catch below, which turns every
                        // failure into errLoad.
                        response.EnsureSuccessStatusCode();
                        
                        // -1 marks an unknown length; in that case only the speed is updated,
                        // never Progress.
                        long totalBytes = response.Content.Headers.ContentLength ?? -1;
                        
                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        using (var fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            // The buffer is 8192 * 1024 bytes (8 MiB). ReadAsync may return fewer
                            // bytes, and only bytesRead bytes are written.
                            byte[] buffer = new byte[8192 * 1024]; // увеличиваем буффер в 1024 раза
                            long totalRead = 0;
                            int bytesRead;
                            DateTime startTime = DateTime.Now;
                            
                            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, bytesRead);
                                totalRead += bytesRead;
                                
                                // Обновляем UI в UI потоке через Dispatcher
                                if (Application.Current?.Dispatcher != null)
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        // Speed is the average in bytes per second since the
                                        // start. It is passed as text and parsed back by the
                                        // setter in the same culture; for example, 4 MiB after 2 s
                                        // gives 2097152, shown as 2MB.
                                        NetworkspeedValue = (totalRead / (DateTime.Now - startTime).TotalSeconds).ToString();
                                        if (totalBytes != -1)
                                        {
                                            // Scales downloaded bytes to 0..65 with integer math,
                                            // multiplying first: 30 MiB of 60 MiB gives 31457280 *
                                            // 65 / 62914560 = 32.
                                            Progress = totalRead * 65 / totalBytes;
                                        }
                                    });
                                }
                                else
                                {
                                    // Если Dispatcher недоступен, обновляем напрямую (небезопасно, но лучше чем ничего)
                                    NetworkspeedValue = (totalRead / (DateTime.Now - startTime).TotalSeconds).ToString();
                                    if (totalBytes != -1)
                                    {
                                        Progress = totalRead * 65 / totalBytes;
                                    }
                                }
                            }
                        }
                      
                        // Success is reported only after the body stream ends and both streams
                        // have been closed.
                        return succLoad;
                    }

                }
            }
            catch (Exception)
            {

                // Any exception, whether from the request, the status check or the file writes, is
                // reported only as errLoad.
                return errLoad;
            }
        }
      

        // Close updater window
        private void CloseWindow()
        {
            // Останавливаем все таймеры перед закрытием
            StopProgressTimer();
            
            // Освобождаем флаг начала обновления
            Interlocked.Exchange(ref _updateProcessStarted, 0);
            
            // Закрываем приложение через отложенный вызов
            ApplicationCloser.SafeClose();
        }

        /// <summary>
        /// Создает и настраивает HttpClient с безопасным SSL/TLS
        /// </summary>
        private static HttpClient CreateHttpClient()
        {
            // A proxy from App.ProxySettingsApp is used only when a system or environment proxy is
            // detected. If those settings are missing or fail, an active system proxy is used;
            // otherwise the client connects directly.
            IWebProxy proxy = null;
            bool proxyUsed = false;

            // 1. Сначала проверяем системные настройки прокси
            var systemProxy = GetSystemProxy();
            var isSystemProxyUsed = IsProxyUsed(systemProxy);
            var isEnvProxyUsed = IsEnvironmentProxyUsed();

            if (isSystemProxyUsed || isEnvProxyUsed)
            {
                // 2. Используем прокси из файла настроек (приоритет над системным)
                var proxySettings = App.ProxySettingsApp;
                if (proxySettings != null && !string.IsNullOrEmpty(proxySettings.ProxyAddress))
                {
                    try
                    {
                        // The port is appended only when it parses as an integer; for example,
                        // port 3128 produces address:3128, while a non-numeric port is dropped.
                        string proxyAddress = proxySettings.ProxyAddress.Trim();
                        if (!string.IsNullOrEmpty(proxySettings.ProxyPort) &&
                            int.TryParse(proxySettings.ProxyPort, out int port))
                        {
                            proxy = new WebProxy($"{proxyAddress}:{port}");
                        }
                        else
                        {
                            proxy = new WebProxy(proxyAddress);
                        }

                        // Настраиваем аутентификацию если есть
                        if (!string.IsNullOrEmpty(proxySettings.Username) &&
                            !string.IsNullOrEmpty(proxySettings.Password))
                        {
                            // Explicit credentials need both a user name and a password; otherwise
                            // the current Windows user's default credentials are sent to the
                            // proxy.
                            proxy.Credentials = new NetworkCredential(
                                proxySettings.Username,
                                proxySettings.Password);
                        }
                        else
                        {
                            proxy.Credentials = CredentialCache.DefaultCredentials;
                        }

                        proxyUsed = true;
                    }
                    catch (Exception)
                    {
                        // Если не удалось создать прокси из файла, используем системный
                        proxy = null;
                    }
                }
            }

            // 3. Если прокси из файла не настроен, но системный прокси используется
            if (!proxyUsed && isSystemProxyUsed && systemProxy != null)
            {
                // Environment variables alone only trigger the file-settings lookup. Without file
                // settings the client stays direct, because only the system proxy is applied here.
                proxy = systemProxy;
                proxyUsed = true;
            }

            // Настройка обработчика с поддержкой прокси
            var handler = new HttpClientHandler
            {
                SslProtocols = GetSecureSslProtocols(),
                UseProxy = proxyUsed
            };

            // Применяем прокси если он используется
            if (proxyUsed && proxy != null)
            {
                // Default credentials are filled in when the chosen proxy has none, for example a
                // system proxy without credentials.
                handler.Proxy = proxy;
                
                // Убеждаемся что прокси имеет правильные credentials
                if (handler.Proxy.Credentials == null)
                {
                    handler.Proxy.Credentials = CredentialCache.DefaultCredentials;
                }
            }


            // Настройка ServicePointManager для лучшей поддержки прокси
            ServicePointManager.Expect100Continue = true;



            // Создаем HttpClient
            var httpClient = new HttpClient(handler, disposeHandler: true)
            {
                Timeout = TimeSpan.FromSeconds(30),
                DefaultRequestHeaders =
                {
                    ConnectionClose = false // Поддерживаем Keep-Alive для лучшей производительности прокси
                }
            };

            // The client has a 30-second timeout and owns the handler (disposeHandler true), so
            // the handler is disposed with the client when the caller's using block ends.
            return httpClient;
        }

        /// <summary>
        /// Защищенная настройка SslProtocols для .NET Framework и .NET Core (замена устаревшей)
        /// </summary>
        /// <returns>Защищенные протоколы SSL/TLS</returns>
        private static SslProtocols GetSecureSslProtocols()
        {
            // && binds before ||, so the test reads: Core, or (major >= 4 and minor >= 7).
            // SslProtocols.None leaves the protocol choice to the operating system. A runtime
            // reporting version 4.0 has minor 0 and gets the explicit Tls, Tls11 and Tls12 set.
            if (RuntimeInformation.FrameworkDescription.Contains(".NET Core") ||
                Environment.Version.Major >= 4 && Environment.Version.Minor >= 7)
            {
                // В современных версиях .NET используем SslProtocols.None для максимальной безопасности
                return SslProtocols.None;
            }

            // Для .NET Framework используем только безопасные протоколы
            return SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
        }

        /// <summary>
        /// Получает системные настройки прокси Windows
        /// </summary>
        private static IWebProxy GetSystemProxy()
        {
            // Используем встроенный метод WebRequest для получения системных настроек
            return WebRequest.DefaultWebProxy;
        }

        /// <summary>
        /// Проверяет, используется ли прокси (не "Автоматическое определение")
        /// </summary>
        private static bool IsProxyUsed(IWebProxy proxy)
        {
            if (proxy == null) return false;

            try
            {
                // Проверяем, отличается ли прокси от прямого подключения
                Uri testUri = new Uri("https://updates.example");
                // GetProxy returns the target itself when that address would be reached directly,
                // so any other URI means a proxy is in effect; a fixed test address is used for
                // the question.
                Uri proxyUri = proxy.GetProxy(testUri);
                
                // Если прокси возвращает тот же URI, значит прокси не используется (прямое подключение)
                return proxyUri != null && !proxyUri.Equals(testUri);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Проверяет, используются ли переменные окружения прокси
        /// </summary>
        private static bool IsEnvironmentProxyUsed()
        {
            try
            {
                // Upper-case names are read first, and lower-case ones only when those are null;
                // non-blank text in either variable counts as an environment proxy.
                string httpProxy = Environment.GetEnvironmentVariable("HTTP_PROXY")
                                ?? Environment.GetEnvironmentVariable("http_proxy");
                string httpsProxy = Environment.GetEnvironmentVariable("HTTPS_PROXY")
                                 ?? Environment.GetEnvironmentVariable("https_proxy");

                return !string.IsNullOrWhiteSpace(httpProxy) || !string.IsNullOrWhiteSpace(httpsProxy);
            }
            catch
            {
                return false;
            }
        }

    }
}
