// Stand-in for Windows' certutil.exe (run by stubs/bin/certutil.exe), for the one call Setup.AddPackage makes:
// "-f -addstore TrustedPeople FILE" adds the certificate to the machine's TrustedPeople store, the
// store that Mono's X509Store(TrustedPeople, LocalMachine) reads. Backslashes become slashes.
using System;
using System.Security.Cryptography.X509Certificates;

static class CertUtil
{
	static int Main(string[] args)
	{
		if (args.Length != 4 || args[0] != "-f" || args[1] != "-addstore" || args[2] != "TrustedPeople")
		{
			Console.Error.WriteLine("unsupported: " + string.Join(" ", args));
			return 1;
		}
		var store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
		store.Open(OpenFlags.ReadWrite);
		store.Add(new X509Certificate2(args[3].Replace('\\', '/')));
		store.Close();
		return 0;
	}
}
