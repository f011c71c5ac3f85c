using System;
using System.Collections.Generic;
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
        private readonly StandIn standIn = new StandIn();
        private readonly List<Request> requests = new List<Request>();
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
            var handle = form.Handle;
            return form;
        }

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
                    Assert.Null(form.meshcentral);
                    Assert.Contains("Invalid user name or password", Find<Label>(form, l => l.Text.StartsWith("Sign-in failed")).Text);
                    await SignIn(form);
                    Assert.Equal("user/tech", form.meshcentral.userid);
                    Assert.Equal(new[] { "North Plant", "South Campus" }, form.meshcentral.meshes.Values.Select(m => m.name).OrderBy(n => n));
                    Assert.Equal(0, form.meshcentral.nodes["node/south-ws"].conn & 1);
                    Assert.Equal(3, form.meshcentral.nodes.Count);
                }
            });
        }
    }
}
