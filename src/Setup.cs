/*
 * Installs or removes the photo tool for the current user, choosing the mode from the command line
 * or from whether a payload.zip resource is embedded. Install removes any old package and files,
 * extracts the payload into Target, and writes the context menu and uninstall entry through
 * Register. AddPackage then tries to add the signed package, asking for an administrator prompt
 * only if its certificate is not yet trusted. Uninstall reverses each registry and file step. When
 * the remover runs from inside Target, it first relaunches a temporary copy of itself so the
 * folder can be deleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

static class Setup
{
	const string Title = "Ranger Converter";
	const string Version = "1.2.0";
	/// <summary>
	/// Each row holds the mode passed to the launcher in index 0 and a four-digit suffix in index
	/// 2. The suffix completes a CLSID, for example "0010" plus the eight digits ending ClsidPrefix
	/// gives the twelve-digit final group.
	/// </summary>
	static readonly string[][] Items = {
		new[] { "jpg", "", "0001" }, new[] { "png", "", "0002" }, new[] { "webp", "", "0003" },
		new[] { "avif", "", "0004" }, new[] { "tiff", "", "0005" }, new[] { "bmp", "", "0006" },
		new[] { "gif", "", "0007" }, new[] { "ico", "", "0008" },
		new[] { "pdf", "", "0009" }, new[] { "crop", "", "0010" }, new[] { "settings", "", "0011" },
		new[] { "about", "", "0012" }
	};
	const string Classes = @"Software\Classes";
	const string MenuKey = "RangerConverter.Menu";
	const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RangerConverter";
	const string ClsidPrefix = "{6B1E2A10-52C4-4F0B-9B7A-7E5C1D3A";
	const string PackageName = "RenveLor.RangerConverter";
	/// <summary>
	/// Cached by Language() on first use, so later lookups never read the registry again.
	/// </summary>
	static string language;

	[DllImport("shell32.dll")] static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);
	static readonly string Target = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		@"Programs\RangerConverter");

	/// <summary>
	/// Only "pt" or "ru" stored under HKCU\Software\RangerConverter is accepted, and anything else
	/// gives "en". Uninstall deletes that key, but a value cached before then still localizes the
	/// closing message.
	/// </summary>
	static string Language()
	{
		if (language != null) return language;
		language = "en";
		using (var key = Registry.CurrentUser.OpenSubKey(@"Software\RangerConverter"))
			if (key != null && key.GetValue("Language") is string value && (value == "pt" || value == "ru")) language = value;
		return language;
	}

	static string T(string en, string pt, string ru)
	{
		switch (Language()) { case "pt": return pt; case "ru": return ru; default: return en; }
	}

	/// <summary>
	/// Modes other than crop, settings and about become a format label, for example "webp" gives
	/// "To WEBP" in English.
	/// </summary>
	static string Label(string mode)
	{
		if (mode == "crop") return T("Crop…", "Recortar…", "Кадрировать…");
		if (mode == "settings") return T("Settings…", "Configurações…", "Настройки…");
		if (mode == "about") return T("About and updates…", "Sobre e atualizações…", "О программе и обновления…");
		return T("To ", "Para ", "В ") + mode.ToUpperInvariant();
	}

	[STAThread]
	static int Main(string[] args)
	{
		Application.EnableVisualStyles();
		bool silent = Has(args, "/silent");
		// An executable built without the payload always acts as the remover, even without the
		// /uninstall flag.
		bool uninstall = Has(args, "/uninstall") || Assembly.GetExecutingAssembly().GetManifestResourceInfo("payload.zip") == null;
		try
		{
			WaitForParent(args);
			if (uninstall)
			{
				// Uninstall deletes Target, which holds this running file, so the work is handed
				// to a temporary copy and this process exits.
				if (RunningFromTarget()) { RestartFromTemp(silent); return 0; }
				if (!silent && !Ask(T("Remove Ranger Converter?\nYour photos are not affected.", "Remover o Ranger Converter?\nSuas fotos não são afetadas.", "Удалить Ranger Converter?\nВаши фото не затрагиваются."))) return 1;
				Uninstall();
				if (!silent) Info(T("Ranger Converter has been removed.", "Ranger Converter foi removido.", "Ranger Converter удалён."));
				return 0;
			}

			if (!silent && !Ask(T("Install Ranger Converter " + Version + "?\n\nFormat conversion and cropping will appear in the photo context menu. The program is free.\n\nFolder: ", "Instalar o Ranger Converter " + Version + "?\n\nConversão de formatos e recorte aparecerão no menu de contexto das fotos. O programa é gratuito.\n\nPasta: ", "Установить Ranger Converter " + Version + "?\n\nВ контекстном меню фотографий появится конвертация форматов и кадрирование. Программа бесплатная.\n\nПапка: ") + Target))
				return 1;
			Install();
			string note = AddPackage(silent);
			if (!silent) Info(T("Done.\n\nRight-click a photo → Ranger Converter.\n\n", "Pronto.\n\nClique direito numa foto → Ranger Converter.\n\n", "Готово.\n\nПравая кнопка по фото → Ranger Converter.\n\n") + note);
			return 0;
		}
		catch (Exception error)
		{
			if (!silent) MessageBox.Show(error.Message + T("\n\nClose the Ranger Converter windows and try again.", "\n\nFeche as janelas do Ranger Converter e tente de novo.", "\n\nЗакройте окна Ranger Converter и повторите."), Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
			// Exit codes are 0 for success, 1 for a declined prompt and 2 for any failure.
			return 2;
		}
	}

	static bool Has(string[] args, string flag)
	{
		return Array.Exists(args, a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
	}

	static void WaitForParent(string[] args)
	{
		// Unlike Has, this match is case-sensitive, and the flag must be followed by a process id.
		int i = Array.IndexOf(args, "/wait");
		if (i < 0 || i + 1 >= args.Length) return;
		// ArgumentException means no process has that id, usually because the parent has already
		// exited, so there is nothing to wait for.
		try { Process.GetProcessById(int.Parse(args[i + 1])).WaitForExit(10000); }
		catch (ArgumentException) { }
	}

	static bool Ask(string text)
	{
		return MessageBox.Show(text, Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;
	}

	static void Info(string text)
	{
		MessageBox.Show(text, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
	}

	/// <summary>
	/// Only trimmed lines starting with a dot count, so blank and other lines in extensions.txt are
	/// skipped.
	/// </summary>
	static List<string> Extensions()
	{
		var list = new List<string>();
		using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("extensions.txt"))
		using (var reader = new StreamReader(stream, Encoding.UTF8))
		{
			string line;
			while ((line = reader.ReadLine()) != null)
				if (line.Trim().StartsWith(".")) list.Add(line.Trim());
		}
		return list;
	}

	/// <summary>
	/// Arguments alternate between value name and value. An empty name sets the key's default
	/// value, and int values are stored as DWORDs.
	/// </summary>
	static void SetKey(string path, params object[] pairs)
	{
		using (var key = Registry.CurrentUser.CreateSubKey(path))
			for (int i = 0; i < pairs.Length; i += 2) key.SetValue((string)pairs[i], pairs[i + 1]);
	}

	static string RunPowerShell(string command)
	{
		// Inner double quotes are backslash-escaped so the command stays one quoted -Command
		// argument.
		var start = new ProcessStartInfo("powershell.exe",
			"-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + command.Replace("\"", "\\\"") + "\"") {
			UseShellExecute = false, CreateNoWindow = true,
			RedirectStandardError = true, RedirectStandardOutput = true,
			StandardErrorEncoding = Encoding.UTF8,
		};
		using (var process = Process.Start(start)) {
			process.StandardOutput.ReadToEnd();
			string error = process.StandardError.ReadToEnd();
			process.WaitForExit();
			// Returns null on success, otherwise the trimmed error text, or "code N" when the
			// error stream was empty.
			return process.ExitCode == 0 ? null : (error.Trim().Length > 0 ? error.Trim() : "code " + process.ExitCode);
		}
	}

	/// <summary>
	/// Makes a PowerShell single-quoted literal by doubling apostrophes, for example O'Neil becomes
	/// 'O''Neil'.
	/// </summary>
	static string Quote(string path)
	{
		return "'" + path.Replace("'", "''") + "'";
	}

	static void RemovePackage()
	{
		RunPowerShell("Get-AppxPackage -Name " + PackageName + " | Remove-AppxPackage");
	}

	/// <summary>
	/// The check looks up the thumbprint in the machine-wide TrustedPeople store. Passing false to
	/// Find also counts certificates that are not currently valid.
	/// </summary>
	static bool CertificateTrusted(X509Certificate2 certificate)
	{
		var store = new X509Store(
			StoreName.TrustedPeople,
			StoreLocation.LocalMachine);
		store.Open(OpenFlags.ReadOnly);
		try {
			return store.Certificates.Find(
				X509FindType.FindByThumbprint,
				certificate.Thumbprint, false).Count > 0;
		} finally { store.Close(); }
	}

	/// <summary>
	/// Returns the note appended to the final message, and falls back to the "Show more options"
	/// text whenever the package is skipped or fails.
	/// </summary>
	static string AddPackage(bool silent)
	{
		string msix = Path.Combine(Target, "RangerConverter.msix"), cert = Path.Combine(Target, "RangerConverter.cer");
		string classicOnly = T("In Windows 11 the item is also under “Show more options”.", "No Windows 11 o item também fica em “Mostrar mais opções”.", "В Windows 11 пункт также есть в «Показать дополнительные параметры».");
		if (!File.Exists(msix)) return classicOnly;

		// The package is only installed once its certificate is in LocalMachine\TrustedPeople.
		var certificate = new X509Certificate2(cert);
		if (!CertificateTrusted(certificate))
		{
			// Silent runs never raise an elevation prompt, so without an already trusted
			// certificate they keep only the classic menu.
			if (silent) return classicOnly;
			if (!Ask(T("To show Ranger Converter in the new Windows 11 menu, Windows must trust the program signature once. An administrator prompt will appear now.\n\nCancel — the program will work only through “Show more options”.", "Para o Ranger Converter aparecer no novo menu do Windows 11, o Windows precisa confiar na assinatura do programa uma vez. Agora aparecerá um pedido de administrador.\n\nCancelar — o programa funcionará só por “Mostrar mais opções”.", "Чтобы Ranger Converter появился в новом меню Windows 11, Windows должна один раз доверять подписи программы. Сейчас появится запрос разрешения администратора.\n\nОтмена — программа будет работать только через «Показать дополнительные параметры».")))
				return classicOnly;

			var certutil = new ProcessStartInfo("certutil.exe", "-f -addstore TrustedPeople \"" + cert + "\"") {
				Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden,
			};
			// Win32Exception is raised when the elevation prompt is refused. The store is checked
			// again afterwards rather than trusting certutil's outcome.
			try { using (var process = Process.Start(certutil)) process.WaitForExit(); }
			catch (Win32Exception) { }
			if (!CertificateTrusted(certificate))
				return T("The new Windows 11 menu was not enabled (no administrator permission).\n", "O novo menu do Windows 11 não foi ativado (sem permissão de administrador).\n", "Новое меню Windows 11 не подключено (нет разрешения администратора).\n") + classicOnly;
		}

		// The package is registered with Target as its external location, so it refers to the
		// files already extracted there.
		string error = RunPowerShell("Add-AppxPackage -Path " + Quote(msix) + " -ExternalLocation " + Quote(Target) + " -ForceApplicationShutdown -ForceUpdateFromAnyVersion");
		return error == null ? T("The item is in the new Windows 11 menu and under “Show more options”.", "O item está no novo menu do Windows 11 e em “Mostrar mais opções”.", "Пункт есть и в новом меню Windows 11, и в «Показать дополнительные параметры».")
			: T("Could not enable the new Windows 11 menu:\n", "Não foi possível ativar o novo menu do Windows 11:\n", "Новое меню Windows 11 подключить не удалось:\n") + error + "\n\n" + classicOnly;
	}

	// A DLL in use keeps its file locked, so it is moved out of the way (to %TEMP%) instead of
	// being deleted. Leftovers from earlier runs are deleted first where no longer in use.
	static void MoveLockedFilesAside()
	{
		string tempDir = Path.GetTempPath();
		foreach (string old in Directory.GetFiles(tempDir, "rc_old_*.dll"))
			try { File.Delete(old); } catch (Exception) { }
		if (!Directory.Exists(Target)) return;
		foreach (string file in Directory.GetFiles(Target, "*.dll"))
			try { File.Move(file, Path.Combine(tempDir, "rc_old_" + Guid.NewGuid().ToString("N") + ".dll")); }
			catch (Exception) { }
	}

	static void Install()
	{
		Cursor.Current = Cursors.WaitCursor;
		// The package is removed first so its files can be released before the folder is cleared.
		// Any file still locked makes Directory.Delete throw, and Main then reports the error.
		RemovePackage();

		MoveLockedFilesAside();
		if (Directory.Exists(Target)) Directory.Delete(Target, true);
		Directory.CreateDirectory(Target);

		using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
		using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
			zip.ExtractToDirectory(Target);

		Register();
	}

	static void Register()
	{
		string runner = Path.Combine(Target, "launcher.exe");
		string icon = Path.Combine(Target, "icon.ico");
		string uninstall = Path.Combine(Target, "uninstall.exe");

		// The whole menu tree is cleared first so items dropped from Items do not linger from an
		// earlier install.
		Registry.CurrentUser.DeleteSubKeyTree(Classes + @"\" + MenuKey, false);

		for (int k = 0; k < Items.Length; k++)
		{
			string mode = Items[k][0];
			Registry.CurrentUser.DeleteSubKeyTree(Classes + @"\CLSID\" + ClsidPrefix + Items[k][2] + "}", false);
			// The two-digit prefix fixes the submenu order, for example the tenth item crop gets
			// "10crop".
			string verb = Classes + @"\" + MenuKey + @"\shell\" + (k + 1).ToString("00") + mode;
			SetKey(verb, "MUIVerb", Label(mode), "MultiSelectModel", "Player");
			if (mode == "crop") SetKey(verb, "MultiSelectModel", "Single", "CommandFlags", 32); // line before
			if (mode == "settings") SetKey(verb, "CommandFlags", 32);                          // line before
			// The launcher receives the mode and the clicked file, for example "…\launcher.exe"
			// png "C:\a.jpg".
			SetKey(verb + @"\command", "", "\"" + runner + "\" " + mode + " \"%1\"");
		}
		// Every listed extension gets a cascading entry whose subcommands are read from MenuKey
		// under Software\Classes.
		foreach (string extension in Extensions())
			SetKey(Classes + @"\SystemFileAssociations\" + extension + @"\shell\RangerConverter",
				"MUIVerb", Title, "Icon", icon, "MultiSelectModel", "Player",
				"ExtendedSubCommandsKey", MenuKey);

		// The installed bytes are summed and divided by 1024 because EstimatedSize is recorded in
		// kilobytes, for example 5,242,880 bytes becomes 5120.
		long size = 0;
		foreach (FileInfo file in new DirectoryInfo(Target).GetFiles("*", SearchOption.AllDirectories)) size += file.Length;

		SetKey(UninstallKey, "DisplayName", Title, "DisplayVersion", Version, "Publisher", "Ranger 3D",
			"DisplayIcon", icon, "InstallLocation", Target,
			"UninstallString", "\"" + uninstall + "\"", "QuietUninstallString", "\"" + uninstall + "\" /silent",
			"EstimatedSize", (int)(size / 1024), "NoModify", 1, "NoRepair", 1);
		// SHCNE_ASSOCCHANGED tells the shell that associations changed, so Explorer picks up the
		// new menu.
		SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
	}

	/// <summary>
	/// Runs in the same order as Install, removing the package and then the files before any
	/// registry keys. The final false argument lets each deletion pass when a key is already
	/// missing.
	/// </summary>
	static void Uninstall()
	{
		RemovePackage();
		MoveLockedFilesAside();
		if (Directory.Exists(Target)) Directory.Delete(Target, true);

		foreach (string extension in Extensions())
			Registry.CurrentUser.DeleteSubKeyTree(Classes + @"\SystemFileAssociations\" + extension + @"\shell\RangerConverter", false);
		Registry.CurrentUser.DeleteSubKeyTree(Classes + @"\" + MenuKey, false);
		foreach (string[] item in Items)
			Registry.CurrentUser.DeleteSubKeyTree(Classes + @"\CLSID\" + ClsidPrefix + item[2] + "}", false);
		Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
		Registry.CurrentUser.DeleteSubKeyTree(@"Software\RangerConverter", false);
		SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
	}

	/// <summary>
	/// The trailing backslash stops a sibling folder such as RangerConverterOld from matching.
	/// </summary>
	static bool RunningFromTarget()
	{
		return Application.ExecutablePath.StartsWith(Target + @"\", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Any earlier copy at the same temp path is overwritten.
	/// </summary>
	static void RestartFromTemp(bool silent)
	{
		string copy = Path.Combine(Path.GetTempPath(), "rc_uninstall.exe");
		File.Copy(Application.ExecutablePath, copy, true);
		// The copy waits for this process to exit. Its working directory is the temp folder, so it
		// does not hold Target open while deleting it.
		Process.Start(new ProcessStartInfo(copy, "/uninstall /wait " + Process.GetCurrentProcess().Id + (silent ? " /silent" : ""))
			{ UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
	}
}
