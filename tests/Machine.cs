using System.Diagnostics;
using System.Xml.Linq;
using Xunit;

// One machine-wide certificate store and one display serve every test, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A user of this machine with an empty temporary HOME: the programs run under mono through
/// stubs/env, so the install, Mono's registry files, the package record and the logs stay in HOME.
/// </summary>
public sealed class Machine : IDisposable
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public readonly string Home = Directory.CreateTempSubdirectory("rc-home-").FullName;
    public string Target => Path.Combine(Home, ".local/share/Programs/RangerConverter");
    public string PackageRecord => Path.Combine(Home, ".appx-packages");
    public string Temp => Directory.CreateDirectory(Path.Combine(Home, "tmp")).FullName;

    static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "build.sh")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/'))!);

    public Process Start(string program, params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(Root, "stubs/env")) { UseShellExecute = false };
        info.ArgumentList.Add("mono");
        info.ArgumentList.Add(program.StartsWith('/') ? program : Path.Combine(Root, program));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["HOME"] = Home;
        info.Environment["TMPDIR"] = Temp;
        return Process.Start(info)!;
    }

    public int Run(string program, params string[] args)
    {
        using var process = Start(program, args);
        Assert.True(process.WaitForExit(60000), program + " did not exit");
        return process.ExitCode;
    }

    public void Install() => Assert.Equal(0, Run("build/setup.exe", "/silent"));

    string KeyFolder(string key) =>
        Path.Combine(Home, ".mono/registry/CurrentUser", key.Replace('\\', '/').ToLowerInvariant());

    public bool KeyExists(string key) => Directory.Exists(KeyFolder(key));

    public string? Value(string key, string name)
    {
        var file = Path.Combine(KeyFolder(key), "values.xml");
        if (!File.Exists(file)) return null;
        return XDocument.Load(file).Root!.Elements("value").FirstOrDefault(v => (string?)v.Attribute("name") == name)?.Value;
    }

    /// <summary>Writes a string value as Mono's registry keeps it, as a user's settings would.</summary>
    public void SetValue(string key, string name, string value) =>
        new XElement("values", new XElement("value", new XAttribute("name", name), new XAttribute("type", "string"), value))
            .Save(Path.Combine(Directory.CreateDirectory(KeyFolder(key)).FullName, "values.xml"));

    /// <summary>The app stand-in runs after the launcher exits, so its log is awaited.</summary>
    public string[] AppLog(int lines)
    {
        var log = Path.Combine(Target, "app.log");
        for (var waited = 0; waited < 15000; waited += 100, Thread.Sleep(100))
            if (File.Exists(log) && File.ReadAllLines(log).Length >= lines) break;
        Thread.Sleep(300);
        return File.Exists(log) ? File.ReadAllLines(log) : [];
    }

    public void Dispose() => Directory.Delete(Home, true);
}
