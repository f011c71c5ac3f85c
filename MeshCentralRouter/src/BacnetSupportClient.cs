/*
 * Checks and talks to a local Windows BACnet service over a named pipe, and fetches, verifies and
 * runs its setup program. BacnetSupportClient connects to the pipe and uses the Service Control
 * Manager to confirm that the pipe's server process is the registered service. It then exchanges
 * one request and one Status reply through Protocol, and rejects replies whose protocol fields
 * differ from this build's. BacnetSupportSetup either reuses an installer recorded in the registry
 * and checked by SHA-256, or downloads one described by a JSON release manifest and checks its
 * origin, size, SHA-384 hash and file version. The verified installer stays open with read-only
 * sharing until after the elevated setup process has been started.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using ElneNia;
using ElneNia.Bacnet;

namespace MeshCentralRouter
{
    /// <summary>
    /// Each call opens its own pipe connection, sends one request and reads one reply; no
    /// connection is kept between calls.
    /// </summary>
    public static class BacnetSupportClient
    {
        /// <summary>
        /// Reports the process id at the server end of a connected pipe, which callers compare with
        /// the id the service manager holds for the service.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint pid);

        /// <summary>
        /// Called with level 0 to fill a SERVICE_STATUS_PROCESS structure, from which ServicePid
        /// reads the process id.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatusEx(
            IntPtr handle, int level, IntPtr buffer, int size, out int needed);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(
            string machine, string database, uint access);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(
            IntPtr scm, string name, uint access);

        [DllImport("advapi32.dll")]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// Sends one command and returns the service's reply. A single timeout covers connect,
        /// write and read together: 9000 ms for ConnectSite and Disconnect, and 4000 ms for any
        /// other command. When it fires, the registration disposes the pipe, so a pending operation
        /// ends with an exception rather than hanging.
        /// </summary>
        public static async Task<Status> SendAsync(Request request)
        {
            using (var service = new ServiceController("ElneNiaBacnet"))
            using (var pipe = new NamedPipeClientStream(
                ".", "elneNia.BACnet.v1", PipeDirection.InOut,
                PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation))
            using (var timeout = new CancellationTokenSource(
                request.Command == "ConnectSite" || request.Command == "Disconnect" ? 9000 : 4000))
            using (timeout.Token.Register(pipe.Dispose))
            {
                // The 1500 ms connect limit is separate from the overall timeout; a connect that
                // times out throws and nothing is sent.
                await pipe.ConnectAsync(1500, timeout.Token).ConfigureAwait(false);
                uint serverPid;
                // Nothing is sent until the pipe's server process is the service's current
                // process; a failed query, a zero id or any other process id throws
                // UnauthorizedAccessException.
                if (!GetNamedPipeServerProcessId(
                    pipe.SafePipeHandle.DangerousGetHandle(), out serverPid) ||
                    serverPid == 0 || serverPid != ServicePid(service))
                {
                    throw new UnauthorizedAccessException(
                        "BACnet pipe server identity does not match Windows SCM.");
                }
                // This build's protocol version is always stamped on the request, overwriting
                // whatever the caller set.
                request.ProtocolVersion = Protocol.Version;
                await Protocol.WriteAsync(pipe, request, timeout.Token).ConfigureAwait(false);
                var status = await Protocol.ReadAsync<Status>(pipe, timeout.Token).ConfigureAwait(false);
                // The reply must match this build on all four protocol fields, with the session
                // protocol fixed at 1; otherwise the caller gets an exception instead of the
                // status.
                if (status.ProtocolVersion != Protocol.Version ||
                    status.SessionProtocol != 1 ||
                    status.LocalClientProtocol != Protocol.LocalClientProtocol ||
                    status.ProfileProtocol != Protocol.ProfileProtocol)
                {
                    throw new InvalidOperationException(
                        "Update BACnet support to use compatible saved-profile sessions.");
                }
                return status;
            }
        }

        /// <summary>
        /// Asks the service manager for the service's current process id. Failure to open the
        /// manager or the service, or to query its status, throws Win32Exception with the last
        /// Windows error.
        /// </summary>
        private static uint ServicePid(ServiceController service)
        {
            const uint queryConfig = 0x1, queryStatus = 0x4;
            var scm = OpenSCManager(null, null, queryConfig);
            var serviceHandle = IntPtr.Zero;
            // 36 bytes is the size of SERVICE_STATUS_PROCESS; the buffer is freed in the finally
            // block on every path.
            var status = Marshal.AllocHGlobal(36);
            try
            {
                if (scm == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                serviceHandle = OpenService(scm, service.ServiceName, queryStatus);
                int needed;
                if (serviceHandle == IntPtr.Zero ||
                    !QueryServiceStatusEx(serviceHandle, 0, status, 36, out needed))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // Byte offset 28 is the structure's process id field, read as a signed int and
                // reinterpreted as unsigned.
                return unchecked((uint)Marshal.ReadInt32(status, 28));
            }
            finally
            {
                // Handles are closed only if they were opened, so a failure part way through still
                // releases whatever was obtained.
                Marshal.FreeHGlobal(status);
                if (serviceHandle != IntPtr.Zero)
                    CloseServiceHandle(serviceHandle);
                if (scm != IntPtr.Zero)
                    CloseServiceHandle(scm);
            }
        }

        /// <summary>
        /// Reports support health without throwing: every path returns a Status built by
        /// SupportHealth. Checks run from registry entries and files on disk, to service state, and
        /// finally to a GetStatus round trip over the pipe, and the first failing check decides the
        /// result. Identity mismatches become AccessDenied; any other exception, including a
        /// timeout that disposes the pipe, becomes IpcUnavailable carrying the exception message.
        /// </summary>
        public static async Task<Status> GetStatusAsync()
        {
            try
            {
                string installDirectory;
                bool wintun;
                // Opens the 64-bit registry view explicitly, so a 32-bit process reads the same
                // service and settings keys as a 64-bit one.
                using (var baseKey = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\ElneNiaBacnet"))
                {
                    // With no service registration at all, Classify is called with every flag
                    // false.
                    if (key == null) return SupportHealth.Classify(false, false, false, false, null);
                    // ImagePath may be quoted; a missing value becomes an empty string, which then
                    // fails the rooted-path test.
                    var imagePath = Convert.ToString(
                        key.GetValue("ImagePath")).Trim('"');
                    // The registered executable must be an absolute path ending in the expected
                    // file name, compared case-insensitively; anything else reports NeedsRepair.
                    if (!Path.IsPathRooted(imagePath) ||
                        !string.Equals(Path.GetFileName(imagePath),
                            "ElneNiaBacnetService.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        return SupportHealth.Failure(SupportState.NeedsRepair,
                            "ServicePath", "BACnet service registration requires repair.");
                    }
                    installDirectory = Path.GetDirectoryName(imagePath);
                    // The registration exists but its executable is gone.
                    if (!File.Exists(imagePath))
                        return SupportHealth.Classify(true, false, false, false, null);
                    using (var settings = baseKey.OpenSubKey(@"SOFTWARE\elneNia\BACnet"))
                    {
                        int installedProtocol;
                        // A missing or non-numeric ProtocolVersion setting skips this check; only
                        // a parsed value that differs from this build reports NeedsUpgrade, with a
                        // message naming both versions.
                        if (settings != null && int.TryParse(
                            Convert.ToString(settings.GetValue("ProtocolVersion")),
                            out installedProtocol) && installedProtocol != Protocol.Version)
                        {
                            return SupportHealth.Failure(SupportState.NeedsUpgrade,
                                "ProtocolMismatch",
                                "Installed BACnet support uses IPC protocol " +
                                installedProtocol + "; this Router requires " +
                                Protocol.Version + ".");
                        }
                    }
                }
                // Both files must sit beside the service executable; if either one is missing,
                // wintun counts as absent.
                wintun = File.Exists(Path.Combine(installDirectory, "wintun.dll")) &&
                    File.Exists(Path.Combine(installDirectory, "wintun.sha256"));
                using (var service = new ServiceController("ElneNiaBacnet"))
                {
                    bool running = service.Status == ServiceControllerStatus.Running;
                    // Without those files or a running service, no pipe connection is attempted
                    // and the collected flags go straight to Classify.
                    if (!wintun || !running)
                    {
                        return SupportHealth.Classify(true, true, wintun, running, null);
                    }
                    // Uses the same pipe and server identity check as SendAsync, but with a
                    // shorter 3000 ms overall limit for the status round trip.
                    using (var pipe = new NamedPipeClientStream(
                        ".", "elneNia.BACnet.v1", PipeDirection.InOut,
                        PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation))
                    using (var timeout = new CancellationTokenSource(3000))
                    using (timeout.Token.Register(pipe.Dispose))
                    {
                        await pipe.ConnectAsync(1500, timeout.Token).ConfigureAwait(false);
                        uint servicePid;
                        if (!GetNamedPipeServerProcessId(
                            pipe.SafePipeHandle.DangerousGetHandle(), out servicePid) ||
                            servicePid == 0 || servicePid != ServicePid(service))
                        {
                            throw new UnauthorizedAccessException(
                                "BACnet pipe server identity does not match Windows SCM.");
                        }
                        await Protocol.WriteAsync(pipe,
                            new Request { ProtocolVersion = Protocol.Version, Command = "GetStatus" },
                            timeout.Token).ConfigureAwait(false);
                        var status = await Protocol.ReadAsync<Status>(pipe, timeout.Token)
                            .ConfigureAwait(false);
                        Version serviceVersion;
                        // A service version that is missing, unparseable or older than this
                        // Router's product version reports NeedsUpgrade, keeping the reported
                        // version string on the result.
                        if (!Version.TryParse(status.ServiceVersion, out serviceVersion) ||
                            serviceVersion < new Version(ReleaseVersion.Product))
                        {
                            var old = SupportHealth.Failure(
                                SupportState.NeedsUpgrade,
                                "ServiceVersion",
                                "Update BACnet support to 1.12.9 for this Router.");
                            old.ServiceVersion = status.ServiceVersion;
                            return old;
                        }
                        // A newer service may intentionally report both a
                        // different IPC PROTOCOL_VERSION and a more specific
                        // session compatibility diagnosis. Preserve that
                        // diagnosis instead of collapsing it to a generic
                        // version mismatch.
                        if (status.ProtocolVersion == Protocol.Version &&
                            status.State == SupportState.Ready)
                        {
                            // Checked only when the base protocol matches and the service says
                            // Ready; a session protocol other than 1, or a differing local client
                            // or profile protocol, reports NeedsUpgrade.
                            if (status.SessionProtocol != 1 ||
                                status.LocalClientProtocol != Protocol.LocalClientProtocol ||
                                status.ProfileProtocol != Protocol.ProfileProtocol)
                            {
                                var old = SupportHealth.Failure(
                                    SupportState.NeedsUpgrade,
                                    "SessionProtocolMismatch",
                                    "Update BACnet support for independent saved connection profiles.");
                                old.ServiceVersion = status.ServiceVersion;
                                return old;
                            }
                        }
                        // All checks passed, so the service's own status is handed to Classify.
                        return SupportHealth.Classify(true, true, true, true, status);
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                return SupportHealth.Failure(SupportState.NeedsRepair,
                    "AccessDenied", "BACnet service access denied. Repair support to authorize this Windows user.");
            }
            catch (Exception e)
            {
                return SupportHealth.Failure(SupportState.NeedsRepair,
                    "IpcUnavailable", "BACnet service unavailable: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Obtains a verified installer for BACnet support and runs it elevated. InstallAsync prefers a
    /// cached installer recorded in the registry and downloads only when none passes Cached's
    /// checks; StartRouterUpdateAsync always downloads the release it is given.
    /// </summary>
    public static class BacnetSupportSetup
    {
        /// <summary>
        /// Fixes the trusted origin: SameOrigin compares every installer URL against this URL's
        /// host and port.
        /// </summary>
        public const string ManifestUrl =
            "https://releases.example/downloads/elnenia/release.json";

        /// <summary>
        /// Returns a locked, hash-verified installer from the registry record, or null when any
        /// part of the record is missing or disagrees with this build. That covers a product
        /// version older than this Router, any differing protocol value, an installer path that is
        /// not absolute or does not exist, or a hash that is not 64 characters. A hash mismatch
        /// also yields null, so InstallAsync falls back to downloading.
        /// </summary>
        private static VerifiedSetup Cached()
        {
            using (var baseKey = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = baseKey.OpenSubKey(
                @"SOFTWARE\elneNia\Setup"))
            {
                if (key == null) return null;
                Version version;
                if (!Version.TryParse(Convert.ToString(key.GetValue("ProductVersion")), out version) ||
                    version < new Version(ReleaseVersion.Product))
                    return null;
                var path = Convert.ToString(key.GetValue("InstallerPath"));
                var hash = Convert.ToString(key.GetValue("InstallerSha256"));
                int ipcVersion;
                if (!int.TryParse(Convert.ToString(key.GetValue("BacnetProtocol")), out ipcVersion) ||
                    ipcVersion != Protocol.Version)
                    return null;
                // An absent value reads as 0, which fails this check because the session protocol
                // must be 1.
                if (Convert.ToInt32(key.GetValue("BacnetSessionProtocol", 0)) != 1)
                    return null;
                if (Convert.ToInt32(key.GetValue("BacnetLocalClientProtocol", 0)) != Protocol.LocalClientProtocol)
                    return null;
                if (Convert.ToInt32(key.GetValue("BacnetProfileProtocol", 0)) != Protocol.ProfileProtocol)
                    return null;
                if (!Path.IsPathRooted(path) || !File.Exists(path) || hash.Length != 64)
                    return null;
                try
                {
                    // The false flag selects SHA-256, matching the 64-character hash required
                    // above.
                    return new VerifiedSetup(path, hash, false);
                }
                catch (InvalidDataException)
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Release manifest fields as deserialized by JavaScriptSerializer in GetReleaseAsync;
        /// ValidateRelease applies the rules for each field before use.
        /// </summary>
        public sealed class Release
        {
            public string Version { get; set; }
            public string SetupUrl { get; set; }
            public string Sha384 { get; set; }
            public long Size { get; set; }
            public int BacnetProtocol { get; set; }
            public int BacnetSessionProtocol { get; set; }
            public int BacnetLocalClientProtocol { get; set; }
            public int BacnetProfileProtocol { get; set; }
        }

        /// <summary>
        /// Holds an installer file open for reading with read-only sharing, from the moment its
        /// hash is checked until disposal, so other handles cannot open it for writing in between.
        /// The hash is computed from that same held stream.
        /// </summary>
        private sealed class VerifiedSetup : IDisposable
        {
            public readonly string Path;
            private readonly FileStream locked;

            public VerifiedSetup(string path, string expected, bool sha384)
            {
                Path = path;
                locked = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                try
                {
                    using (var algorithm = sha384
                        ? (System.Security.Cryptography.HashAlgorithm)
                            System.Security.Cryptography.SHA384.Create()
                        : System.Security.Cryptography.SHA256.Create())
                    {
                        // BitConverter gives uppercase hex pairs joined by dashes; removing the
                        // dashes leaves 64 characters for SHA-256 or 96 for SHA-384, compared
                        // ignoring case.
                        var hash = BitConverter.ToString(
                            algorithm.ComputeHash(locked)).Replace("-", "");
                        if (!string.Equals(hash, expected,
                            StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Installer integrity verification failed.");
                    }
                }
                catch
                {
                    // Any failure, including a hash mismatch, releases the file before the
                    // exception propagates, because the caller never receives an object to
                    // dispose.
                    locked.Dispose();
                    throw;
                }
            }

            public void Dispose()
            {
                locked.Dispose();
            }
        }

        /// <summary>
        /// Builds a request that returns redirects instead of following them, so only a 200 reply,
        /// which callers check for, is ever used. It sets 20 s connect and read/write timeouts and
        /// accepts a certificate only when there are no policy errors.
        /// </summary>
        private static System.Net.HttpWebRequest Request(Uri uri)
        {
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
            request.AllowAutoRedirect = false;
            request.Timeout = 20000;
            request.ReadWriteTimeout = 20000;
            request.ServerCertificateValidationCallback =
                (_, __, ___, errors) => errors == System.Net.Security.SslPolicyErrors.None;
            return request;
        }

        /// <summary>
        /// Throws unless the URL is absolute https on the manifest's host and port, carries no user
        /// info, and has a path under the downloads prefix; the prefix test is ordinal and
        /// case-sensitive.
        /// </summary>
        private static void SameOrigin(Uri uri)
        {
            var manifest = new Uri(ManifestUrl);
            if (!uri.IsAbsoluteUri || uri.Scheme != "https" ||
                uri.Host != manifest.Host || uri.Port != manifest.Port ||
                uri.UserInfo.Length != 0 ||
                !uri.AbsolutePath.StartsWith("/downloads/elnenia/", StringComparison.Ordinal))
                throw new InvalidDataException("Installer URL is outside the trusted release origin.");
        }
        /// <summary>
        /// Throws InvalidDataException for a null release or any field that disagrees with this
        /// build. Size must lie between 1 and 268435456 bytes (256 MiB), and Sha384 must be exactly
        /// 96 hex digits; the \A and \z anchors stop a trailing newline from matching. The setup
        /// URL must then parse as absolute and pass SameOrigin.
        /// </summary>
        public static void ValidateRelease(Release release)
        {
            Version version;
            if (release == null || !Version.TryParse(release.Version, out version) ||
                version < new Version(ReleaseVersion.Product) || release.BacnetProtocol != Protocol.Version ||
                release.BacnetSessionProtocol != 1 || release.BacnetLocalClientProtocol != Protocol.LocalClientProtocol ||
                release.BacnetProfileProtocol != Protocol.ProfileProtocol || release.Size < 1 ||
                release.Size > 268435456 || release.Sha384 == null || release.Sha384.Length != 96 ||
                !System.Text.RegularExpressions.Regex.IsMatch(
                    release.Sha384, @"\A[0-9a-fA-F]{96}\z"))
                throw new InvalidDataException("Incompatible or invalid elneNia release.");
            Uri setup;
            if (!Uri.TryCreate(release.SetupUrl, UriKind.Absolute, out setup))
                throw new InvalidDataException("Invalid setup URL.");
            SameOrigin(setup);
        }

        /// <summary>
        /// Downloads and validates the release manifest. Size is checked after each chunk, so
        /// reading stops with InvalidDataException once more than 16384 bytes have arrived, with at
        /// most one 4096-byte chunk buffered past the limit. The 20 s token aborts the request,
        /// which also ends a GetResponseAsync call that takes no token.
        /// </summary>
        public static async Task<Release> GetReleaseAsync()
        {
            var request = Request(new Uri(ManifestUrl));
            using (var timeout = new CancellationTokenSource(20000))
            using (timeout.Token.Register(request.Abort))
            using (var response = (System.Net.HttpWebResponse)await
                request.GetResponseAsync().ConfigureAwait(false))
            using (var stream = response.GetResponseStream())
            using (var buffer = new MemoryStream())
            {
                // Any non-200 reply, including a redirect returned because Request does not follow
                // it, is rejected.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    throw new IOException("BACnet setup release is not available.");
                var chunk = new byte[4096];
                int read;
                while ((read = await stream.ReadAsync(
                    chunk, 0, chunk.Length, timeout.Token).ConfigureAwait(false)) > 0)
                {
                    buffer.Write(chunk, 0, read);
                    if (buffer.Length > 16384)
                        throw new InvalidDataException("Installer manifest is too large.");
                }
                // A leading byte order mark is removed after UTF-8 decoding and before the JSON is
                // parsed.
                var serialized = System.Text.Encoding.UTF8.GetString(
                    buffer.ToArray()).TrimStart('\uFEFF');
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var value = serializer.Deserialize<Release>(serialized);
                ValidateRelease(value);
                return value;
            }
        }

        public static bool SetupVersionMatches(string metadata, string published)
        {
            return metadata != null && string.Equals(
                metadata.Trim(), published, StringComparison.Ordinal);
        }

        /// <summary>
        /// Downloads the release's installer into a fresh GUID-named temporary directory and
        /// returns it locked and verified. The byte count must never exceed the published size and
        /// must finally equal it; then the SHA-384 hash and the file's product version must match
        /// the manifest. On any failure the file and directory are deleted and the exception is
        /// rethrown.
        /// </summary>
        private static async Task<VerifiedSetup> Download(Release release = null)
        {
            if (release == null) release = await GetReleaseAsync().ConfigureAwait(false);
            // Validated here as well, so a release passed in by a caller gets the same checks as a
            // fetched one.
            ValidateRelease(release);
            if (new Version(release.Version) < new Version(ReleaseVersion.Product))
                throw new InvalidDataException(
                    "Published setup is older than this Router. Please try again after the matching release is available.");
            var setupUrl = new Uri(release.SetupUrl);
            var directory = Path.Combine(Path.GetTempPath(),
                "elneNia-setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var destination = Path.Combine(directory, "elneNia-Remote-Access-Setup.exe");
            try
            {
                var request = Request(setupUrl);
                using (var timeout = new CancellationTokenSource(120000))
                using (timeout.Token.Register(request.Abort))
                using (var response = (System.Net.HttpWebResponse)await
                    request.GetResponseAsync().ConfigureAwait(false))
                using (var input = response.GetResponseStream())
                using (var output = new FileStream(
                    destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw new IOException("BACnet setup download failed.");
                    var buffer = new byte[65536];
                    long total = 0;
                    int read;
                    while ((read = await input.ReadAsync(
                        buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0)
                    {
                        // The size is checked before each chunk is written, so no more than the
                        // published size reaches disk. For example, with Size 100000, a second
                        // 65536-byte chunk brings the total to 131072 and throws before it is
                        // written.
                        total += read;
                        if (total > release.Size)
                            throw new InvalidDataException("Installer exceeds its published size.");
                        await output.WriteAsync(buffer, 0, read,
                            timeout.Token).ConfigureAwait(false);
                    }
                    // A stream that ends early is rejected even though it never exceeded the
                    // limit.
                    if (total != release.Size) throw new InvalidDataException(
                        "Installer download is incomplete.");
                }
                // Hashing starts only after the output stream is closed, and the file then stays
                // locked while its version is read.
                var verified = new VerifiedSetup(destination, release.Sha384, true);
                if (!SetupVersionMatches(System.Diagnostics.FileVersionInfo.GetVersionInfo(destination)
                    .ProductVersion, release.Version))
                {
                    verified.Dispose();
                    throw new InvalidDataException(
                        "Setup version does not match its release manifest.");
                }
                return verified;
            }
            catch
            {
                // The directory is empty once the file is gone, which Directory.Delete without
                // recursion requires.
                if (File.Exists(destination)) File.Delete(destination);
                Directory.Delete(directory);
                throw;
            }
        }
        /// <summary>
        /// Installs BACnet support and waits for setup to finish, passing the current user's SID as
        /// /BACNETSID. Cached runs on the thread pool because it reads the registry and hashes the
        /// file. A nonzero exit code throws; the installer lock is always released, and only a
        /// downloaded copy is deleted afterwards, with delete errors ignored.
        /// </summary>
        public static async Task InstallAsync()
        {
            var setup = await Task.Run(() => Cached()).ConfigureAwait(false);
            var temporary = setup == null;
            if (temporary) setup = await Download().ConfigureAwait(false);
            var path = setup.Path;
            try
            {
                var sid = WindowsIdentity.GetCurrent().User.Value;
                // The runas verb with shell execute asks Windows for elevation; if the prompt is
                // refused, Process.Start throws, and the finally block still runs.
                using (var process = System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(path,
                        "/BACNETONLY /BACNETSID=" + sid +
                        " /SILENT /SUPPRESSMSGBOXES /NORESTART")
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WorkingDirectory = Path.GetDirectoryName(path)
                    }))
                {
                    await Task.Run(() => process.WaitForExit()).ConfigureAwait(false);
                    if (process.ExitCode != 0)
                        throw new InvalidOperationException(
                            "BACnet setup did not complete (exit " + process.ExitCode + ").");
                }
            }
            finally
            {
                // Disposing first releases the held file handle before the delete is attempted.
                setup.Dispose();
                if (temporary)
                {
                    try
                    {
                        File.Delete(path);
                        Directory.Delete(Path.GetDirectoryName(path));
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Starts the downloaded setup with /ROUTERUPDATE and this process's id as /ROUTERPID, then
        /// returns without waiting. The lock is released once setup has started, and the downloaded
        /// file and directory are left in place.
        /// </summary>
        public static async Task StartRouterUpdateAsync(Release release)
        {
            var setup = await Download(release).ConfigureAwait(false);
            try
            {
                var sid = WindowsIdentity.GetCurrent().User.Value;
                using (var process = System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(setup.Path,
                        "/ROUTERUPDATE /BACNETSID=" + sid + " /ROUTERPID=" +
                        System.Diagnostics.Process.GetCurrentProcess().Id +
                        " /NORESTART")
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WorkingDirectory = Path.GetDirectoryName(setup.Path)
                    }))
                {
                    // With shell execute, Process.Start can return null when no new process is
                    // reported, and that is treated as failure.
                    if (process == null)
                        throw new IOException("Windows did not start setup.");
                }
            }
            finally
            {
                setup.Dispose();
            }
        }
    }
}
