/*
 * Tests the Router parts that need no sign-in: the registry profile store and its one-time
 * migration of older buildings, archive export, planning, import and rollback, the support status,
 * release manifest checks and the update download, the help form's install link, the lifecycle log
 * and the device icon lists. The constructor and Dispose both clear the Router registry key, so
 * each test starts with an empty store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ElneNia.Bacnet;
using MeshCentralRouter;
using Microsoft.Win32;
using Xunit;

namespace ElneNia.Tests
{
    /// <summary>The Router's store, archive, support, release, help, log and icon jobs.</summary>
    public sealed class RouterPartsTests : IDisposable
    {
        /// <summary>
        /// Every Site shares this server, so List(Server) sees everything the test saves.
        /// </summary>
        private const string Server = "mesh.example:443";

        public RouterPartsTests() { Registries.CleanRouter(); }
        public void Dispose() { Registries.CleanRouter(); }

        /// <summary>
        /// Without a profileId this builds an older-style building, saved with Save rather than
        /// SaveProfile.
        /// </summary>
        private static SiteConfiguration Site(string name, string profileId = null)
        {
            return new SiteConfiguration { Server = Server, BuildingId = "mesh/north-plant", MeshNodeId = "node/north-gw", Name = name,
                ProfileId = profileId, Enabled = true, BbmdIp = "192.168.10.5" };
        }

        [Fact]
        public void StoreSavesListsDeletesAndMigratesLegacyBuildings()
        {
            var profile = Site("Profile", Guid.NewGuid().ToString("N"));
            BacnetSiteStore.SaveProfile(profile);
            BacnetSiteStore.Save(Site("Legacy building"));
            // The list is asked for with a trailing slash yet still finds both entries, and the
            // names come back in sorted order.
            var listed = BacnetSiteStore.List(Server + "/");
            Assert.Equal(new[] { "Legacy building", "Profile" }, listed.Select(s => s.Name));
            var migrated = listed.First(s => s.Name == "Legacy building");
            // The migrated building's ProfileId is the first 32 characters of the store key, in
            // lower case.
            Assert.Equal(BacnetSiteStore.Key(Server, "mesh/north-plant").Substring(0, 32).ToLowerInvariant(), migrated.ProfileId);
            // Migration runs once: deleting the migrated profile does not bring it back.
            BacnetSiteStore.DeleteProfile(migrated);
            BacnetSiteStore.DeleteProfile(profile);
            // After both deletes the server's list is empty, which shows migration did not run a
            // second time.
            Assert.Empty(BacnetSiteStore.List(Server));
            Assert.Empty(BacnetSiteStore.List("other.example"));
        }

        [Fact]
        public void StoreRefusesAConfigurationCopiedToAnotherKey()
        {
            var site = Site("Copied", Guid.NewGuid().ToString("N"));
            // Writes a configuration under the key made for a different random id; listing then
            // throws because the stored content does not match its key.
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Open Source\MeshCentral Router\BACnet\Profiles\" + BacnetSiteStore.Key(Server, Guid.NewGuid().ToString("N"))))
                key.SetValue("Configuration", new JavaScriptSerializer().Serialize(site));
            Assert.Throws<InvalidOperationException>(() => BacnetSiteStore.List(Server));
        }

        [Fact]
        public void ArchiveWritesReadsPlansAndApplies()
        {
            var kept = Site("Kept", Guid.NewGuid().ToString("N"));
            var changed = Site("Changed", Guid.NewGuid().ToString("N"));
            BacnetSiteStore.SaveProfile(kept); BacnetSiteStore.SaveProfile(changed);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            try
            {
                var renamed = Site("Renamed", changed.ProfileId);
                var added = Site("Added", Guid.NewGuid().ToString("N"));
                added.ConnectionMode = "direct"; added.BbmdIp = "192.168.10.50"; added.SubnetPrefixLength = 24;
                BacnetProfileArchive.Write(path, new[] { kept, renamed, added });
                // The written archive declares format version 2.
                Assert.Contains("\"Version\":2", File.ReadAllText(path));
                var plan = BacnetProfileArchive.Plan(Server, BacnetProfileArchive.Read(path), BacnetSiteStore.List(Server));
                // kept is identical (Unchanged), renamed keeps changed's id with a new name
                // (Updated), and added is a new id (Added).
                Assert.Equal(new[] { 1, 1, 1 }, new[] { plan.Added, plan.Updated, plan.Unchanged });
                BacnetProfileArchive.Apply(plan);
                Assert.Equal(new[] { "Added", "Kept", "Renamed" }, BacnetSiteStore.List(Server).Select(s => s.Name));
                // The archived profiles name Server, so planning them for another server is
                // refused.
                Assert.Throws<InvalidDataException>(() => BacnetProfileArchive.Plan("other.example", BacnetProfileArchive.Read(path), new SiteConfiguration[0]));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void ArchiveApplyRollsBackAFailedBatch()
        {
            var original = Site("Original", Guid.NewGuid().ToString("N"));
            var plan = BacnetProfileArchive.Plan(Server, new[] { Site("Edited", original.ProfileId), Site("New", Guid.NewGuid().ToString("N")) }, new[] { original });
            var saved = new List<string>(); var deleted = new List<string>();
            // The save delegate fails on "New" after "Edited" was saved. The rollback then saves
            // "Original" back and deletes "New", and the failure surfaces as an IOException with a
            // fixed message.
            var error = Assert.Throws<IOException>(() => BacnetProfileArchive.ApplyCore(plan,
                site => { if (site.Name == "New") throw new UnauthorizedAccessException(); saved.Add(site.Name); },
                site => deleted.Add(site.Name)));
            Assert.Equal("Import failed. Previous saved profiles were restored.", error.Message);
            Assert.Equal(new[] { "Edited", "Original" }, saved);
            // "New" is deleted even though its own save threw.
            Assert.Equal(new[] { "New" }, deleted);
        }

        [Fact]
        public void ArchiveRefusesForeignOrDuplicateContent()
        {
            // A foreign Format, two profiles with the same id, and text that is not JSON are each
            // rejected as InvalidDataException.
            Assert.Throws<InvalidDataException>(() => BacnetProfileArchive.Decode("{\"Format\":\"other\",\"Version\":1,\"Profiles\":[]}"));
            var id = Guid.NewGuid().ToString("N");
            Assert.Throws<InvalidDataException>(() => BacnetProfileArchive.Decode(BacnetProfileArchive.Encode(new[] { Site("A", id), Site("B", id) })));
            Assert.Throws<InvalidDataException>(() => BacnetProfileArchive.Decode("not json"));
        }

        [Fact]
        public async Task SupportStatusReadsNotInstalledWithoutTheService()
        {
            // No BACnet service runs in the test environment, so the status reads NotInstalled.
            var status = await BacnetSupportClient.GetStatusAsync();
            Assert.Equal(SupportState.NotInstalled, status.State);
            Assert.Equal("NotInstalled", status.Code);
        }

        [Fact]
        public void ReleaseManifestMustBeCompatibleAndFromTheReleaseOrigin()
        {
            // A function, so each bad case below starts from a fresh valid copy and differs in one
            // field only.
            Func<BacnetSupportSetup.Release> release = () => new BacnetSupportSetup.Release
            {
                Version = "1.13.0", SetupUrl = "https://releases.example/downloads/elnenia/setup-1.13.0.exe", Sha384 = new string('a', 96), Size = 1024,
                BacnetProtocol = 1, BacnetSessionProtocol = 1, BacnetLocalClientProtocol = 1, BacnetProfileProtocol = 1
            };
            BacnetSupportSetup.ValidateRelease(release());
            var older = release(); older.Version = "1.12.8";
            var protocol = release(); protocol.BacnetSessionProtocol = 2;
            // 96 characters of 'g' have the right length but are not hexadecimal.
            var hash = release(); hash.Sha384 = new string('g', 96);
            var origin = release(); origin.SetupUrl = "https://elsewhere.example/downloads/elnenia/setup.exe";
            var path = release(); path.SetupUrl = "https://releases.example/other/setup.exe";
            // A null manifest is refused with the same exception type.
            foreach (var bad in new[] { older, protocol, hash, origin, path, null })
                Assert.Throws<InvalidDataException>(() => BacnetSupportSetup.ValidateRelease(bad));
            Assert.True(BacnetSupportSetup.SetupVersionMatches(" 1.13.0 ", "1.13.0"));
            // Surrounding spaces are ignored, but a shorter version string does not match.
            Assert.False(BacnetSupportSetup.SetupVersionMatches("1.13", "1.13.0"));
        }

        [Fact]
        public async Task UpdateCheckReadsTheReleaseHostAndRefusesASetupOfAnotherVersion()
        {
            string setup = Path.GetTempFileName();
            File.WriteAllText(setup, "elneNia test setup 1.13.0");
            // releases.js is started with version 1.13.0 and the temp file as its setup.
            var host = Process.Start(new ProcessStartInfo("node", "releases.js 1.13.0 \"" + setup + "\"")
            {
                WorkingDirectory = Path.Combine(StandIn.Root, "stubs", "meshserver"), UseShellExecute = false, RedirectStandardOutput = true
            });
            try
            {
                // Waits for the server's banner before asking for the release.
                Assert.StartsWith("Release host stand-in", host.StandardOutput.ReadLine());
                var release = await BacnetSupportSetup.GetReleaseAsync();
                Assert.Equal("1.13.0", release.Version);
                Assert.Equal(new FileInfo(setup).Length, release.Size);
                using (var sha = SHA384.Create())
                    Assert.Equal(BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(setup))).Replace("-", ""), release.Sha384, ignoreCase: true);
                // Downloaded and hashed, the file still carries no product version of 1.13.0.
                var refused = await Assert.ThrowsAsync<InvalidDataException>(() => BacnetSupportSetup.StartRouterUpdateAsync(release));
                Assert.Equal("Setup version does not match its release manifest.", refused.Message);
            }
            finally { host.Kill(); host.WaitForExit(5000); File.Delete(setup); }
        }

        [Fact]
        public void HelpInstallLinkCallsBack()
        {
            Ui.Run(async () =>
            {
                int installs = 0;
                // A NotInstalled status; the callback counts calls and completes at once.
                using (var help = new BacnetHelpForm(new Status { State = SupportState.NotInstalled }, () => { installs++; return Task.FromResult(0); }))
                {
                    help.Show();
                    var link = help.Controls[0].Controls.OfType<LinkLabel>().Single();
                    Assert.Equal("Install / download BACnet Support", link.Text);
                    // OnLinkClicked is protected, so it is called through reflection to raise the
                    // click.
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                    // Waits for the link to be enabled before counting the callback's calls.
                    await Ui.Until(() => link.Enabled);
                    Assert.Equal(1, installs);
                }
            });
        }

        [Fact]
        public void LifecycleLogAppendsOneJsonObjectPerLine()
        {
            // A fresh trace id identifies this test's entry in a log shared with other runs.
            string trace = Guid.NewGuid().ToString("N");
            BacnetReliabilityLog.Mark(trace, "connect_pressed", "code=1");
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "elneNia", "Router", "bacnet-lifecycle.jsonl");
            // The last line must parse on its own as one flat JSON object.
            var row = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllLines(path).Last());
            Assert.Equal(trace, row["traceId"]);
            Assert.Equal("connect_pressed", row["stage"]);
            Assert.Equal("code=1", row["code"]);
        }

        [Fact]
        public void DeviceIconListsAreFilledAtTheirSize()
        {
            using (var alternating = new ImageList { ImageSize = new Size(16, 16) })
            using (var active = new ImageList { ImageSize = new Size(48, 48) })
            using (var disabled = new ImageList { ImageSize = new Size(24, 24) })
            {
                ElneNiaDeviceIcons.ApplyAlternating(alternating);
                ElneNiaDeviceIcons.ApplySeparate(active, disabled);
                // The alternating list holds 18 images against 9 in each separate list, and the
                // key at index 5 fixes the order.
                Assert.Equal(18, alternating.Images.Count);
                Assert.Equal("icon3-disabled.png", alternating.Images.Keys[5]);
                // Every image is scaled to its own list's ImageSize: 16, 48 and 24 pixels.
                Assert.Equal(new Size(16, 16), alternating.Images[17].Size);
                Assert.Equal(new Size(48, 48), active.Images[0].Size);
                Assert.Equal(9, disabled.Images.Count);
                Assert.Equal(new Size(24, 24), disabled.Images[8].Size);
            }
        }
    }
}
