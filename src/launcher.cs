/*
 * Turns a burst of shell launches for one mode into a single start of the bundled Python app. The
 * first process for a user and mode takes a named mutex and listens on a pipe of the same name. It
 * gathers paths until no one connects for QuietMs. Later processes write their path into that pipe
 * and exit. Run writes the gathered list to a temp file and starts pythonw with it, while
 * settings, about and crop skip the mutex and pipe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Несколько файлов превращает в один список и запускает приложение ровно один раз.

public static class Launcher
{
    // Спокойное окно сбора файлов: ждем QuietMs после последнего подключения.
    private const int QuietMs = 700;
    // Запасной лимит: все равно запускает приложение, если окно все не закрывается.
    private const int MaxCollectMs = 20000;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>
    /// The exit code is 0 when the launch is handled, 2 when fewer than two arguments arrive, and 1
    /// after an unexpected exception is logged and shown.
    /// </summary>
    static int Main(string[] args)
    {
        try
        {
            return Start(args);
        }
        catch (Exception ex)
        {
            Log("ОШИБКА " + ex);
            MessageBox.Show(ex.Message, "Ranger Converter",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Appends one timestamped line with the process id to launcher.log beside the executable, and
    /// swallows any I/O error so logging cannot throw.
    /// </summary>
    public static void Log(string text)
    {
        try
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log");
            // Once the log passes 200000 bytes it is deleted and starts over with this line.
            if (File.Exists(path) && new FileInfo(path).Length > 200000)
                File.Delete(path);
            File.AppendAllText(path,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" +
                Process.GetCurrentProcess().Id + "] " + text + Environment.NewLine,
                Encoding.UTF8);
        }
        catch (Exception) { }
    }

    private static int Start(string[] args)
    {
        Log("запуск: " + Environment.CommandLine + " | папка: " + Environment.CurrentDirectory);
        // Settings and about also need a second argument here, even though they ignore it.
        if (args.Length < 2)
            return 2;

        var mode = args[0].ToLowerInvariant();
        var file = args[1];

        // Окна настроек и «О программе» открываются сразу, без файлов.
        if (mode == "settings" || mode == "about")
        {
            Run(mode, new List<string>());
            return 0;
        }

        // Обрезка не ждет родственных файлов (обычно запускается одна).
        if (mode == "crop")
        {
            Run(mode, new List<string> { file });
            return 0;
        }

        // One name per user and mode serves both the mutex and the pipe, so different modes gather
        // separate lists.
        var name = "RangerConverter_" + Environment.UserName + "_" + mode;

        for (var attempt = 0; attempt < 3; attempt++)
        {
            bool owner;
            // initiallyOwned is true, so owner means this process now holds the mutex; for the
            // others the using block only closes their handle.
            using (var mutex = new Mutex(true, name, out owner))
            {
                if (owner)
                {
                    // Мы главные: собираем остальные файлы. mutex удерживаем до конца сбора,
                    // чтобы повторный файл не запустил второе приложение.
                    var files = Collect(name, file);
                    // After this release, a file that arrives later can take the mutex and start a
                    // new batch.
                    mutex.ReleaseMutex();
                    Log("собрано файлов: " + files.Count);
                    Run(mode, files);
                    return 0;
                }
            }

            // Главный есть, передаем туда.
            if (Send(name, file))
            {
                Log("передан главному экземпляру");
                return 0;
            }
            // Переходим к следующей попытке.
            Thread.Sleep(150);
        }

        // Запасной выход: отсутствие потери файлов важнее редких дублей.
        Run(mode, new List<string> { file });
        return 0;
    }

    // Пытается передать файл уже работающему экземпляру. true, если получилось.
    private static bool Send(string name, string file)
    {
        try
        {
            using (var pipe = new NamedPipeClientStream(".", name, PipeDirection.Out))
            {
                // Waits up to 2 s for a free server instance; a timeout or a missing server
                // throws, Send returns false, and Start sleeps and tries the mutex again.
                pipe.Connect(2000);
                var data = Encoding.UTF8.GetBytes(file);
                pipe.Write(data, 0, data.Length);
                pipe.Flush();
                // Blocks until the owner has read the bytes, which it reads to the end of the
                // stream, ending when this client disposes the pipe.
                pipe.WaitForPipeDrain();
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Главный экземпляр собирает остальные файлы, присланные в окне ожидания.
    private static List<string> Collect(string name, string first)
    {
        var files = new List<string> { first };
        var overall = Stopwatch.StartNew();

        while (overall.ElapsedMilliseconds < MaxCollectMs)
        {
            NamedPipeServerStream pipe = null;
            try
            {
                // A fresh server instance is made for each connection, and a Send that finds none
                // listening fails and is retried.
                pipe = new NamedPipeServerStream(name, PipeDirection.In, -1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                // Асинхронное ожидание, тайм-аут, когда никто не пришел в течение QuietMs.
                var result = pipe.BeginWaitForConnection(null, null);
                // Each connection restarts the 700 ms wait: with paths arriving 300 and 600 ms
                // after listening begins, the loop stops about 700 ms after the second, while
                // MaxCollectMs ends arrivals that never pause.
                if (!result.AsyncWaitHandle.WaitOne(QuietMs))
                    break;                                        // тишина, собрали всех

                pipe.EndWaitForConnection(result);

                using (var reader = new StreamReader(pipe, Encoding.UTF8))
                {
                    var f = reader.ReadToEnd().Trim();
                    // Empty messages and exact, case-sensitive duplicates are dropped.
                    if (f.Length > 0 && !files.Contains(f))
                        files.Add(f);
                }
                // Снова в цикл: окно ожидания отсчитывается заново после каждого подключения.
            }
            finally
            {
                if (pipe != null) pipe.Dispose();
            }
        }

        files.Sort(StringComparer.OrdinalIgnoreCase);
        return files;
    }

    private static void Run(string mode, List<string> files)
    {
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        var python = Path.Combine(folder, "runtime", "pythonw.exe");

        // -I and -B run Python isolated from the user environment and without writing bytecode,
        // and mode follows the script path.
        var arguments = "-I -B \"" + Path.Combine(folder, "app.pyw") + "\" " + mode;
        string argFile = null;

        if (files.Count > 0)
        {
            // Список передается через файл: длинный список путей не вместится в командную строку.
            argFile = Path.Combine(Path.GetTempPath(), "rc_" + Guid.NewGuid().ToString("N") + ".txt");
            // The list is UTF-8 without a byte order mark, one path per line.
            File.WriteAllLines(argFile, files.ToArray(), new UTF8Encoding(false));
            arguments += " --list \"" + argFile + "\"";
        }

        var info = new ProcessStartInfo(python, arguments);
        info.UseShellExecute = false;

        var process = Process.Start(info);
        Log("запущено приложение, pid " + process.Id + ", режим " + mode + ", файлов " + files.Count);

        // Разрешаем запущенному приложению вывести свое окно на передний план, иначе его окна
        // (диалог сохранения файла и т.п.) не появляются поверх других программ.
        AllowSetForegroundWindow(process.Id);
    }
}
