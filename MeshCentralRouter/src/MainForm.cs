/*
 * Builds the Router window: server, user and password boxes, a status line with Sign in and BACnet
 * menu buttons, and a search box above the BACnet building panel, which fills the rest of the
 * window. Each sign-in makes a fresh server connection and only replaces the current one once it
 * connects; the panel is then refreshed and asked to sync web profiles. A profile link passed as
 * the first argument fills the server box and is opened once, after the first successful sign-in.
 * Server events are moved to the UI thread and dropped unless they come from the current
 * connection. Closing is held back while the panel owns a connection: the first close is
 * cancelled, the panel disconnects, and the window then closes itself.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElneNia;
using ElneNia.Bacnet;

namespace MeshCentralRouter
{
    /// <summary>
    /// Signs in to a Mesh server and hosts the BACnet panel, with its search box and menu.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Current server connection. It stays null until a sign-in succeeds and is set back to
        /// null when that connection reports Disconnected; the tests read it directly.
        /// </summary>
        public MeshCentralServer meshcentral;
        private readonly BacnetBuildingPanel panel;
        private readonly TextBox server = new TextBox { Dock = DockStyle.Fill, AccessibleName = "Server" };
        private readonly TextBox user = new TextBox { Dock = DockStyle.Fill, AccessibleName = "User name" };
        private readonly TextBox password = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, AccessibleName = "Password" };
        private readonly TextBox search = new TextBox { Dock = DockStyle.Fill, AccessibleName = "Search BACnet connections" };
        private readonly Button signIn = BacnetProfileRow.Button("Sign in");
        private readonly Button menu = BacnetProfileRow.Button("BACnet ▾");
        private readonly Label state = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = ElneNiaBranding.MutedColor, Text = "Sign in to a Mesh server." };
        /// <summary>
        /// Parsed from an mcrouter: first argument and consumed by the first sign-in that succeeds.
        /// </summary>
        private BacnetProfileLink pendingLink;
        /// <summary>
        /// Parse error for the link argument, kept until the window is shown because a message box
        /// needs the window as its owner.
        /// </summary>
        private string linkError;
        /// <summary>
        /// exiting stops a second close request from starting another disconnect while one is
        /// running; exitReady lets the close that follows the disconnect go through.
        /// </summary>
        private bool exitReady, exiting;

        public MainForm(string[] args) : this(args, null) { }

        /// <summary>
        /// The exchange function is passed straight to the panel; the tests use it to supply
        /// recorded service answers.
        /// </summary>
        internal MainForm(string[] args, Func<Request, Task<Status>> serviceExchange)
        {
            Text = "MeshCentral Router " + ReleaseVersion.Product;
            ClientSize = new Size(640, 520);
            MinimumSize = new Size(560, 400);
            BackColor = ElneNiaBranding.SurfaceColor;
            panel = new BacnetBuildingPanel(this, serviceExchange);
            // Four columns: an 80-pixel label column, a column that takes the spare width, and two
            // auto-sized button columns. Rows 0 to 2 hold the credentials, row 3 holds the status
            // and buttons, and row 4 takes the remaining height.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 5, Padding = new Padding(8) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (var i = 0; i < 4; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var labels = new[] { "Server", "User", "Password" };
            var boxes = new[] { server, user, password };
            for (var i = 0; i < 3; i++)
            {
                layout.Controls.Add(new Label { Text = labels[i], Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, i);
                layout.Controls.Add(boxes[i], 1, i);
                // Each box spans columns 1 to 3, so it lines up with the right edge of the buttons
                // below it.
                layout.SetColumnSpan(boxes[i], 3);
            }
            layout.Controls.Add(state, 0, 3);
            layout.SetColumnSpan(state, 2);
            layout.Controls.Add(signIn, 2, 3);
            layout.Controls.Add(menu, 3, 3);
            var searchRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            searchRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            searchRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            searchRow.Controls.Add(new Label { Text = "Search", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            searchRow.Controls.Add(search, 1, 0);
            searchRow.Controls.Add(panel, 0, 1);
            searchRow.SetColumnSpan(panel, 2);
            layout.Controls.Add(searchRow, 0, 4);
            layout.SetColumnSpan(searchRow, 4);
            Controls.Add(layout);
            // Pressing Enter in any box starts a sign-in.
            AcceptButton = signIn;
            signIn.Click += async (s, e) => await SignInAsync();
            menu.Click += (s, e) => panel.ProfileMenu.Show(menu, new Point(0, menu.Height));
            search.TextChanged += (s, e) => panel.SetFilter(search.Text);
            // Only the first argument is checked. The scheme prefix is matched without regard to
            // case.
            if (args.Length > 0 && args[0].StartsWith("mcrouter:", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var uri = new Uri(args[0]);
                    pendingLink = BacnetProfileLink.Parse(uri);
                    // The link names the server the profile lives on; signing in there opens it.
                    server.Text = uri.Authority + uri.AbsolutePath.Replace("/control.ashx", "").TrimEnd('/');
                    state.Text = "Sign in to open the shared BACnet profile.";
                }
                catch (Exception ex) when (ex is UriFormatException || ex is ArgumentException) { linkError = ex.Message; }
            }
            Shown += (s, e) =>
            {
                if (linkError != null) MessageBox.Show(this, linkError, "BACnet profile link", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Passing false keeps the startup check silent unless a newer release is found.
                CheckElneNiaUpdates(false);
            };
            FormClosing += async (s, e) =>
            {
                // A connection this window owns is disconnected before the Router exits, so the
                // next Router does not wait for its lease.
                if (exitReady || !panel.HasOwnedConnection) return;
                // Cancelling every close while a connection is owned also covers repeated close
                // requests during the disconnect.
                e.Cancel = true;
                if (exiting) return;
                exiting = true;
                await panel.DisconnectForExitAsync();
                exitReady = true;
                // Close runs this handler again, and exitReady now lets it pass.
                Close();
            };
            // The current connection, if there is one, is disposed only after the window is gone.
            FormClosed += (s, e) => meshcentral?.Dispose();
        }

        /// <summary>
        /// Internal so the tests can sign in without clicking. The button stays disabled for the
        /// whole connect, so sign-ins cannot overlap.
        /// </summary>
        internal async Task SignInAsync()
        {
            signIn.Enabled = false;
            state.Text = "Signing in...";
            // The handlers capture this connection object, so OnServer can tell its events apart
            // from those of an older or failed connection.
            var connection = new MeshCentralServer();
            connection.Changed += (s, e) => OnServer(connection, panel.RefreshBuildings);
            connection.Disconnected += (s, e) => OnServer(connection, () =>
            {
                meshcentral = null;
                state.Text = "Disconnected from the server. Sign in again.";
                panel.RefreshBuildings();
            });
            try { await connection.ConnectAsync(server.Text, user.Text, password.Text); }
            catch (Exception ex)
            {
                // A failed attempt disposes only its own connection; the previous connection, if
                // any, stays current.
                connection.Dispose();
                state.Text = "Sign-in failed: " + ex.Message;
                signIn.Enabled = true;
                return;
            }
            // The new connection is made current before the old one is disposed, so anything the
            // old one raises afterwards fails the check in OnServer.
            var previous = meshcentral;
            meshcentral = connection;
            previous?.Dispose();
            state.Text = "Signed in to " + connection.wsurl.Authority + " as " + user.Text.Trim() + ".";
            signIn.Enabled = true;
            panel.RefreshBuildings();
            panel.RequestWebProfileSync();
            if (pendingLink == null) return;
            var link = pendingLink;
            // The link is cleared before the await, so a later sign-in does not open it again.
            pendingLink = null;
            try { await panel.OpenSharedProfileAsync(link); }
            catch (Exception ex) { MessageBox.Show(this, BacnetUiText.UserMessage(ex.Message), "BACnet profile", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Server events arrive on its receive thread; they run on the UI thread and only while
        /// that connection is the current one.
        /// </summary>
        private void OnServer(MeshCentralServer connection, Action action)
        {
            // Without a window handle BeginInvoke cannot post, so events that arrive before the
            // handle exists or after disposal are dropped.
            if (IsDisposed || !IsHandleCreated) return;
            // The checks are repeated when the action runs, because the form may close or switch
            // connections between posting and running.
            BeginInvoke(new Action(() => { if (!IsDisposed && meshcentral == connection) action(); }));
        }

        /// <summary>
        /// Offers the Router update when the published release is newer than this Router. Without
        /// manual, an up-to-date Router and a failed check stay silent.
        /// </summary>
        public async void CheckElneNiaUpdates(bool manual)
        {
            try
            {
                var release = await BacnetSupportSetup.GetReleaseAsync();
                // The form may have closed while the release was being fetched.
                if (IsDisposed) return;
                // Version compares part by part, so "1.13.0" is greater than "1.12.8". A malformed
                // version string throws and ends in the catch below.
                if (new Version(release.Version) > new Version(ReleaseVersion.Product))
                {
                    if (MessageBox.Show(this, "elneNia " + release.Version + " is available (this Router is " + ReleaseVersion.Product + "). Update now? The Router closes while setup runs.", "elneNia update", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                    await BacnetSupportSetup.StartRouterUpdateAsync(release);
                    // Close passes through FormClosing, so an owned BACnet connection is still
                    // disconnected before the update's setup runs.
                    Close();
                }
                else if (manual) MessageBox.Show(this, "This Router is up to date (" + ReleaseVersion.Product + ").", "elneNia update", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Failures are reported only for a manual check; at startup they stay silent.
                if (manual && !IsDisposed) MessageBox.Show(this, "Could not check for updates: " + ex.Message, "elneNia update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
