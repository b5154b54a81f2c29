using System;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Diagnostics;
using System.Threading;
using Updater.Enums;
using Updater.Properties;
using Updater.Helpers;
using System.Reflection;
using Updater.Wpf;

namespace Updater
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static Mutex _instanceMutex;
        private const string BaseMutexName = "Updater_SingleInstance";
        private const string proxyFileName = "prxFB.json";
        public static string ParentApplicationName { get; private set; }
        public static Process ParentProcess { get; private set; }
        public static string ParentProcessPath { get; private set; }
        public static string UpdateUrl { get; private set; }
        public static bool Visibility { get; private set; }
        public static string MsiArguments { get; private set; }
        public static string AppArguments { get; private set; }
        public static Language AppLanguage { get; private set; }
        public static ApplicationVar ApplicationStarts { get; private set; }
        internal static ProxySettings ProxySettingsApp { get; private set; }
        private System.Timers.Timer _parentProcessTimer;

        /// <summary>
        /// Expects at least four arguments: [0] parent name or full path, [1] language, [2] update
        /// URL, [3] visibility. Fewer arguments, or any exception here, end the updater with no
        /// window.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // Проверяем аргументы командной строки
                if (e.Args == null || e.Args.Length < 4)
                {
                    Shutdown();
                    return;
                }

                string firstArg = e.Args[0];
                // A path is assumed when the argument holds a slash, a backslash or a drive colon.
                // "C:\Apps\Tool.exe" gives the name "Tool" and keeps the path. "Tool" leaves the
                // path for FindParentProcess to fill.
                if (IsFullPath(firstArg) == true)
                {
                  
                    // Если полный путь, извлекаем имя процесса и сохраняем путь
                    ParentApplicationName = Path.GetFileNameWithoutExtension(firstArg);
                    ParentProcessPath = firstArg;
                }
                else
                {
                  
                    // Если только имя файла, просто сохраняем его
                    ParentApplicationName = firstArg;
                }
                // Сначала ищем дочерний процесс и обновляем его путь, если нужно
                FindParentProcess();

                
                // Проверяем, что дочерний процесс найден (имя сохранено)
                if (string.IsNullOrEmpty(ParentApplicationName))
                {
                    Shutdown();
                    return;
                }
              

                // Проверяем, что путь к дочернему процессу получен
                if (string.IsNullOrEmpty(ParentProcessPath))
                {
                    Shutdown();
                    return;
                }
               
                // Проверяем что дирректория существует
                string directoryPath = Path.GetDirectoryName(ParentProcessPath);
                // The installer is searched for in this directory later, so a missing folder stops
                // startup here.
                if (string.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath))
                {
                    Shutdown();
                    return;
                }
             
                // Matching is case-sensitive over the listed spellings; anything else, including
                // "rU", falls back to Russian.
                string language = e.Args[1]; // Язык (ru, en, GE)
                AppLanguage = GetLanguage(language);
                UpdateUrl = e.Args[2]; // Url обновления
                
                // Parse Visible argument: default is "Visible", only "Hidden" (case-insensitive) means hidden
                string vis = e.Args[3];
                // Only "Hidden" in any letter case hides the window: "hidden" hides it, while "0"
                // or "false" still show it.
                Visibility = !vis.Equals("Hidden", StringComparison.OrdinalIgnoreCase);
                if (e.Args.Length > 4)
                {
                    // Optional app arguments (restart command) and msi parameters
                    // Support both formats:
                    // [0] AppName, [1] Lang, [2] URL, [3] Visible, [4] AppArgs, [5+] MsiArgs
                    if (e.Args.Length >= 5)
                    {
                        // Example: the arguments "TARGETDIR=C:\My Dir" and "a b" become
                        // TARGETDIR="C:\My Dir" "a b". Arguments without spaces pass unchanged.
                        AppArguments = e.Args[4];
                        // An argument with a space is quoted again, a property as NAME="value"
                        MsiArguments = string.Join(" ", e.Args.Skip(5).Select(a => !a.Contains(" ") ? a
                            : a.Contains("=") ? a.Insert(a.IndexOf('=') + 1, "\"") + "\"" : "\"" + a + "\""));
                    }
                    else
                    {
                        MsiArguments = string.Join(" ", e.Args.Skip(4));
                    }
                }
              
                // Must run before the window and the update, since it sets ApplicationStarts,
                // which picks the installer name and the window icon.
                if (!AppValidation())
                {
                    Shutdown();
                    return;
                }

             
                // Проверяем запуск одной копии
                if (!CheckSingleInstance())
                {
                    // Taken only after validation, so a rejected start never holds the mutex.
                    Shutdown();
                    return;
                }
              
                // The result is ignored; ProxySettingsApp stays null unless a non-empty proxy
                // address was loaded.
                LoadProxySettings();

               
                // In visible mode the window's ViewModel drives the update; in hidden mode the
                // updater first waits for the parent to close.
                if (Visibility)
                {
                    MainWindow mainWindow = new MainWindow();
                    mainWindow.Show();
                }
                else
                {
                    // Ждем закрытия родительского процесса
                    if (!string.IsNullOrEmpty(ParentApplicationName) && ParentProcess != null)
                    {
                        // ParentProcess is set only when a process with the parent's name was
                        // running at startup.
                        WaitForParentProcessClose();
                    }
                    else
                    {
                        // Если родительский процесс не найден, запускаем обновление сразу
                        UpdateApplication();
                    }
                }
            }
            catch
            {
                Shutdown();
            }
        }

        /// <summary>
        /// Errors from ReleaseMutex or Close are swallowed, so exit always reaches base.OnExit.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // Освобождаем мьютекс
            if (_instanceMutex != null)
            {
                try
                {
                    _instanceMutex.ReleaseMutex();
                    _instanceMutex.Close();
                }
                catch
                {
                }
                _instanceMutex = null;
            }
            base.OnExit(e);
        }

        /// <summary>
        /// The file is looked for beside the updater's own assembly, not in the parent's folder.
        /// Returns true only when settings were loaded with a non-empty ProxyAddress.
        /// </summary>
        private bool LoadProxySettings()
        {
            try
            {
                // проверяем файл proxy-настроек
                if (ProxyTransfer.TryLoadAndDelete(Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location), proxyFileName), out var loaded))
                {
                    if (loaded != null && !string.IsNullOrEmpty(loaded.ProxyAddress))
                    {
                        ProxySettingsApp = loaded;
                        return true;
                    }
                }
                else
                    return false;
            }
            catch
            {
                return false;
            }
            return false;
        }
        private Language GetLanguage(string language)
        {
            switch (language)
            {
                case "ru":
                case "RU":
                case "Ru":
                    return Language.Russian;
                  
                case "En":
                case "EN":
                case "en":
                    return Language.English;
                  
                case "GE":
                case "Ge":
                case "ge":
                    return Language.German;
                    
                default:
                    return Language.Russian; // По умолчанию русский
            }
        }

        /// <summary>
        /// Unknown names still pass with ApplicationVar.Undifined; acceptance rests only on
        /// SigVerit.VerifyDigitalSignature for ParentProcessPath. The name match is case-sensitive,
        /// and a name ending in ".exe" maps to Undifined.
        /// </summary>
        private bool AppValidation()
        {
            if (string.IsNullOrEmpty(ParentApplicationName))
            {
                return false;
            }

            ApplicationVar appVar = ApplicationVar.Undifined;
            switch (ParentApplicationName)
            {
                case "FutureBI": appVar = ApplicationVar.FutureBI; break;
                case "FutureCap.Starter":
                case "FutureCap": appVar = ApplicationVar.FutureCap; break;
                case "Revit": appVar = ApplicationVar.Revit; break;
                default:
                    appVar = ApplicationVar.Undifined;
                    break;
            }
            ApplicationStarts = appVar;

            // Проверяем цифровую подпись исполняемого файла приложения по полному пути
            return SigVerit.VerifyDigitalSignature(ParentProcessPath);
        }

        /// <summary>
        /// One mutex per parent name, so updaters for different parents can run together;
        /// "Tool.EXE" and "tool" share "Updater_SingleInstance_tool". Without a "Global\" prefix
        /// the name is scoped to the session. Any error is treated like another copy running.
        /// </summary>
        private bool CheckSingleInstance()
        {
            try
            {
                string mutexName = BaseMutexName;

                // Если передано имя дочернего процесса, используем его для создания уникального mutex
                // для каждого дочернего процесса отдельно (чтобы можно было обновлять несколько процессов одновременно)
                if (!string.IsNullOrEmpty(ParentApplicationName))
                {
                    // Нормализуем имя процесса (убираем .exe, приводим к нижнему регистру)
                    string normalizedProcessName = NormalizeProcessName(ParentApplicationName);
                    mutexName = $"{BaseMutexName}_{normalizedProcessName}";
                }

                // Ownership is granted only when createdNew is true; the owned mutex is held until
                // OnExit releases it.
                _instanceMutex = new Mutex(true, mutexName, out bool createdNew);

                if (!createdNew)
                {
                    // Мьютекс уже существует - другая копия Updater для этого процесса уже запущена
                    _instanceMutex?.Close();
                    _instanceMutex = null;
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Relative paths such as "bin\Tool.exe" also count as full paths; a null or empty string
        /// does not.
        /// </summary>
        private bool IsFullPath(string path)
        {
            if(string.IsNullOrEmpty(path))
            {
                return false;
            }
            return path.Contains("\\") || path.Contains("/") || (path.Length >= 2 && path[1] == ':');
        }

        private string NormalizeProcessName(string processName)
        {
            if (string.IsNullOrEmpty(processName))
                return string.Empty;

            // Убираем расширение .exe, если есть
            string normalized = processName;
            // Case-insensitive, so ".EXE" is stripped too; "Tool.Exe" becomes "tool".
            if (normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(0, normalized.Length - 4);
            }

            // Приводим к нижнему регистру для единообразия
            normalized = normalized.ToLowerInvariant();

            return normalized;
        }

        /// <summary>
        /// Process.ProcessName carries no extension, hence the trimming. With several matches the
        /// first from Process.GetProcesses is taken, and that order is not defined. A path given in
        /// the arguments is never replaced. Errors are swallowed; the caller's empty-path check
        /// then stops startup.
        /// </summary>
        private static void FindParentProcess()
        {
            if (string.IsNullOrEmpty(ParentApplicationName))
                return;

            try
            {
                // Ищем процессы по имени (с учетом или без учета расширения .exe)
                string searchName = ParentApplicationName;
                if (searchName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    searchName = searchName.Substring(0, searchName.Length - 4);
                }

                var processes = Process.GetProcesses()
                    .Where(p => p.ProcessName.Equals(searchName, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (processes.Count >= 1)
                {
                    // Берем первый найденный процесс
                    ParentProcess = processes.First();

                    // Если путь не был передан в аргументах, получаем его из ParentProcess
                    // Используем MainModule для получения полного пути
                    if (string.IsNullOrEmpty(ParentProcessPath))
                    {
                        try
                        {
                            // MainModule can throw for processes of another bitness or higher
                            // privilege; WMI is the fallback.
                            ParentProcessPath = ParentProcess.MainModule?.FileName;
                        }
                        catch
                        {
                            // Если MainModule недоступен, пробуем получить через WMI
                            try
                            {
                                ParentProcessPath = GetProcessPathById(ParentProcess.Id);
                            }
                            catch
                            {
                                ParentProcessPath = null;
                            }
                        }
                    }

                    // Если найдено несколько процессов, освобождаем остальные
                    foreach (var proc in processes.Skip(1))
                    {
                        try
                        {
                            // Only the chosen process is kept; the other matches are disposed.
                            proc.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// processId is an int, so the interpolated query cannot carry extra WQL. Returns the first
        /// non-empty ExecutablePath, or null when there is none or on any error.
        /// </summary>
        private static string GetProcessPathById(int processId)
        {
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    $"SELECT ExecutablePath FROM Win32_Process WHERE ProcessId = {processId}"))
                {
                    foreach (System.Management.ManagementObject obj in searcher.Get())
                    {
                        try
                        {
                            string path = obj["ExecutablePath"]?.ToString();
                            if (!string.IsNullOrEmpty(path))
                                return path;
                        }
                        finally
                        {
                            obj?.Dispose();
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Rechecks the path because this can run long after startup, once the parent has exited.
        /// Every branch ends in Shutdown, whether the install succeeded or not.
        /// </summary>
        private void UpdateApplication()
        {
            try
            {
                if (string.IsNullOrEmpty(ParentProcessPath))
                {
                    Shutdown();
                    return;
                }

                // Получаем директорию из полного пути родительского процесса
                string directoryPath = Path.GetDirectoryName(ParentProcessPath);
                if (string.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath))
                {
                    Shutdown();
                    return;
                }

                string setupName = GetSetupName();

                // Сначала ищем установщик, соответствующий текущему приложению
                string[] msiFiles = Directory.GetFiles(directoryPath, setupName, SearchOption.TopDirectoryOnly);
                
                // Если установщик текущего приложения не найден,
                // то ищем любой установщик (msi) в каталоге
                if (msiFiles == null || msiFiles.Length == 0)
                {
                    msiFiles = Directory.GetFiles(directoryPath, "*.msi", SearchOption.TopDirectoryOnly);
                    if (msiFiles == null || msiFiles.Length == 0)
                    {
                        Shutdown();
                        return;
                    }
                }

                // With several matches the first is taken; Directory.GetFiles does not guarantee
                // order.
                string setupPath = msiFiles[0];

                // Проверяем, что файл не битый
                bool isBroken = IsMsiFileBroken(setupPath);
                if (isBroken)
                {
                    Shutdown();
                    return;
                }

                // Проверяем цифровую подпись MSI-файла
                bool isSignatureCorrect = SigVerit.VerifyDigitalSignature(setupPath);
                
                if (!isSignatureCorrect)
                {
                    // Подпись невалидна - отменяем установку и удаляем файл установщика
                    try
                    {
                        // Удаляем только установщик текущего приложения
                        if (Path.GetFileName(setupPath) == GetSetupName())
                        {
                            // Only the installer under this app's own setup name is deleted; a
                            // fallback found through "*.msi" stays on disk. The name comparison is
                            // case-sensitive.
                            File.Delete(setupPath);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Прерываем установку
                    Shutdown();
                    return;
                }
                
                // Запускаем установку через msiexec
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "msiexec.exe",
                    Arguments = $"/i \"{setupPath}\" {MsiArguments ?? ""}",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // Blocks the calling thread until msiexec ends.
                using (Process msiProcess = Process.Start(psi))
                {
                    msiProcess?.WaitForExit();
                    
                    // Если код выхода 0
                    //  то запускаем его снова из папки ParentProcessPath
                    // используем только для подменю, * и главного меню в VB, а для C# это в коде через AppArguments определяется в коде 
                    bool needsRunAppExe = false;
                    
                    // Restart is skipped only for the exact argument "/close"; empty arguments
                    // still lead to a restart.
                    if(!string.IsNullOrEmpty(AppArguments))
                    {
                        if ((AppArguments != "/close"))
                        {
                            needsRunAppExe = true;
                        }                        
                    }
                    else
                    {
                        needsRunAppExe = true;
                    }

                    // Restart needs exit code 0, so any nonzero code, including reboot-required
                    // results, skips it. Only the ApplicationStarts value tested here qualifies.
                    if (msiProcess.ExitCode == 0 && needsRunAppExe && ApplicationStarts == ApplicationVar.Revit)
                    {
                        ProcessStartInfo psiq = new ProcessStartInfo
                        {
                            FileName = ParentProcessPath,
                            Arguments = $"{AppArguments ?? ""}",
                            UseShellExecute = true
                        };
                        Process.Start(psiq);
                    }
                }

                // Закрываем Updater
                Shutdown();
            }
            catch
            {
                Shutdown();
            }
        }
        /// <summary>
        /// True means unusable. Checks run cheapest first: existence, a size of at least 1024
        /// bytes, then the first four bytes. A 1023-byte file is rejected without being opened. Any
        /// I/O error also counts as broken, so only binary MSI packages pass.
        /// </summary>
        public static bool IsMsiFileBroken(string msiFilePath)
        {
            try
            {
                // 1. Проверяем, что файл существует
                if (!File.Exists(msiFilePath))
                {
                    return true; // Файл не существует = битый
                }

                // 2. Проверяем размер файла (MSI файлы не могут быть пустыми)
                FileInfo fileInfo = new FileInfo(msiFilePath);
                if (fileInfo.Length == 0)
                {
                   return true; // Пустой файл = битый
                }

                // 3. Проверяем минимальный размер MSI файла (обычно больше 1KB)
                if (fileInfo.Length < 1024)
                {
                    return true; // Слишком маленький файл = битый
                }
               
               
                // 4. Проверяем заголовок MSI файлов
                // MSI файлы начинаются с бинарного заголовка (D0 CF 11 E0)
                using (FileStream fs = File.OpenRead(msiFilePath))
                {
                    byte[] header = new byte[8];
                    int bytesRead = fs.Read(header, 0, 8);
                    
                    if (bytesRead < 8)
                    {
                        return true; // Не удалось прочитать заголовок
                    }
                    
                  
                    // Проверяем бинарный заголовок MSI (OLE2 Compound Document)
                    // D0 CF 11 E0 - стандартная сигнатура для бинарных MSI файлов
                    // Проверяем только первые 4 байта, так как дальше может быть различная конфигурация заголовка
                    bool isBinaryMsi = (header[0] == 0xD0 && 
                                       header[1] == 0xCF && 
                                       header[2] == 0x11 && 
                                       header[3] == 0xE0);
                    
                    // Если файл не похож на бинарный MSI - считаем битым
                    if (!isBinaryMsi)
                    {
                        return true;
                    }
                }
                
                // Файл прошел все проверки - выглядит как обычный валидный MSI
                return false;
            }
            catch
            {
                return true; // Любая ошибка при проверке = считаем файл битым
            }
        }

        /// <summary>
        /// Depends on ApplicationStarts from AppValidation and returns "Setup.msi" until that has
        /// run. Also used as a GetFiles pattern, where these names hold no wildcards.
        /// </summary>
        internal static string GetSetupName()
        {
            switch(ApplicationStarts)
            {
                case ApplicationVar.FutureCap: return "FutureCapSetup.msi";
                case ApplicationVar.FutureBI:  return "FutureBISetup.msi";
                case ApplicationVar.Revit:     return "RevitFutureSetup.msi";
                default: return "Setup.msi";
            }
        }
          

        private void WaitForParentProcessClose()
        {
            try
            {
                // A process that has already exited is handled at once instead of waiting for an
                // event.
                if (ParentProcess.HasExited)
                {
                    // Процесс уже закрыт, запускаем обновление
                    UpdateApplication();
                    return;
                }

                // Подписываемся на событие закрытия
                ParentProcess.EnableRaisingEvents = true;
                // Subscribed before the timer starts, so an exit caused by the timer's close
                // attempt still reaches ParentProcess_Exited.
                ParentProcess.Exited += ParentProcess_Exited;

                // Устанавливаем таймер на 1 секунду, после чего пробуем закрыть родительский процесс
                _parentProcessTimer = new System.Timers.Timer(1000);
                // One-shot: if the close attempt fails, nothing retries and the updater waits on
                // Exited alone.
                _parentProcessTimer.AutoReset = false;
                // Runs on a thread-pool thread and never calls UpdateApplication itself; that is
                // left to the Exited handler.
                _parentProcessTimer.Elapsed += (sender, e) =>
                {
                    _parentProcessTimer.Stop();
                    // Проверяем, не закрылся ли процесс сам
                    if (ParentProcess != null && !ParentProcess.HasExited)
                    {
                        // Процесс все еще не закрыт, пробуем закрыть его
                        try
                        {
                            if (ApplicationStarts == ApplicationVar.Revit)
                            {
                                // This application type is asked to exit by starting its
                                // executable with "-exit" instead of being killed; the sleep gives
                                // it one second.
                                Process.Start(new ProcessStartInfo { FileName = ParentProcessPath, Arguments = "-exit", UseShellExecute = true });
                                Thread.Sleep(1000);
                            }
                            else
                            {
                                ParentProcess.Kill();
                                ParentProcess.WaitForExit(1000);
                                // Событие Exited сработает автоматически после закрытия
                            }
                        }
                        catch
                        {
                        }
                    }
                    // Событие Exited сработает автоматически после закрытия процесса
                };
                _parentProcessTimer.Start();
            }
            catch
            {
                // Если не удалось подписаться на событие, запускаем обновление сразу
                UpdateApplication();
            }
        }


        /// <summary>
        /// Disposing the timer keeps it from firing after the parent is gone. The Shutdown calls
        /// inside UpdateApplication need the dispatcher thread.
        /// </summary>
        private void ParentProcess_Exited(object sender, EventArgs e)
        {
            // Останавливаем и освобождаем таймер
            if (_parentProcessTimer != null)
            {
                try
                {
                    _parentProcessTimer.Stop();
                    _parentProcessTimer.Dispose();
                }
                catch
                {
                }
            }

            // Родительский процесс закрыт, запускаем обновление
            // Событие приходит из фонового потока, поэтому переходим в поток приложения
            Dispatcher.BeginInvoke(new Action(UpdateApplication));
        }
    }
}
