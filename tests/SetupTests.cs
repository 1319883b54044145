/*
 * Checks setup.exe and uninstall.exe under Mono through the registry files and package record that
 * Machine reads in its temporary HOME. Install must extract the payload, write one numbered verb
 * per mode under RangerConverter.Menu, hook that menu onto every extension in src/extensions.txt
 * and write an uninstall entry. Uninstall, from the installed copy or as setup.exe /uninstall,
 * must remove all of these plus the settings key and the package record line. Labels follow a
 * stored Language value, and the package is added only when its certificate is in TrustedPeople.
 */
using Xunit;

public class SetupTests
{
    const string Menu = @"Software\Classes\RangerConverter.Menu\shell\";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RangerConverter";
    /// <summary>
    /// The order is the menu order: a mode's position from 1, as two digits, prefixes its verb
    /// name, so png is 02png and crop 10crop.
    /// </summary>
    static readonly string[] Modes = ["jpg", "png", "webp", "avif", "tiff", "bmp", "gif", "ico", "pdf", "crop", "settings", "about"];
    /// <summary>
    /// Read from the repository root that Machine finds by walking up to the folder holding
    /// build.sh.
    /// </summary>
    static readonly string[] Extensions = File.ReadAllLines(Path.Combine(Machine.Root, "src/extensions.txt"));

    static string Extension(string extension) => @"Software\Classes\SystemFileAssociations\" + extension + @"\shell\RangerConverter";

    [Fact]
    public void Install_ExtractsPayloadAndWritesMenuAndUninstallEntry()
    {
        using var machine = new Machine();
        machine.Install();

        foreach (var file in new[] { "launcher.exe", "uninstall.exe", "icon.ico", "app.pyw", "runtime/pythonw.exe", "RangerConverter.msix", "RangerConverter.cer" })
            Assert.True(File.Exists(Path.Combine(machine.Target, file)), file);
        for (var k = 0; k < Modes.Length; k++)
        {
            // For k = 0 this is Menu + "01jpg"; its command must quote launcher.exe's path, then
            // pass the mode and "%1".
            var verb = Menu + (k + 1).ToString("00") + Modes[k];
            // With no Language value stored, the English labels are expected.
            var label = Modes[k] switch { "crop" => "Crop…", "settings" => "Settings…", "about" => "About and updates…", _ => "To " + Modes[k].ToUpperInvariant() };
            Assert.Equal(label, machine.Value(verb, "MUIVerb"));
            Assert.Matches("^\".*launcher.exe\" " + Modes[k] + " \"%1\"$", machine.Value(verb + @"\command", ""));
        }
        // Only crop is limited to a single selected file, and crop and settings carry CommandFlags
        // "32".
        Assert.Equal("Single", machine.Value(Menu + "10crop", "MultiSelectModel"));
        Assert.Equal("32", machine.Value(Menu + "10crop", "CommandFlags"));
        Assert.Equal("32", machine.Value(Menu + "11settings", "CommandFlags"));
        foreach (var extension in Extensions)
            Assert.Equal("RangerConverter.Menu", machine.Value(Extension(extension), "ExtendedSubCommandsKey"));

        Assert.Equal("1.2.0", machine.Value(UninstallKey, "DisplayVersion"));
        Assert.EndsWith("uninstall.exe\" /silent", machine.Value(UninstallKey, "QuietUninstallString"));
        // EstimatedSize must be the byte total of every file under the install folder,
        // integer-divided by 1024: 1,500,000 bytes gives "1464".
        var bytes = new DirectoryInfo(machine.Target).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        Assert.Equal((bytes / 1024).ToString(), machine.Value(UninstallKey, "EstimatedSize"));
    }

    [Theory]
    [InlineData("installed uninstall.exe", "/silent")]
    [InlineData("build/setup.exe", "/uninstall /silent")]
    public void Uninstall_RemovesFilesKeysAndPackage(string program, string flags)
    {
        using var machine = new Machine();
        machine.Install();
        // A settings value and a package record line, with tab-separated name, package and folder,
        // are planted so the test can see uninstall remove them.
        machine.SetValue(@"Software\RangerConverter", "Language", "en");
        File.WriteAllText(machine.PackageRecord, "RenveLor.RangerConverter\tpackage\tfolder\n");

        // The installed uninstaller's path is known only after Install, so the data row passes a
        // marker that is swapped here; build/setup.exe is relative and Machine.Start resolves it
        // against Root.
        if (program.StartsWith("installed")) program = Path.Combine(machine.Target, "uninstall.exe");
        Assert.Equal(0, machine.Run(program, flags.Split(' ')));

        Assert.False(Directory.Exists(machine.Target));
        Assert.False(machine.KeyExists(@"Software\Classes\RangerConverter.Menu"));
        Assert.All(Extensions, extension => Assert.False(machine.KeyExists(Extension(extension)), extension));
        Assert.False(machine.KeyExists(UninstallKey));
        Assert.False(machine.KeyExists(@"Software\RangerConverter"));
        // ReadAllText throws on a missing file, so the record must still exist but hold nothing.
        Assert.Empty(File.ReadAllText(machine.PackageRecord));
    }

    [Theory]
    [InlineData("pt", "Para PNG", "Recortar…")]
    [InlineData("ru", "В PNG", "Кадрировать…")]
    [InlineData("de", "To PNG", "Crop…")]
    public void Install_LabelsFollowTheLanguageSetting(string language, string png, string crop)
    {
        using var machine = new Machine();
        // Written before Install so the installer reads it; "de" must give the English labels.
        machine.SetValue(@"Software\RangerConverter", "Language", language);
        machine.Install();
        Assert.Equal(png, machine.Value(Menu + "02png", "MUIVerb"));
        Assert.Equal(crop, machine.Value(Menu + "10crop", "MUIVerb"));
    }

    /// <summary>
    /// Mono keeps the LocalMachine TrustedPeople store that the installer reads under /usr/share, for
    /// the whole machine, so the test puts the store back as it found it.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SilentInstall_AddsThePackageOnlyWhenItsCertificateIsTrusted(bool trusted)
    {
        // The store lies outside HOME, so deleting HOME at Dispose would leave it; the finally
        // block undoes the test's changes by hand.
        const string store = "/usr/share/.mono/certs/TrustedPeople";
        // The first folder on the way to the store that is missing, if any; deleting it later
        // removes all the test created. Otherwise the files already in the store are noted so that
        // only new ones are deleted.
        var created = new[] { "/usr/share/.mono", "/usr/share/.mono/certs", store }.FirstOrDefault(d => !Directory.Exists(d));
        var before = created == null ? Directory.GetFiles(store) : [];
        using var machine = new Machine();
        try
        {
            if (trusted)
                Assert.Equal(0, machine.Run("build/stubs/certutil-store.exe", "-f", "-addstore", "TrustedPeople", Path.Combine(Machine.Root, "build/payload/RangerConverter.cer")));
            machine.Install();

            // An untrusted install still leaves an empty record file; a trusted one records the
            // name, the .msix path and the install folder, tab-separated.
            var record = File.ReadAllLines(machine.PackageRecord);
            if (!trusted) Assert.Empty(record);
            else Assert.Equal([$"RenveLor.RangerConverter\t{machine.Target}/RangerConverter.msix\t{machine.Target}"], record);
        }
        finally
        {
            if (created != null) Directory.Delete(created, true);
            else foreach (var file in Directory.GetFiles(store).Except(before)) File.Delete(file);
        }
    }
}
