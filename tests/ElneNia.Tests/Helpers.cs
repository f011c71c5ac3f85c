/*
 * Shared test plumbing. StandIn starts the node Mesh server from stubs/meshserver on a free
 * loopback port with a private copy of its data file, and does not return until the server prints
 * its start banner. Ui runs each async test body on one background STA thread with a Windows Forms
 * message loop, so form code, BeginInvoke and awaits all stay on that thread. Registries deletes
 * the keys the tests write.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Registry, the stand-in and the single Windows Forms thread are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElneNia.Tests
{
    /// <summary>
    /// Starts the Mesh server stand-in (stubs/meshserver) on a free loopback port with its own
    /// copy of the data file, and stops it afterwards.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Found once, by walking up from the test output folder to the folder that holds
        /// ElneNia.sln. If none is found, DirectoryNotFoundException is thrown when the type first
        /// loads.
        /// </summary>
        public static readonly string Root = FindRoot();
        public readonly int Port;
        public readonly string DataFile;
        private readonly Process process;

        public StandIn()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 lets the system choose a free port; the listener is stopped so the
            // node process can bind that port.
            listener.Start(); Port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            string folder = Path.Combine(Root, "stubs", "meshserver");
            // Each instance gets its own uniquely named temp copy, so tests can rewrite it without
            // changing the checked-in data.json.
            DataFile = Path.Combine(Path.GetTempPath(), "elnenia-standin-" + Guid.NewGuid().ToString("N") + ".json");
            File.Copy(Path.Combine(folder, "data.json"), DataFile);
            process = Process.Start(new ProcessStartInfo("node", "server.js " + Port + " \"" + DataFile + "\"")
            {
                WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            // ReadLine blocks until the server writes its first line. It returns null if the
            // process exits first, and then stderr supplies the error text.
            string line = process.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("Mesh server stand-in", StringComparison.Ordinal))
                throw new InvalidOperationException("Stand-in did not start: " + process.StandardError.ReadToEnd());
        }

        public string Server { get { return "localhost:" + Port; } }

        public void Dispose()
        {
            // Kill throws InvalidOperationException once the process has already exited; that
            // error is ignored so the data file is still deleted.
            try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
            File.Delete(DataFile);
        }

        private static string FindRoot()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "ElneNia.sln"))) return dir.FullName;
            throw new DirectoryNotFoundException("Repository root not found.");
        }
    }

    /// <summary>Runs test code on one Windows Forms thread with a message loop.</summary>
    public static class Ui
    {
        /// <summary>
        /// Created on first use. The thread creates the control and reads its Handle before
        /// signalling, so BeginInvoke from the test thread works at once. The Forms synchronization
        /// context makes awaits inside test bodies resume on this thread.
        /// </summary>
        private static readonly Lazy<Control> host = new Lazy<Control>(() =>
        {
            Control control = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                var handle = control.Handle;
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return control;
        });

        public static void Run(Func<Task> work)
        {
            var done = new TaskCompletionSource<bool>();
            // The body is posted to the UI thread, and its result or exception is passed back
            // through done.
            host.Value.BeginInvoke(new Action(async () =>
            {
                try { await work(); done.SetResult(true); }
                catch (Exception error) { done.SetException(error); }
            }));
            // Only the test thread blocks here; the UI thread keeps running its messages. A run
            // over 90 seconds fails with a timeout.
            if (!done.Task.Wait(TimeSpan.FromSeconds(90))) throw new TimeoutException("UI work did not finish.");
            // GetResult rethrows the body's own exception instead of an AggregateException.
            done.Task.GetAwaiter().GetResult();
        }

        /// <summary>Waits on the UI thread, letting its messages run, until the condition holds.</summary>
        public static async Task Until(Func<bool> condition, int seconds = 20)
        {
            // Polls every 50 ms. Each await yields, so posted messages and server events run
            // between checks; the default limit is 20 seconds.
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
                if (DateTime.UtcNow > end) throw new TimeoutException("Condition not met in time.");
        }
    }

    /// <summary>Removes what the tests write to the emulated registry.</summary>
    public static class Registries
    {
        /// <summary>
        /// Passing false means a key that is already missing does not throw.
        /// </summary>
        public static void CleanRouter() { Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Open Source\MeshCentral Router", false); }
        public static void CleanMachine() { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\elneNia\BACnet", false); }
    }
}
