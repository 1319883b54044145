// Stand-in for the bundled runtime\pythonw.exe: hands its arguments on to Debian's python3. It is a
// .NET program so that Mono starts it from the payload, which keeps no execute bits; backslashes
// become slashes, since Windows reads them as path separators.
using System.Diagnostics;
using System.Linq;

static class PythonW
{
	static int Main(string[] args)
	{
		var quoted = args.Select(a => "\"" + a.Replace('\\', '/').Replace("\"", "\\\"") + "\"");
		using (var process = Process.Start(new ProcessStartInfo("/usr/bin/python3", string.Join(" ", quoted)) { UseShellExecute = false }))
		{
			process.WaitForExit();
			return process.ExitCode;
		}
	}
}
