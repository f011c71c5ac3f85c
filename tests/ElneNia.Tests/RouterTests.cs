/*
 * End-to-end tests of MainForm signed in to the node server from StandIn. Exchange replaces the
 * service pipe: it records every request and returns a status that becomes connected on
 * ConnectSite and goes back to ready on Disconnect. Find searches the control tree for controls,
 * and most tests run inside Ui.Run so that form events and awaits stay on the one UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElneNia.Bacnet;
using MeshCentralRouter;
using Xunit;

namespace ElneNia.Tests
{
    /// <summary>
    /// The Router as MainForm joins it, signed in to the stand-in; a recorded service exchange
    /// stands in for the Windows-only service pipe.
    /// </summary>
    public sealed class RouterTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own server process
        /// and data file.
        /// </summary>
        private readonly StandIn standIn = new StandIn();
        private readonly List<Request> requests = new List<Request>();
        /// <summary>
        /// Kept between calls, so later requests see the state that ConnectSite left behind.
        /// </summary>
        private Status status = Ready();

        public RouterTests() { Registries.CleanRouter(); }

        public void Dispose() { standIn.Dispose(); Registries.CleanRouter(); }

        private static Status Ready()
        {
            return new Status { ProtocolVersion = 1, ServiceVersion = Protocol.ProductVersion, State = SupportState.Ready, Code = "AdapterReady",
                SessionProtocol = 1, LocalClientProtocol = 1, ProfileProtocol = 1, SiteTransportAvailable = true, LocalNetwork = 100,
                SessionState = "Disconnected", AdapterIp = "10.254.47.1" };
        }

        private Task<Status> Exchange(Request request)
        {
            requests.Add(request);
            if (request.Command == "ConnectSite")
            {
                // Starts again from Ready, then marks the requested site as active with lease
                // "lease", which the disconnect test expects to receive back.
                status = Ready();
                status.ActiveSiteId = request.Site.SessionIdentity; status.SessionState = "Ready"; status.SessionCode = "Connected";
                status.SessionDetail = "Connected. BBMD registered; BACnet engineering access active."; status.Lease = "lease"; status.SiteNetwork = 2001;
            }
            if (request.Command == "Disconnect") status = Ready();
            return Task.FromResult(status);
        }

        private MainForm Form(params string[] args)
        {
            var form = new MainForm(args, Exchange);
            form.CreateControl();
            // Reading Handle creates the window, so OnServer's IsHandleCreated check passes and
            // server events are not dropped.
            var handle = form.Handle;
            return form;
        }

        /// <summary>
        /// Depth-first search that returns the first control of type T that matches, or null if
        /// none does.
        /// </summary>
        private static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T found && match(found)) return found;
                var nested = Find(child, match);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>
        /// Fills the boxes by their accessible names and calls SignInAsync directly instead of
        /// clicking the button.
        /// </summary>
        private async Task SignIn(MainForm form, string user = "tech", string password = "bacnet-demo")
        {
            Find<TextBox>(form, t => t.AccessibleName == "Server").Text = standIn.Server;
            Find<TextBox>(form, t => t.AccessibleName == "User name").Text = user;
            Find<TextBox>(form, t => t.AccessibleName == "Password").Text = password;
            await form.SignInAsync();
        }

        private static BacnetBuildingPanel Panel(MainForm form) { return Find<BacnetBuildingPanel>(form, p => true); }
        private static BacnetProfileList List(MainForm form) { return Find<BacnetProfileList>(form, p => true); }

        [Fact]
        public void SignInLoadsGroupsAndAgentsAndRefusesAWrongPassword()
        {
            Ui.Run(async () =>
            {
                using (var form = Form())
                {
                    await SignIn(form, "tech", "wrong");
                    // A rejected sign-in leaves no connection, and the status label shows the
                    // server's error.
                    Assert.Null(form.meshcentral);
                    Assert.Contains("Invalid user name or password", Find<Label>(form, l => l.Text.StartsWith("Sign-in failed")).Text);
                    await SignIn(form);
                    Assert.Equal("user/tech", form.meshcentral.userid);
                    Assert.Equal(new[] { "North Plant", "South Campus" }, form.meshcentral.meshes.Values.Select(m => m.name).OrderBy(n => n));
                    // Bit 1 of conn is clear for node/south-ws at first; the test then flips the
                    // data file's online flags and waits for that bit to be set.
                    Assert.Equal(0, form.meshcentral.nodes["node/south-ws"].conn & 1);
                    Assert.Equal(3, form.meshcentral.nodes.Count);
                    File.WriteAllText(standIn.DataFile, File.ReadAllText(standIn.DataFile).Replace("\"online\": false", "\"online\": true"));
                    await Ui.Until(() => (form.meshcentral.nodes["node/south-ws"].conn & 1) == 1);
                }
            });
        }
        [Fact]
        public async Task ConcurrentAnswersStayWithTheirRequestsAndAClosedConnectionFails()
        {
            // Runs on the test thread, not the UI thread, and leaves four requests outstanding at
            // once.
            var mesh = new MeshCentralServer();
            await mesh.ConnectAsync(standIn.Server, "tech", "bacnet-demo");
            var gateway = mesh.GetBacnetInterfacesAsync("node/north-gw");
            var hmi = mesh.GetBacnetInterfacesAsync("node/north-hmi");
            var missing = mesh.GetSharedBacnetProfileAsync("node/north-gw", "ffffffffffffffffffffffffffffffff");
            // node/south-ws is offline in the data file, so the probe returns AgentOffline with no
            // ticket.
            var probe = mesh.AuthorizeBacnetAsync(new SiteConfiguration { BuildingId = "mesh/south-campus", MeshNodeId = "node/south-ws", BbmdIp = "192.168.20.40", ConnectionMode = "direct", SubnetPrefixLength = 24 }, true);
            Assert.Equal("192.168.10.50", (await gateway).Single().Address);
            Assert.Equal("192.168.10.60", (await hmi).Single().Address);
            await Assert.ThrowsAsync<InvalidOperationException>(() => missing);
            Assert.Equal("AgentOffline", (await probe).code);
            Assert.Null((await probe).ticket);
            mesh.Dispose();
            // After Dispose, a new request fails with IOException.
            await Assert.ThrowsAsync<IOException>(() => mesh.GetSharedBacnetCatalogAsync());
        }

        private static BacnetProfileRow Row(MainForm form, string name)
        {
            // Only rows that exist and are visible count; the result is null until the named row
            // appears.
            return List(form).RealizedRows.FirstOrDefault(r => r.Visible && r.Configuration.Name == name);
        }

        [Fact]
        public void WebSyncSavesSharedProfilesAndFiltersList()
        {
            Ui.Run(async () =>
            {
                using (var form = Form())
                {
                    await SignIn(form);
                    var list = List(form); var panel = Panel(form);
                    // The three web profiles are saved locally with their SharedProfileId set.
                    await Ui.Until(() => list.ItemCount == 3);
                    var saved = BacnetSiteStore.List(standIn.Server);
                    Assert.Equal(3, saved.Count(s => s.SharedProfileId != null));
                    // A fourth profile with no shared id only appears after RefreshBuildings.
                    BacnetSiteStore.SaveProfile(new SiteConfiguration { Server = standIn.Server, ProfileId = Guid.NewGuid().ToString("N"), Name = "Local HMI", BuildingId = "mesh/north-plant",
                        MeshNodeId = "node/north-hmi", Enabled = true, BbmdIp = "192.168.10.5" });
                    panel.RefreshBuildings();
                    Assert.Equal(4, list.ItemCount);
                    // The empty-state label is the one with centered text.
                    var empty = Find<Label>(panel, l => l.TextAlign == System.Drawing.ContentAlignment.MiddleCenter);
                    panel.SetFilter("south");
                    Assert.Equal(1, list.ItemCount);
                    panel.SetFilter("no such text");
                    Assert.Equal("No matching BACnet connections.", empty.Text);
                    panel.SetFilter("");
                    // Local shows only the added profile and Web only the three shared ones. With
                    // nothing connected, the Active filter shows none.
                    panel.SetProfileSource("Local");
                    Assert.Equal(1, list.ItemCount);
                    panel.SetProfileSource("Web");
                    Assert.Equal(3, list.ItemCount);
                    panel.SetConnectionFilter("Active");
                    Assert.Equal(0, list.ItemCount);
                    Assert.StartsWith("No active connections in this view.", empty.Text);
                    // The chosen source is saved to the registry.
                    Assert.Equal("Web", Settings.GetRegValue("BacnetProfileSource", "All"));
                }
            });
        }

        [Fact]
        public void ProfileLinkWithConnectSavesAndConnects()
        {
            Ui.Run(async () =>
            {
                // The server box is filled from the link before sign-in, and bacnetconnect=1 makes
                // the sign-in also connect.
                using (var form = Form("mcrouter://" + standIn.Server + "/control.ashx?bacnetprofile=01458B4AA92A4426A4B927C1E3AD9581&bacnetnode=node/north-gw&bacnetconnect=1"))
                {
                    Assert.Equal(standIn.Server, Find<TextBox>(form, t => t.AccessibleName == "Server").Text);
                    await SignIn(form);
                    await Ui.Until(() => requests.Any(r => r.Command == "ConnectSite"));
                    var connect = requests.Single(r => r.Command == "ConnectSite");
                    // The upper-case profile id in the link arrives in lower case.
                    Assert.Equal("01458b4aa92a4426a4b927c1e3ad9581", connect.Site.SharedProfileId);
                    // The ticket is 64 lower-case hex characters.
                    Assert.Matches("^[a-f0-9]{64}$", connect.Ticket);
                    Assert.Contains(BacnetSiteStore.List(standIn.Server), s => s.SharedProfileId == connect.Site.SharedProfileId);
                }
            });
        }

        [Fact]
        public void RefreshProbesThenConnectAndDisconnectThroughTheService()
        {
            Ui.Run(async () =>
            {
                using (var form = Form())
                {
                    form.Show();
                    await SignIn(form);
                    await Ui.Until(() => Row(form, "North Plant BBMD") != null);
                    var row = Row(form, "North Plant BBMD");
                    row.RefreshButton.PerformClick();
                    await Ui.Until(() => row.Connect.Enabled);
                    // After the probe, North Plant BBMD can connect while South Campus LAN stays
                    // disabled.
                    Assert.False(Row(form, "South Campus LAN").Connect.Enabled);
                    row.Connect.PerformClick();
                    await Ui.Until(() => row.Connect.Text == "Disconnect" && row.Connect.Enabled);
                    var connect = requests.Single(r => r.Command == "ConnectSite");
                    Assert.Equal(row.Configuration.SessionIdentity, connect.Site.SessionIdentity);
                    Assert.Matches("^[a-f0-9]{64}$", connect.Ticket);
                    Assert.True(Panel(form).HasOwnedConnection);
                    row.Connect.PerformClick();
                    await Ui.Until(() => requests.Any(r => r.Command == "Disconnect") && row.Connect.Text == "Connect");
                    // The disconnect carries the lease returned by the earlier ConnectSite.
                    Assert.Equal("lease", requests.Last(r => r.Command == "Disconnect").Lease);
                    Assert.False(Panel(form).HasOwnedConnection);
                }
            });
        }

        [Fact]
        public void AddProfileOffersTheAgentInterfaces()
        {
            Ui.Run(async () =>
            {
                using (var form = Form())
                {
                    form.Show();
                    await SignIn(form);
                    string[] offered = null;
                    // Posted before the click, so it runs from the message loop while the click is
                    // still in progress; the assertion right after the click relies on offered
                    // being set by then.
                    form.BeginInvoke(new Action(async () =>
                    {
                        await Ui.Until(() => Application.OpenForms.OfType<Form>().Any(f => f.Text == "Add BACnet"));
                        var dialog = Application.OpenForms.OfType<Form>().First(f => f.Text == "Add BACnet");
                        var address = Find<ComboBox>(dialog, c => c.AccessibleName == "Agent interface or manual IPv4 address");
                        await Ui.Until(() => address.Items.Count > 0);
                        offered = address.Items.Cast<BacnetAgentInterface>().Select(i => i.DisplayName).ToArray();
                        // The name box is the one with a 120-character limit.
                        Find<TextBox>(dialog, t => t.MaxLength == 120).Text = "Gateway LAN";
                        Find<Button>(dialog, b => b.Text == "Save").PerformClick();
                    }));
                    Find<Button>(form, b => b.Text == "Add BACnet").PerformClick();
                    // The north gateway reports exactly one interface.
                    Assert.Equal(new[] { "Ethernet - 192.168.10.50/24" }, offered);
                    await Ui.Until(() => Row(form, "Gateway LAN") != null);
                    var saved = Row(form, "Gateway LAN").Configuration;
                    // Choosing an agent interface saves a direct connection with that interface's
                    // address and prefix.
                    Assert.Equal("direct", saved.ConnectionMode);
                    Assert.Equal("192.168.10.50", saved.BbmdIp);
                    Assert.Equal(24, saved.SubnetPrefixLength);
                    Assert.Equal("node/north-gw", saved.MeshNodeId);
                }
            });
        }

        [Fact]
        public void DetailsShowTheProfile()
        {
            Ui.Run(async () =>
            {
                using (var form = Form())
                {
                    form.Show();
                    await SignIn(form);
                    await Ui.Until(() => Row(form, "North Plant LAN") != null);
                    Row(form, "North Plant LAN").Details.PerformClick();
                    // Details opens exactly one details window.
                    var details = Application.OpenForms.OfType<BacnetDetailsForm>().Single();
                    var text = Find<TextBox>(details, t => t.Multiline).Text;
                    Assert.Contains("Profile: North Plant LAN", text);
                    Assert.Contains("Connection: Direct LAN 192.168.10.50/24:47808", text);
                    Assert.Contains("This profile is not connected.", text);
                    // The details window is not covered by the using block, so it is closed here.
                    details.Close();
                }
            });
        }
    }
}
