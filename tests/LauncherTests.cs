/*
 * Runs the installed launcher.exe under Mono and checks, through app.log and launcher.log, how it
 * starts the app: once per call in format mode, once for a whole burst of launches gathered over
 * its pipe, at once for dialog modes, and with exit code 2 on too few arguments. It also checks
 * that launcher.log starts over once it is too large. Each test installs into a fresh Machine
 * first, since launcher.exe exists only after setup.exe has run.
 */
using System.IO.Pipes;
using System.Text;
using Xunit;

public class LauncherTests
{
    static string Launcher(Machine machine) => Path.Combine(machine.Target, "launcher.exe");

    /// <summary>
    /// Counts only the lines that record an app start, so a result of 1 shows a single start
    /// whatever else the launcher logged.
    /// </summary>
    static int Starts(Machine machine) =>
        File.ReadLines(Path.Combine(machine.Target, "launcher.log")).Count(line => line.Contains("запущено приложение"));

    [Fact]
    public void FormatMode_StartsTheAppOnceWithTheFileInItsList()
    {
        using var machine = new Machine();
        machine.Install();
        Assert.Equal(0, machine.Run(Launcher(machine), "png", "/photos/a.jpg"));
        // The expected line is the mode followed by each file of the list, tab-separated, so this
        // is one start with a one-file list.
        Assert.Equal(["png\t/photos/a.jpg"], machine.AppLog(1));
        Assert.Equal(1, Starts(machine));
    }

    /// <summary>
    /// The test plays the later launches of the burst: it writes their paths into the first
    /// launcher's pipe (a Unix socket under Mono) while it gathers.
    /// </summary>
    [Fact]
    public void Burst_GathersOneListSortedWithoutCaseAndWithoutExactDuplicates()
    {
        using var machine = new Machine();
        machine.Install();
        using var first = machine.Start(Launcher(machine), "png", "/photos/c.jpg");
        // For mode png the pipe shows up as a socket file in TMPDIR named after the user and the
        // mode; the loop polls every 10 ms for up to 15 s until the first launcher has made it.
        var socket = Path.Combine(machine.Temp, "CoreFxPipe_RangerConverter_" + Environment.UserName + "_png");
        for (var waited = 0; !File.Exists(socket) && waited < 15000; waited += 10) Thread.Sleep(10);

        // c.jpg repeats the first launch's path exactly, so it must be dropped; B.jpg is
        // uppercase, so only a case-blind sort places it between a and c.
        foreach (var path in new[] { "/photos/B.jpg", "/photos/c.jpg", "/photos/a.jpg" })
        {
            using (var pipe = new NamedPipeClientStream(".", socket, PipeDirection.Out))
            {
                pipe.Connect(2000);
                pipe.Write(Encoding.UTF8.GetBytes(path));
            }
            Thread.Sleep(250); // Mono's server takes its next client only once it has read this one
        }
        Assert.True(first.WaitForExit(30000));

        // Expected order a, B, c, with c.jpg once.
        Assert.Equal(["png\t/photos/a.jpg\t/photos/B.jpg\t/photos/c.jpg"], machine.AppLog(1));
        Assert.Equal(1, Starts(machine));
    }

    /// <summary>
    /// The settings and about rows pass a placeholder file X that must not show in the logged line,
    /// while crop logs its file.
    /// </summary>
    [Theory]
    [InlineData("settings", "X", "settings")]
    [InlineData("about", "X", "about")]
    [InlineData("crop", "/photos/a.jpg", "crop\t/photos/a.jpg")]
    public void DialogModes_StartTheAppAtOnce(string mode, string file, string logged)
    {
        using var machine = new Machine();
        machine.Install();
        Assert.Equal(0, machine.Run(Launcher(machine), mode, file));
        Assert.Equal([logged], machine.AppLog(1));
    }

    [Fact]
    public void FewerThanTwoArguments_ExitTwoAndLogTheStart()
    {
        using var machine = new Machine();
        machine.Install();
        Assert.Equal(2, machine.Run(Launcher(machine), "png"));
        // Even a rejected call has already logged its start line.
        Assert.Contains(File.ReadLines(Path.Combine(machine.Target, "launcher.log")), line => line.Contains("] запуск: "));
    }

    [Fact]
    public void LauncherLog_PastTheLimit_StartsOver()
    {
        using var machine = new Machine();
        machine.Install();
        var log = Path.Combine(machine.Target, "launcher.log");
        // 200001 characters with no line break; afterwards a single start line must remain, so the
        // old content is dropped, not appended to.
        File.WriteAllText(log, new string('x', 200001));
        machine.Run(Launcher(machine), "png");
        var lines = File.ReadAllLines(log);
        Assert.Single(lines);
        Assert.Contains("запуск: ", lines[0]);
    }
}
