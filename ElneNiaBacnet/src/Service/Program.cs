/*
 * Runs the Windows service or carries out one maintenance command and exits. Any argument at all
 * first requires the caller to be in the Administrators role. Exact argument shapes are then
 * matched to installer actions, and anything else is rejected. With no arguments, control passes
 * to the service control manager through ServiceHost. Failures are written to standard error as
 * the exception type name and message, and the exit code is 1 on failure and 0 otherwise.
 */
using System;
using System.Security.Principal;
using System.ServiceProcess;

namespace ElneNia.Bacnet.Service
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                // Elevation is checked before the argument shape, so a non-admin caller with an
                // unsupported command gets the access error rather than the usage error.
                if (args.Length > 0) RequireAdmin();
                if (args.Length == 3 && args[0] == "--install" && args[1] == "--sid") { SupportInstaller.Install(args[2]); return 0; }
                // Installs for the SID of the account running this process.
                if (args.Length == 1 && args[0] == "--install-current-user") { SupportInstaller.Install(WindowsIdentity.GetCurrent().User.Value); return 0; }
                if (args.Length == 1 && args[0] == "--verify-installed") { SupportInstaller.Verify(); return 0; }
                if (args.Length == 1 && args[0] == "--stop") { SupportInstaller.Stop(); return 0; }
                if (args.Length == 1 && args[0] == "--uninstall") { SupportInstaller.Uninstall(); return 0; }
                if (args.Length > 0) throw new ArgumentException("Unsupported maintenance command.");
                // Blocks until the service control manager stops the service.
                ServiceBase.Run(new ServiceHost());
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error.GetType().Name + ": " + error.Message);
                return 1;
            }
        }

        private static void RequireAdmin()
        {
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("BACnet installation requires elevation.");
        }
    }
}
