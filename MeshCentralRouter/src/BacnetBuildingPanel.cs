/*
 * Shows the saved BACnet profiles for the signed-in MeshCentral server as rows, and lets the user
 * filter, add, edit, import and back them up. It also connects or disconnects one site at a time
 * through a local support service. RefreshBuildings loads profiles from BacnetSiteStore and keeps
 * shared ones only while they are in the latest web catalog; ApplyFilter picks the rows; UpdateRow
 * paints each row from the shared status snapshot, the capability cache and local failure state.
 * Every service call goes through ServiceCommand, which runs exchanges one at a time and hands
 * each reply to ApplyServiceSnapshot, so the latest Status, lease and reconnect deadline are the
 * state all painting reads. Two timers drive heartbeats, health probes, web catalog syncs and the
 * reconnect countdown, while the busy, operating, closing and disposed flags and the
 * operationEpoch counter keep async work from overlapping and let exit cancel waits in progress.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ElneNia;
using ElneNia.Bacnet;

namespace MeshCentralRouter
{
    /// <summary>
    /// Lists visible BACnet building groups and keeps saved connections
    /// synchronized from MeshCentral.
    /// </summary>
    public sealed class BacnetBuildingPanel : UserControl
    {
        /// <summary>
        /// Host form that supplies the MeshCentral connection (its URL, user id, nodes and groups)
        /// and the UI thread used to post web syncs.
        /// </summary>
        private readonly MainForm owner;
        /// <summary>
        /// The connection object and user id that the cached catalog and capabilities belong to.
        /// RefreshBuildings compares the connection by reference, so a new sign-in object resets
        /// the caches even when the server and user are unchanged.
        /// </summary>
        private MeshCentralServer catalogConnection;
        private string catalogUser;
        /// <summary>
        /// synchronizing is true while RefreshWebProfiles runs. syncPosted and healthPosted are
        /// true while a posted sync or health refresh waits on the message queue.
        /// </summary>
        private bool synchronizing, syncPosted, healthPosted;
        /// <summary>
        /// UTC start time of the last web sync. Its default value is DateTime.MinValue, so the
        /// first sync request passes the throttle.
        /// </summary>
        private DateTime lastWebSync;
        /// <summary>
        /// Four stacked rows: the warning notice, the profile list, the install button bar and the
        /// status bar. The constructor adds the row styles, and LayoutNotice resizes row 0.
        /// </summary>
        private readonly TableLayoutPanel layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        /// <summary>
        /// List control for profile rows. It creates rows through CreateRow and repaints them
        /// through PaintRow, both set in the constructor.
        /// </summary>
        private readonly BacnetProfileList rows = new BacnetProfileList();
        /// <summary>
        /// Same list object as rows.RealizedRows, so it reflects the rows the list currently holds.
        /// UpdateRows repaints each of them.
        /// </summary>
        private readonly List<BacnetProfileRow> profiles;
        /// <summary>
        /// Covers the rows when no profile passes the filters. ApplyFilter sets its text.
        /// </summary>
        private readonly Label empty = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        /// <summary>
        /// Status line at the bottom. It shows the catalog message while support is ready and the
        /// support state otherwise. It shows the reconnect countdown when transport is blocked.
        /// </summary>
        private readonly Label health = new Label
        {
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        /// <summary>
        /// Read-only so the user can select and copy connection warnings. UpdateRows fills it from
        /// BacnetDiagnostics and keeps the selection, and it stays hidden while its text is empty.
        /// </summary>
        private readonly TextBox notice = new TextBox
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            AutoSize = false,
            Multiline = true,
            ReadOnly = true,
            WordWrap = true,
            ScrollBars = ScrollBars.Vertical,
            Visible = false,
            BackColor = Color.FromArgb(248, 240, 218),
            ForeColor = Color.FromArgb(85, 55, 0),
            BorderStyle = BorderStyle.FixedSingle,
            AccessibleName = "BACnet connection warnings and errors",
        };
        /// <summary>
        /// Ticks each second to advance the reconnect countdown text.
        /// </summary>
        private readonly System.Windows.Forms.Timer countdownTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        private readonly Button add = BacnetProfileRow.Button("Add BACnet");
        private readonly Button install = BacnetProfileRow.Button("Install BACnet Support");
        /// <summary>
        /// Ticks every 5 seconds. Each tick sends a heartbeat for an owned lease, refreshes health
        /// and triggers the throttled web sync.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 5000 };
        /// <summary>
        /// Sends one request to the BACnet support service and returns its status.
        /// </summary>
        private readonly Func<Request, Task<Status>> exchange;
        private readonly object gate = new object();
        /// <summary>
        /// Allows one ServiceCommand exchange at a time.
        /// </summary>
        private readonly SemaphoreSlim serviceGate = new SemaphoreSlim(1);
        /// <summary>
        /// Allows one web profile operation at a time: either a catalog sync or an opened shared
        /// profile.
        /// </summary>
        private readonly SemaphoreSlim webGate = new SemaphoreSlim(1);
        /// <summary>
        /// Probe results keyed by TransportKey. An entry is reused for 30 seconds, then
        /// RefreshHealth probes that transport again.
        /// </summary>
        private readonly Dictionary<string, Capability> capabilities = new Dictionary<string, Capability>();
        /// <summary>
        /// Profiles for the current server that passed the visibility rules in RefreshBuildings.
        /// ApplyFilter narrows this list to the rows shown.
        /// </summary>
        private List<SiteConfiguration> savedProfiles = new List<SiteConfiguration>();
        /// <summary>
        /// Ids from the last fetched shared catalog. After a server or account change it is empty
        /// until a sync succeeds, so shared profiles stay hidden then unless active.
        /// </summary>
        private HashSet<string> webCatalogIds = new HashSet<string>();
        /// <summary>
        /// The source and state filters hold one of the menu values. filter is the trimmed search
        /// text, and catalogMessage is the web sync status shown in the status line.
        /// </summary>
        private string sourceFilter = "All";
        private string stateFilter = "All";
        private string filter = "";
        private string catalogMessage = "";
        private readonly ToolTip tips = new ToolTip();
        /// <summary>
        /// Menu exposed to the host. ConfigureMenu fills it, and the constructor appends an update
        /// check.
        /// </summary>
        private readonly ContextMenuStrip profileMenu = new ContextMenuStrip();
        public ContextMenuStrip ProfileMenu => profileMenu;
        /// <summary>
        /// Non-modal details window and the profile it describes. Both are kept so each status
        /// snapshot can refresh the window.
        /// </summary>
        private BacnetDetailsForm details;
        private SiteConfiguration detailsSite;
        /// <summary>
        /// busy marks a health refresh or install in progress. operating marks a connect,
        /// disconnect, edit, import or profile switch. closing is set on exit and disposed on
        /// Dispose, and async methods check these after awaits.
        /// </summary>
        private bool busy, disposed, operating, closing;
        /// <summary>
        /// Incremented on exit. Waits capture its value and stop when it changes.
        /// </summary>
        private int operationEpoch;
        /// <summary>
        /// server is the path key from RefreshBuildings, null when not signed in. lease is the
        /// session lease last returned by the service and is sent with every request.
        /// connectingProfile is the session identity of the profile being connected.
        /// </summary>
        private string server, lease, connectingProfile;
        /// <summary>
        /// Session identity of the last service session. It marks which profile a Faulted session
        /// belongs to.
        /// </summary>
        private string lastSessionProfile;
        /// <summary>
        /// Session identity and user-facing text of the last connect that failed in this window.
        /// </summary>
        private string failedProfile, failedReason;
        /// <summary>
        /// UTC time after which reconnecting is expected to be possible, or null.
        /// </summary>
        private DateTime? reconnectAfter;
        /// <summary>
        /// Latest service status. It is null until the first reply, and checks such as
        /// support?.State == Ready treat null as not ready.
        /// </summary>
        private Status support;

        /// <summary>
        /// Uses the default service exchange.
        /// </summary>
        public BacnetBuildingPanel(MainForm parent) : this(parent, null) { }

        internal BacnetBuildingPanel(MainForm parent, Func<Request, Task<Status>> serviceExchange)
        {
            // Without a supplied exchange, GetStatus uses the status call of BacnetSupportClient
            // and every other command goes through SendAsync.
            exchange = serviceExchange ?? (request => request.Command == "GetStatus"
                ? BacnetSupportClient.GetStatusAsync()
                : BacnetSupportClient.SendAsync(request));
            // A saved filter is restored only if it holds a known value. Anything else leaves All.
            var savedSource = Settings.GetRegValue("BacnetProfileSource", "All");
            if (savedSource == "Web" || savedSource == "Local") sourceFilter = savedSource;
            var savedState = Settings.GetRegValue("BacnetProfileState", "All");
            if (savedState == "Active" || savedState == "Connecting" || savedState == "Failed") stateFilter = savedState;
            owner = parent;
            Dock = DockStyle.Fill;
            BackColor = ElneNiaBranding.SurfaceColor;
            profiles = rows.RealizedRows;
            // Each created row gets its button handlers. They read row.Configuration when clicked,
            // so they act on the profile the row holds at that moment.
            rows.CreateRow = row =>
            {
                row.Connect.Click += async (s, e) => await ConnectOrDisconnect(row.Configuration);
                row.Edit.Click += async (s, e) => await EditProfile(row.Configuration);
                // Dropping the cache entry makes the next RefreshHealth probe this transport again
                // instead of waiting 30 seconds.
                row.RefreshButton.Click += async (s, e) => { capabilities.Remove(TransportKey(row.Configuration)); await RefreshHealth(); };
                row.Details.Click += (s, e) => ShowDetails(row.Configuration);
            };
            // The list calls UpdateRow to paint rows. A viewport change queues a probe for rows
            // that came into view.
            rows.PaintRow = UpdateRow;
            rows.ViewportChanged += (s, e) => RequestVisibleHealth();

            // Bottom bar: a help icon, the status text filling the middle, and the Add button
            // sized to its content.
            var healthPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Height = 32,
                ColumnCount = 3,
                Padding = new Padding(8, 1, 5, 1),
            };
            healthPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28));
            healthPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            healthPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var help = new PictureBox
            {
                Image = Properties.Resources.Help20,
                Size = new Size(20, 20),
                SizeMode = PictureBoxSizeMode.CenterImage,
                Cursor = Cursors.Hand,
                AccessibleName = "About BACnet remote access",
                TabStop = true,
                Margin = new Padding(0, 4, 0, 0),
            };
            help.Click += (s, e) => ShowHelp();
            // Enter and Space open help, because a picture box raises Click only for the mouse.
            help.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) ShowHelp(); };
            tips.SetToolTip(help, "How BACnet remote access works");
            healthPanel.Controls.Add(help, 0, 0);
            healthPanel.Controls.Add(health, 1, 0);
            healthPanel.Controls.Add(add, 2, 0);
            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(5, 0, 5, 0),
            };
            actions.Controls.Add(install);
            install.Visible = false;
            // The empty label sits over the list in the same panel, and ApplyFilter shows or hides
            // it.
            var rowsPanel = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            rowsPanel.Controls.Add(rows);
            rowsPanel.Controls.Add(empty);
            empty.BringToFront();
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0)); // BACnet warnings/errors, hidden by default
            // Below the notice, the list takes the remaining height, the install bar sizes to its
            // content, and the status bar is 32 pixels.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            layout.Controls.Add(notice, 0, 0);
            layout.Controls.Add(rowsPanel, 0, 1);
            layout.Controls.Add(actions, 0, 2);
            layout.Controls.Add(healthPanel, 0, 3);
            Controls.Add(layout);
            // The notice height depends on the panel height, so it is recomputed on resize.
            SizeChanged += (s, e) => LayoutNotice();
            countdownTimer.Tick += (s, e) =>
            {
                // There is nothing to count down without a deadline.
                if (disposed || closing || reconnectAfter == null) return;
                // Repainting recomputes ReconnectSeconds, so the countdown text moves one second
                // per tick while transport is blocked.
                if (support?.SiteTransportAvailable == false) UpdateRows();
            };
            countdownTimer.Start();
            ConfigureMenu();
            // Added after ConfigureMenu, so the separator and update item end the menu.
            profileMenu.Items.Add(new ToolStripSeparator());
            profileMenu.Items.Add("Check for updates", null, (s, e) => owner.CheckElneNiaUpdates(true));

            add.Click += async (s, e) => await EditProfile(null);
            install.Click += async (s, e) => await Install();
            timer.Tick += async (s, e) =>
            {
                if (closing) return;
                // A heartbeat is sent only while this window holds a lease. Its failure is ignored
                // so the refresh below still runs.
                if (lease != null) try { await ServiceCommand("Heartbeat"); }
                    catch { }
                // Status is refreshed while the panel is visible or owns a lease, and never during
                // an operation.
                if (!operating && (Visible || lease != null)) await RefreshHealth();
                // RequestWebProfileSync also applies its own 60-second throttle.
                if (!operating && DateTime.UtcNow - lastWebSync >= TimeSpan.FromSeconds(60)) RequestWebProfileSync();
            };
            VisibleChanged += async (s, e) =>
            {
                // Showing the panel reloads profiles and refreshes status at once instead of
                // waiting for a tick.
                if (Visible)
                {
                    RefreshBuildings();
                    await RefreshHealth();
                }
            };
            timer.Start();
            // First load. Without a connection, server stays null and the empty text asks the user
            // to sign in.
            RefreshBuildings();
        }

        public void RefreshBuildings()
        {
            if (disposed) return;
            // Without a connection or URL this is null, so server stays null, and adding, syncing
            // and editing are off until sign-in.
            var newServer = owner.meshcentral?.wsurl?.Authority;
            // The key is host plus path without "/control.ashx" and trailing slash. For example,
            // host "h:443" with path "/x/control.ashx" gives "h:443/x".
            if (newServer != null) newServer += owner.meshcentral.wsurl.AbsolutePath.Replace("/control.ashx", "").TrimEnd('/');
            // A change of server path, connection object or user drops all cached capabilities,
            // catalog ids and failure state. These belong to the previous account.
            if (server != newServer || !ReferenceEquals(catalogConnection, owner.meshcentral) || catalogUser != owner.meshcentral?.userid)
            {
                server = newServer;
                capabilities.Clear();
                webCatalogIds.Clear();
                catalogConnection = owner.meshcentral;
                catalogUser = owner.meshcentral?.userid;
                // MinValue makes the next sync request pass the 60-second throttle immediately.
                lastWebSync = DateTime.MinValue;
                catalogMessage = "";
                failedReason = lastSessionProfile = failedProfile = null;
            }
            try
            {
                // A shared profile is kept only while its id is in the current web catalog and its
                // agent is visible. The active profile is always kept so it can still be
                // disconnected. Local profiles (no shared id) always show.
                savedProfiles = BacnetSiteStore.List(server).Where(s => s.SharedProfileId == null || (webCatalogIds.Contains(s.SharedProfileId) && Node(s) != null) || IsActive(s)).ToList();
                // The details window follows the reloaded copy of its profile. It keeps the old
                // object if the profile is gone.
                if (detailsSite != null) detailsSite = savedProfiles.FirstOrDefault(site => site.ProfileId == detailsSite.ProfileId && site.Server == detailsSite.Server) ?? detailsSite;
                // Filtering and then repainting uses the reloaded list and the current status.
                ApplyFilter();
                UpdateRows();
            }
            catch (Exception ex)
            {
                // On a read failure, savedProfiles keeps its previous contents and the full error
                // text goes into the tooltip.
                health.Text = "Saved BACnet profiles need attention.";
                tips.SetToolTip(health, ex.Message);
            }
        }

        /// <summary>
        /// Used as the capability cache key and to group visible profiles so each transport is
        /// probed once.
        /// </summary>
        private static string TransportKey(SiteConfiguration s)
        {
            // Profiles that share server, group, agent, endpoint and site network share one
            // capability probe and cache entry.
            return s.Server + "|" + s.BuildingId + "|" + s.MeshNodeId + "|" + s.EndpointDescription + "|" + s.SiteNetworkNumber;
        }

        /// <summary>
        /// Null becomes empty text. A new search scrolls the list back to the top.
        /// </summary>
        public void SetFilter(string value)
        {
            filter = (value ?? "").Trim();
            ApplyFilter(true);
        }

        public string ProfileSource => sourceFilter;

        /// <summary>
        /// Throws on any value other than All, Web and Local. With persist false the view changes
        /// without saving the choice, as OpenSharedProfileAsync does.
        /// </summary>
        public void SetProfileSource(string value, bool persist = true)
        {
            if (value != "All" && value != "Web" && value != "Local") throw new ArgumentException("Invalid profile source.");
            sourceFilter = value;
            if (persist) Settings.SetRegValue("BacnetProfileSource", value);
            ApplyFilter(true);
        }

        public string ConnectionFilter => stateFilter;

        /// <summary>
        /// Throws on any value other than the four state names. Failed selects profiles whose state
        /// is Faulted.
        /// </summary>
        public void SetConnectionFilter(string value, bool persist = true)
        {
            if (value != "All" && value != "Active" && value != "Connecting" && value != "Failed") throw new ArgumentException("Invalid connection state filter.");
            stateFilter = value;
            if (persist) Settings.SetRegValue("BacnetProfileState", value);
            ApplyFilter(true);
        }

        /// <summary>
        /// Runs only when idle and shown. The handle check is needed because BeginInvoke requires a
        /// created window handle.
        /// </summary>
        private void RequestVisibleHealth()
        {
            if (disposed || closing || healthPosted || busy || operating || !Visible || !IsHandleCreated) return;
            healthPosted = true;
            // The flag is cleared inside the posted call, so repeated viewport changes queue at
            // most one refresh.
            BeginInvoke(new Action(async () => { healthPosted = false; if (!disposed && !closing) await RefreshHealth(); }));
        }

        public void RequestWebProfileSync()
        {
            // The 60-second throttle and the posted flag stop timer ticks and callers from
            // queueing overlapping syncs.
            if (disposed || closing || syncPosted || synchronizing || DateTime.UtcNow - lastWebSync < TimeSpan.FromSeconds(60)
                || owner.meshcentral?.nodes == null || owner.meshcentral.userid == null || !owner.IsHandleCreated) return;
            // Posted to the owner's thread. RefreshWebProfiles repeats its own guard checks when
            // it runs.
            syncPosted = true;
            owner.BeginInvoke(new Action(async () => { syncPosted = false; await RefreshWebProfiles(); }));
        }

        /// <summary>
        /// Fetches the shared catalog, merges it into the saved store and reloads the list. Results
        /// are dropped when the account, connection or server changed during the awaits.
        /// </summary>
        private async Task RefreshWebProfiles()
        {
            if (disposed || closing || synchronizing || operating || server == null) return;
            // Set before the gate is awaited, so the menu and the timer see a sync as running at
            // once.
            synchronizing = true;
            // The time is stamped before the fetch, so a failing sync is still retried no more
            // than once a minute.
            lastWebSync = DateTime.UtcNow;
            // A random id ties the log marks of one sync together.
            var syncTrace = Guid.NewGuid().ToString("N");
            await webGate.WaitAsync();
            try
            {
                // Captured so the checks after each await can detect a changed sign-in.
                var connection = owner.meshcentral;
                var authority = server;
                var user = connection.userid;
                BacnetReliabilityLog.Mark(syncTrace, "profiles_sync_started");
                // Shown in the status line while the fetch runs.
                catalogMessage = "Refreshing web profiles…";
                UpdateRows();
                var catalog = await connection.GetSharedBacnetCatalogAsync();
                // Results are discarded if the user signed into another connection or account, or
                // an operation began, while the catalog was fetched.
                if (disposed || closing || operating || !ReferenceEquals(owner.meshcentral, connection)
                    || server != authority || connection.userid != user) return;
                // Fresh status is needed so ApplyCatalog knows which profile is active and defers
                // changes to it.
                await ServiceCommand("GetStatus");
                if (disposed || closing || operating || !ReferenceEquals(owner.meshcentral, connection) || server != authority) return;
                var deferred = BacnetSharedProfiles.ApplyCatalog(authority, catalog, support?.ActiveSiteId);
                // The id set is replaced, not merged. Profiles dropped from the catalog disappear
                // on the RefreshBuildings below unless active.
                webCatalogIds = new HashSet<string>(catalog.Select(p => p.id));
                // A positive count means some web edits were held back because that profile is
                // connected.
                catalogMessage = deferred > 0 ? "Web settings changed for the active profile; they will refresh after disconnecting." : "";
                // The reload now admits shared profiles whose ids are in the new catalog.
                RefreshBuildings();
                BacnetReliabilityLog.Mark(syncTrace, "profiles_sync_completed", "count=" + catalog.Count + ";deferred=" + deferred);
            }
            catch (Exception ex)
            {
                BacnetReliabilityLog.Mark(syncTrace, "profiles_sync_failed", ex.GetType().Name);
                if (!disposed && !closing) catalogMessage = "Web profiles could not refresh. Use Refresh web profiles to try again.";
            }
            finally
            {
                // The finally also runs on the early returns, so the flag and the gate are
                // released on every path.
                synchronizing = false;
                webGate.Release();
                if (!disposed) UpdateRows();
            }
        }

        /// <summary>
        /// Builds the shown list from savedProfiles using the source, state and search filters,
        /// then sets the empty text.
        /// </summary>
        private void ApplyFilter(bool resetScroll = false)
        {
            var matches = new List<SiteConfiguration>();
            foreach (var site in savedProfiles)
            {
                // The search covers profile name, group name, agent name and endpoint, compared
                // case-insensitively in the current culture.
                var text = site.Name + "\n" + GroupName(site) + "\n" + Node(site)?.name + "\n" + site.EndpointDescription;
                // Web means a SharedProfileId is present. Local means it is absent.
                var sourceMatch = sourceFilter == "All" || (sourceFilter == "Web" ? site.SharedProfileId != null : site.SharedProfileId == null);
                var profileState = ProfileState(site);
                // For the Active filter, a profile that is still connecting counts as active.
                var active = IsActive(site) || IsConnecting(profileState);
                // For example, with the Connecting filter a profile in the Discovering state
                // matches; with Failed, only a Faulted profile matches.
                var stateMatch = stateFilter == "All"
                    || (stateFilter == "Active" ? active
                        : stateFilter == "Connecting" ? IsConnecting(profileState)
                        : profileState == "Faulted");
                if (sourceMatch && stateMatch && (filter.Length == 0 || text.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0)) matches.Add(site);
            }
            empty.Visible = matches.Count == 0;
            // The empty text follows this order: no server, then text filter, then state filter,
            // then source, then nothing saved.
            empty.Text = server == null ? "Sign in, then add a BACnet connection."
                : filter.Length > 0 ? "No matching BACnet connections."
                : stateFilter != "All" ? "No " + stateFilter.ToLowerInvariant() + " connections in this view. Choose All states in the BACnet menu to show other profiles."
                : sourceFilter == "Web" ? "No authorized web profiles available."
                : sourceFilter == "Local" ? "No local profiles. Use Add BACnet to create one."
                : savedProfiles.Count == 0 ? "Add a BACnet connection to get started." : "No matching BACnet connections.";
            // resetScroll is true only from the public filter setters.
            rows.SetItems(matches, resetScroll);
        }
        /// <summary>
        /// Sends one command with the current lease and applies the reply to the shared state.
        /// epoch matters only for ConnectSite, and traceId adds log marks around the exchange.
        /// </summary>
        private async Task<Status> ServiceCommand(string command, SiteConfiguration site = null, string ticket = null, int? epoch = null, string traceId = null)
        {
            // Only one service exchange runs at a time. Each reply overwrites the shared snapshot
            // and lease, so out-of-order replies would otherwise mix state.
            await serviceGate.WaitAsync();
            try
            {
                // This is checked after taking the service gate. A ConnectSite queued behind
                // another command is dropped if the panel started closing or a new operation epoch
                // began while it waited.
                if (command == "ConnectSite" && (closing || epoch != operationEpoch)) throw new OperationCanceledException();
                if (traceId != null) BacnetReliabilityLog.Mark(traceId, "connect_site_ipc_sent");
                var result = await exchange(new Request
                {
                    Command = command,
                    SessionProtocol = 1,
                    Site = site,
                    Ticket = ticket,
                    Lease = lease,
                    TraceId = traceId,
                });
                if (traceId != null) BacnetReliabilityLog.Mark(traceId, "connect_site_ipc_received", result.SessionState);
                // The snapshot is applied before returning, so callers can read the updated
                // support field as well as the returned value.
                ApplyServiceSnapshot(result);
                return result;
            }
            finally { serviceGate.Release(); }
        }

        /// <summary>
        /// Stores a reply as the shared status, then derives the session profile, local failure,
        /// lease and reconnect deadline from it. It then repaints the rows and any open details
        /// window.
        /// </summary>
        internal void ApplyServiceSnapshot(Status result)
        {
            support = result;
            // Precedence is the active site, then the original failure site, and the value is
            // cleared only on Disconnected. This lets a Faulted session still mark the profile
            // that failed.
            if (result.ActiveSiteId != null) lastSessionProfile = result.ActiveSiteId;
            else if (result.OriginalFailureSiteId != null) lastSessionProfile = result.OriginalFailureSiteId;
            else if (result.SessionState == "Disconnected") lastSessionProfile = null;
            // A Ready reply for the profile that last failed locally clears that failure. A later
            // successful connect therefore removes the Faulted state.
            if (result.SessionState == "Ready" && result.ActiveSiteId == failedProfile)
                failedProfile = failedReason = null;
            // A reply without a lease keeps the old one, unless no site is active and the session
            // is faulted, disconnected or disconnecting.
            if (result.Lease != null) lease = result.Lease;
            else if (result.ActiveSiteId == null && (result.SessionState == "Faulted" || result.SessionState == "Disconnected" || result.SessionState == "Disconnecting")) lease = null;
            // The pattern takes the first whole number followed directly by 's', such as 12 in
            // 'retry in 12s'.
            var match = Regex.Match(result.SessionDetail ?? "", @"\b(\d+)s\b");
            // A positive ReconnectWaitSeconds only counts when site transport is unavailable.
            // Otherwise the deadline is read from the first "<n>s" token in SessionDetail, and
            // only while transport is unavailable. For example, "retry in 12s" sets a deadline 12
            // seconds from now. With transport available and no wait, the deadline is cleared.
            reconnectAfter = result.SiteTransportAvailable || result.ReconnectWaitSeconds <= 0 ? (!result.SiteTransportAvailable && match.Success ? DateTime.UtcNow.AddSeconds(int.Parse(match.Groups[1].Value)) : (DateTime?)null) : DateTime.UtcNow.AddSeconds(result.ReconnectWaitSeconds);
            UpdateRows();
            if (details != null && !details.IsDisposed) details.SetSnapshot(DetailsText(detailsSite));
        }
        /// <summary>
        /// True while this window holds a lease or is connecting. Exit disconnects only in that
        /// case.
        /// </summary>
        public bool HasOwnedConnection => lease != null || connectingProfile != null;

        /// <summary>
        /// Fetches a shared profile from a link, saves it, shows its row and, if the link asks,
        /// connects to it. Throws with a user message when an operation is running or connecting
        /// cannot start.
        /// </summary>
        public async Task OpenSharedProfileAsync(BacnetProfileLink link)
        {
            if (closing || disposed || operating || server == null) throw new InvalidOperationException("Wait for the current BACnet operation to finish, then open the profile again.");
            // Taken so this cannot run alongside a catalog sync that rewrites the store.
            await webGate.WaitAsync();
            try
            {
                var connection = owner.meshcentral;
                var authority = server;
                BacnetReliabilityLog.Mark(link.ProfileId, "profile_fetch_started");
                var profile = await connection.GetSharedBacnetProfileAsync(link.NodeId, link.ProfileId);
                BacnetReliabilityLog.Mark(link.ProfileId, "profile_fetch_completed");
                // A changed sign-in during the fetch ends the call without a message.
                if (closing || disposed || !ReferenceEquals(owner.meshcentral, connection) || server != authority) return;
                await ServiceCommand("GetStatus");
                // Fetching can take time, so the busy check is repeated after status refresh
                // before the saved profile is changed.
                if (operating || connectingProfile != null) throw new InvalidOperationException("Wait for the current BACnet operation to finish, then open the profile again.");
                var desired = BacnetSharedProfiles.Preview(authority, link.NodeId, profile);
                // Looks up the stored copy across the whole store, not only the visible rows, so a
                // hidden active profile is still found.
                var active = BacnetSiteStore.List(authority).FirstOrDefault(p => p.ProfileId == desired.ProfileId);
                // A connected profile whose web settings changed must be disconnected before
                // Upsert can replace them. This is possible only if this window holds the lease.
                if (link.Connect && active != null && IsActive(active) && !BacnetSharedProfiles.SameSettings(active, desired))
                {
                    if (lease == null) throw new InvalidOperationException("This connection belongs to another Router session.");
                    // Cancelling leaves both the active connection and the stored profile
                    // unchanged.
                    if (MessageBox.Show(this, "This profile changed in MeshCentral. Disconnect the active connection and connect using the updated settings?", "Switch BACnet connection", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                    operating = true;
                    UpdateRows();
                    // Uses the epoch current now. Exit bumps it, which cancels the wait.
                    try { await DisconnectAndWait(operationEpoch); }
                    finally { operating = false; UpdateRows(); }
                }
                if (closing || disposed || !ReferenceEquals(owner.meshcentral, connection) || server != authority) return;
                // Saved with the active site id from the latest service status.
                var saved = BacnetSharedProfiles.Upsert(authority, link.NodeId, profile, support?.ActiveSiteId);
                // Added here so the RefreshBuildings below keeps the profile before the next
                // catalog sync lists it.
                webCatalogIds.Add(profile.id);
                BacnetReliabilityLog.Mark(link.ProfileId, "profile_saved");
                // Filters are reset without saving so the newly opened profile is sure to be
                // listed.
                filter = "";
                if (sourceFilter == "Local") SetProfileSource("Web", false);
                if (stateFilter != "All") SetConnectionFilter("All", false);
                RefreshBuildings();
                await RefreshHealth();
                // Scrolls to the saved profile and focuses its Connect button when its row exists.
                rows.ShowProfile(saved.ProfileId);
                var row = profiles.FirstOrDefault(p => p.Configuration.ProfileId == saved.ProfileId);
                if (row != null) row.Connect.Focus();
                if (link.Connect && !closing && !disposed)
                {
                    // Already connected to this profile, so nothing more is needed.
                    if (IsActive(saved)) return;
                    // A connect request that cannot run now fails with a message instead of
                    // silently doing nothing.
                    if (support?.State != SupportState.Ready || !support.SiteTransportAvailable)
                        throw new InvalidOperationException(support?.State == SupportState.Ready
                            ? "Please wait for the previous connection to close, then try again."
                            : "Install or update BACnet Support in Router to connect.");
                    await ConnectOrDisconnect(saved);
                }
            }
            finally { webGate.Release(); }
        }

        /// <summary>
        /// Prepares the panel for application exit and releases an owned session. Errors from the
        /// disconnect are ignored so exit is not blocked.
        /// </summary>
        public async Task DisconnectForExitAsync()
        {
            closing = true;
            // Bumping the epoch cancels any disconnect-wait loop or queued ConnectSite already in
            // progress.
            operationEpoch++;
            // The timers stop so no new heartbeat or refresh starts during exit.
            timer.Stop();
            countdownTimer.Stop();
            // The service is asked to disconnect only for a session this window owns or is
            // starting.
            if (!HasOwnedConnection) return;
            try { await ServiceCommand("Disconnect"); }
            catch { }
        }

        /// <summary>
        /// Looks up the agent for a profile. Returns null when the node list is missing, the node
        /// is unknown, the node is in another group or it has no agent.
        /// </summary>
        private NodeClass Node(SiteConfiguration site)
        {
            NodeClass node;
            // A node counts only if it is in the visible group of the profile and has an agent.
            // Otherwise the profile is treated as having no access.
            return owner.meshcentral?.nodes == null || !owner.meshcentral.nodes.TryGetValue(site.MeshNodeId, out node)
                || node.meshid != site.BuildingId || node.agentid == -1 ? null : node;
        }

        /// <summary>
        /// Returns the group name, or a placeholder when groups are not loaded or the group is not
        /// listed.
        /// </summary>
        private string GroupName(SiteConfiguration site)
        {
            MeshClass group;
            return owner.meshcentral?.meshes == null || !owner.meshcentral.meshes.TryGetValue(site.BuildingId, out group) ? "Unavailable group" : group.name;
        }

        /// <summary>
        /// A profile is active when the service reports its session identity as the active site.
        /// </summary>
        private bool IsActive(SiteConfiguration site) => support?.ActiveSiteId != null && support.ActiveSiteId == site.SessionIdentity;

        /// <summary>
        /// All four states count as connecting, both for the Connecting filter and for the Active
        /// filter.
        /// </summary>
        private static bool IsConnecting(string state)
            => state == "Connecting" || state == "MeshConnecting" || state == "BBMDRegistering" || state == "Discovering";

        private string ProfileState(SiteConfiguration site)
        {
            // Connecting outranks active, and active outranks failed. A failed profile is the last
            // local failure, the service's original failure with detail, or the last session
            // profile while faulted.
            bool isFailed = failedProfile == site.SessionIdentity
                || (support?.OriginalFailureSiteId == site.SessionIdentity && !string.IsNullOrEmpty(support.OriginalFailureDetail))
                || (support?.SessionState == "Faulted" && lastSessionProfile == site.SessionIdentity);
            if (connectingProfile == site.SessionIdentity) return "Connecting";
            // For the active profile the service state name passes through, such as Ready.
            if (IsActive(site)) return support.SessionState;
            return isFailed ? "Faulted" : "Disconnected";
        }

        /// <summary>
        /// Paints one row: its state, a detail text chosen by priority, the warning flag, and the
        /// enabled state and tooltips of its buttons.
        /// </summary>
        private void UpdateRow(BacnetProfileRow row)
        {
            if (disposed || row.IsDisposed) return;
            var site = row.Configuration;
            var node = Node(site);
            var active = IsActive(site);
            // A missing entry leaves capability null, which shows as Checking and keeps Connect
            // disabled for an inactive profile.
            Capability capability; capabilities.TryGetValue(TransportKey(site), out capability);
            // Bit 1 of conn marks the agent as connected.
            var online = node != null && (node.conn & 1) != 0;
            var profileState = ProfileState(site);
            string detail;
            // Detail priority, from first to last: failure reason, live session detail, missing
            // agent, offline agent, disabled profile, support not ready, capability not Supported,
            // then plain disconnected.
            if (profileState == "Faulted")
                detail = failedProfile == site.SessionIdentity ? failedReason : support.OriginalFailureDetail ?? support.SessionDetail;
            else if (active) detail = support.SessionDetail;
            else if (node == null) detail = "Agent unavailable for this account";
            else if (!online) detail = "Agent offline";
            else if (!site.Enabled) detail = "Connection disabled";
            else if (support?.State != SupportState.Ready) detail = "BACnet support: " + (support == null ? "Checking..." : StateName(support.State));
            else if (capability?.Code != "Supported") detail = CapabilityDetail(capability?.Code ?? "Checking...");
            else detail = support.SiteTransportAvailable ? "Disconnected" : "Disconnected. Please wait before reconnecting.";
            // A network-configuration warning on a ready session still reads as connected. Only
            // other warnings raise the row's warning flag.
            if (active && profileState == "Ready" && support.SessionCode == "NetworkConfigurationWarning")
                detail = "Connected. BACnet engineering access active.";
            row.UpdateInfo(GroupName(site), node, profileState, detail, active && (support.Warnings ?? new string[0]).Any(w => !w.StartsWith("BACnet network configuration warning: ", StringComparison.Ordinal)));
            row.Connect.Text = active ? "Disconnect" : "Connect";
            // Disconnect needs the lease. Connect needs an enabled profile, an online agent, a
            // local network, free transport and a probe that returned Supported.
            row.Connect.Enabled = !closing && !operating && support?.State == SupportState.Ready && support.SessionProtocol == 1
                && (active ? lease != null : site.Enabled && online && support.LocalNetwork != null && support.SiteTransportAvailable && capability?.Code == "Supported");
            row.Edit.Enabled = !operating;
            row.RefreshButton.Enabled = !busy && !operating;
            // With another site active, the Connect tip says it will switch. Otherwise it shows
            // the same detail as the row.
            tips.SetToolTip(row.Connect, active ? "Disconnect" : support?.ActiveSiteId != null ? "Switch to this connection" : detail);
            tips.SetToolTip(row.RefreshButton, "Refresh connection status. Use discovery in your BACnet tool to find controllers.");
        }

        /// <summary>
        /// Repaints everything that depends on shared state: the Add and install buttons, every
        /// row, the status line, and the notice with its height.
        /// </summary>
        private void UpdateRows()
        {
            if (disposed) return;
            // Adding needs a signed-in server and at least one visible group.
            add.Enabled = !closing && !operating && !busy && server != null
                && owner.meshcentral?.meshes?.Count > 0;
            // State filters depend on live session state, so the list is filtered again on every
            // refresh.
            if (stateFilter != "All") ApplyFilter();
            // A copy is iterated, so a change to the realized rows during painting does not break
            // the loop.
            foreach (var row in profiles.ToArray()) UpdateRow(row);
            // The install button appears only once status is known and support is not ready. Its
            // text follows the support state.
            install.Visible = support != null && support.State != SupportState.Ready;
            install.Enabled = !busy && !operating;
            install.Text = support?.State == SupportState.NotInstalled ? "Install BACnet Support"
                : support?.State == SupportState.NeedsUpgrade ? "Update BACnet Support" : "Repair BACnet Support";
            health.Text = support == null || support.State == SupportState.Ready ? catalogMessage
                : "BACnet support: " + StateName(support.State);
            // When support is ready but transport is busy with no active site, the countdown
            // replaces the status line. For example, 12 seconds left shows 'Reconnect available in
            // 12s', and 0 asks the user to refresh status.
            if (support?.State == SupportState.Ready && !support.SiteTransportAvailable && support.ActiveSiteId == null) health.Text = ReconnectSeconds <= 0 ? "Waiting for the previous session to close. Refresh status before retrying." : "Reconnect available in " + ReconnectSeconds + "s. Then click Connect to retry.";
            // Built from the status, the local failure reason and the countdown. An empty result
            // hides the notice.
            var connectionNotice = BacnetDiagnostics.ConnectionNotice(support, failedReason, ReconnectSeconds);
            if (notice.Text != connectionNotice)
            {
                // The selection is kept and clamped so that rewriting the notice does not lose
                // text the user selected to copy.
                var selectionStart = notice.SelectionStart;
                var selectionLength = notice.SelectionLength;
                notice.Text = connectionNotice;
                notice.Select(Math.Min(selectionStart, notice.TextLength), Math.Min(selectionLength, Math.Max(0, notice.TextLength - selectionStart)));
            }
            notice.Visible = connectionNotice.Length > 0;
            LayoutNotice();
            // The tooltip carries the support detail only while support is not ready.
            tips.SetToolTip(health, support?.State == SupportState.Ready ? "" : BacnetUiText.UserMessage(support?.Detail));
        }

        private void LayoutNotice()
        {
            // Returns until the constructor has added the layout rows.
            if (layout.RowStyles.Count == 0) return;
            // The notice grows to about two text lines, with at least 38 pixels, and never more
            // than a sixth of the panel's height. It is hidden when empty.
            var maximum = Math.Max(38, notice.Font.Height * 2 + 10);
            // Example: with a 15-pixel font the cap is max(38, 40) = 40. A 300-pixel panel allows
            // 50, so the notice is 40 high; a 180-pixel panel gives 30.
            var height = notice.TextLength == 0 ? 0 : Math.Min(maximum, Math.Max(0, ClientSize.Height / 6));
            if (layout.RowStyles[0].Height != height) layout.RowStyles[0].Height = height;
        }

        /// <summary>
        /// This is rounded up and never negative. A deadline 0.2 s away shows 1.
        /// </summary>
        private int ReconnectSeconds => reconnectAfter == null ? 0 : Math.Max(0, (int)Math.Ceiling((reconnectAfter.Value - DateTime.UtcNow).TotalSeconds));

        /// <summary>
        /// Gets fresh status, then probes up to four visible transports that need it through
        /// MeshCentral and caches the results. The busy flag stops a second refresh from
        /// overlapping.
        /// </summary>
        private async Task RefreshHealth()
        {
            if (busy || disposed) return;
            busy = true;
            // Repainting with busy set disables Refresh, Install and Add while the pass runs.
            UpdateRows();
            int probes = 0;
            bool probeFailed = false;
            try
            {
                await ServiceCommand("GetStatus");
                if (disposed || closing) return;
                // Each pass probes at most 4 unique transports that are online and have not been
                // checked in the last 30 seconds.
                if (support.State == SupportState.Ready)
                    foreach (var site in rows.VisibleProfiles.GroupBy(TransportKey).Select(g => g.First()).ToArray())
                    {
                        if (probes >= 4 || closing || disposed) break;
                        var node = Node(site);
                        // Offline or unavailable agents are skipped and do not count toward the
                        // four.
                        if (node == null || (node.conn & 1) == 0) continue;
                        var key = TransportKey(site);
                        Capability cached;
                        if (capabilities.TryGetValue(key, out cached) && DateTime.UtcNow - cached.Checked < TimeSpan.FromSeconds(30)) continue;
                        // Counted before the call, so failed probes also count toward the limit.
                        probes++;
                        string code;
                        try
                        {
                            var grant = await owner.meshcentral.AuthorizeBacnetAsync(site, true);
                            // A Supported reply from an agent that is not version 3 is stored as
                            // VersionMismatch, so Connect stays disabled.
                            code = grant.code == "Supported" && grant.version != Protocol.MeshTransportVersion ? "VersionMismatch" : grant.code;
                        }
                        catch (Exception ex)
                        {
                            // The exception text is cached as the code. It falls through to the
                            // generic unavailable message.
                            code = ex.Message;
                            probeFailed = true;
                        }
                        // Disposal during a probe ends the pass, and the finally still clears
                        // busy.
                        if (disposed) return;
                        // This result is not stored if the server changed while the probe was
                        // awaited.
                        if (site.Server == server) capabilities[key] = new Capability { Code = code, Checked = DateTime.UtcNow };
                        // Each result is painted as soon as it arrives.
                        UpdateRows();
                    }
            }
            finally
            {
                busy = false;
                UpdateRows();
                // If the probe limit was reached with no failures and visible stale entries
                // remain, another pass is queued.
                if (!disposed && !closing && probes == 4 && !probeFailed && rows.VisibleProfiles.Any(site =>
                    {
                        Capability cached;
                        return Node(site) != null && (Node(site).conn & 1) != 0 && (!capabilities.TryGetValue(TransportKey(site), out cached) || DateTime.UtcNow - cached.Checked >= TimeSpan.FromSeconds(30));
                    })) RequestVisibleHealth();
            }
        }

        /// <summary>
        /// Maps a capability or grant code to user text. Any unknown code, including cached
        /// exception text, gets the generic message.
        /// </summary>
        private static string CapabilityDetail(string code)
            => code == "DirectLanUnsupported" ? "This agent does not advertise Direct LAN support. Existing BBMD mode may still be available."
                : code == "AgentCoreNotReady" || code == "Unsupported" || code == "VersionMismatch" ? BacnetDiagnostics.FailureMessage(code)
                : code == "Busy" ? "The BACnet connection is busy. Close the other session or wait for its lease to expire, then retry."
                : code == "AgentOffline" ? "Agent offline. Reconnect the agent, then retry."
                : code == "AccessDenied" ? "You do not have access to this agent" : code == "Checking..." ? "Checking connection availability..." : "Connection unavailable. Check the reported failure and retry.";

        /// <summary>
        /// Disconnects the profile if it is active. Otherwise it connects the profile, first
        /// disconnecting any other active site after confirmation. A failure is recorded as this
        /// profile's local failure and shown in a message box.
        /// </summary>
        private async Task ConnectOrDisconnect(SiteConfiguration site)
        {
            // One operation at a time. Clicks during another operation or during exit do nothing.
            if (operating || closing) return;
            // The epoch is captured so that exit or a newer operation can cancel the wait below.
            var epoch = operationEpoch;
            operating = true; UpdateRows();
            // The finally below clears the connect state and repaints on every path, then
            // refreshes status unless the panel is closing or disposed.
            try
            {
                if (IsActive(site)) { await Disconnect(); return; }
                // An earlier local failure is cleared so the row shows Connecting, not Faulted.
                failedProfile = failedReason = null;
                var connectTrace = Guid.NewGuid().ToString("N");
                BacnetReliabilityLog.Mark(connectTrace, "connect_pressed");
                // Marks this row as Connecting while the switch, grant and connect run.
                connectingProfile = site.SessionIdentity; UpdateRows();
                if (support?.ActiveSiteId != null)
                {
                    // Cancelling returns, and the finally clears the connecting state.
                    if (MessageBox.Show(this, "Disconnect the active BACnet connection and connect this one? Refresh your BACnet tool's network/project after switching connections.", "Switch BACnet connection", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                    await Disconnect();
                    var timeout = DateTime.UtcNow.AddSeconds(45);
                    // Waits up to 45 seconds, polling every 500 ms, for the previous session to
                    // finish disconnecting before the new one is authorized.
                    while (support.SessionState == "Disconnecting" && DateTime.UtcNow < timeout)
                    {
                        UpdateRows();
                        await Task.Delay(500);
                        if (closing || epoch != operationEpoch) throw new OperationCanceledException();
                        await ServiceCommand("GetStatus");
                    }
                    if (disposed) return;
                    // If transport is still unavailable after the wait, the old session has not
                    // released it and connecting would fail.
                    if (!support.SiteTransportAvailable) throw new InvalidOperationException("Disconnected. Please wait before reconnecting.");
                }
                // Checked here because agent visibility may have changed since the row was
                // painted.
                if (Node(site) == null) throw new InvalidOperationException("You do not have access to this agent.");
                // The trace id links the grant with the later service exchange in the log.
                var grant = await owner.meshcentral.AuthorizeBacnetAsync(site, false, connectTrace);
                // Connecting is allowed only with a Supported version-3 grant. The probe marks
                // other versions the same way.
                if (grant.code != "Supported" || grant.version != Protocol.MeshTransportVersion) throw new InvalidOperationException(CapabilityDetail(grant.code));
                // Passing the captured epoch lets ServiceCommand drop this request if exit began
                // while it waited for the gate. That cancellation, like the one in the wait loop,
                // ends the method without recording a failure.
                await ServiceCommand("ConnectSite", site, grant.ticket, epoch, connectTrace);
                // These codes come back as a reply instead of an exception, so they are raised
                // here to record the failure.
                if (support.Code == "ConnectRejected" || support.Code == "SessionAccessDenied" || support.Code == "RemoteReleasePending") throw new InvalidOperationException(support.SessionDetail);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                // The failure is stored by session identity, so ProfileState shows this row as
                // Faulted with this reason.
                connectingProfile = null;
                failedProfile = site.SessionIdentity;
                failedReason = BacnetUiText.UserMessage(ex.Message);
                if (!disposed && !closing)
                {
                    UpdateRows();
                    MessageBox.Show(this, failedReason, "BACnet connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally { connectingProfile = null; operating = false; UpdateRows(); if (!disposed && !closing) await RefreshHealth(); }
        }

        /// <summary>
        /// Asks the service to disconnect this window's session. Throws with the service detail
        /// when a site stays active or access is denied.
        /// </summary>
        private async Task Disconnect()
        {
            await ServiceCommand("Disconnect");
            // The disconnect counts as done only if no site stays active. Otherwise the lease is
            // kept and the reason is shown.
            if (support.ActiveSiteId != null || support.Code == "SessionAccessDenied") throw new InvalidOperationException(support.SessionDetail);
            // The lease and local failure state are cleared only after a confirmed disconnect.
            lease = null;
            lastSessionProfile = failedProfile = failedReason = null;
        }

        /// <summary>
        /// Disconnects, then polls status every 500 ms for up to 45 seconds while the session is
        /// Disconnecting. Throws if transport is still unavailable afterwards, and cancels when
        /// closing or when the epoch changes.
        /// </summary>
        private async Task DisconnectAndWait(int epoch)
        {
            await Disconnect();
            var timeout = DateTime.UtcNow.AddSeconds(45);
            while (support.SessionState == "Disconnecting" && DateTime.UtcNow < timeout)
            {
                UpdateRows();
                await Task.Delay(500);
                if (closing || epoch != operationEpoch) throw new OperationCanceledException();
                await ServiceCommand("GetStatus");
            }
            if (!support.SiteTransportAvailable) throw new InvalidOperationException("Disconnected. Please wait before reconnecting.");
        }
        /// <summary>
        /// Opens the profile dialog to add (previous null), edit or delete a profile, then saves or
        /// deletes it in the store and reloads. The dialog gets the groups, the nodes with agents
        /// and a callback that lists interfaces.
        /// </summary>
        private async Task EditProfile(SiteConfiguration previous)
        {
            // Needs a server and loaded groups and nodes. Otherwise the click does nothing.
            if (closing || operating || server == null || owner.meshcentral?.meshes == null || owner.meshcentral.nodes == null) return;
            using (var dialog = new BacnetSiteForm(server, owner.meshcentral.meshes.Values.ToArray(), owner.meshcentral.nodes.Values.Where(n => n.agentid != -1).ToArray(), previous, owner.meshcentral.GetBacnetInterfacesAsync))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // operating is set only after the dialog closes with OK, so a cancelled dialog
                // changes nothing.
                operating = true; UpdateRows();
                try
                {
                    // An active profile is disconnected before it is edited or deleted.
                    if (previous != null && IsActive(previous)) await Disconnect();
                    if (dialog.DeleteRequested) BacnetSiteStore.DeleteProfile(previous);
                    else BacnetSiteStore.SaveProfile(dialog.Configuration);
                    // The reload runs only after a successful save or delete. Errors go to the
                    // message box below and skip it.
                    RefreshBuildings();
                }
                catch (Exception ex) { MessageBox.Show(this, BacnetUiText.UserMessage(ex.Message), "BACnet profile", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                finally { operating = false; await RefreshHealth(); }
            }
        }

        /// <summary>
        /// Readable names for support states. Any other state uses its enum name.
        /// </summary>
        private static string StateName(SupportState state) { return state == SupportState.NotInstalled ? "Not installed" : state == SupportState.NeedsRepair ? "Needs repair" : state == SupportState.NeedsUpgrade ? "Needs update" : state == SupportState.ServiceStopped ? "Service stopped" : state.ToString(); }

        /// <summary>
        /// Runs the installer and then refreshes status. busy is held meanwhile, so health
        /// refreshes are skipped and the install button is disabled.
        /// </summary>
        private async Task Install()
        {
            if (busy || operating) return;
            busy = true; UpdateRows();
            try { await BacnetSupportSetup.InstallAsync(); }
            catch (Exception ex) { if (!disposed) MessageBox.Show(this, "BACnet support installation did not complete.\r\n" + ex.Message, "BACnet support", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { busy = false; if (!disposed) await RefreshHealth(); }
        }

        /// <summary>
        /// Builds the profile menu. Each filter item keeps its value in Tag so Opening can tick the
        /// current choice.
        /// </summary>
        private void ConfigureMenu()
        {
            var addProfile = new ToolStripMenuItem("Add BACnet...", null, async (s, e) => await EditProfile(null));
            // Clears every cached probe result so all visible transports are probed again.
            var refreshProfiles = new ToolStripMenuItem("Refresh connections", null, async (s, e) => { capabilities.Clear(); RefreshBuildings(); await RefreshHealth(); });
            // Calls RefreshWebProfiles directly, without the 60-second throttle of
            // RequestWebProfileSync.
            var refreshWeb = new ToolStripMenuItem("Refresh web profiles", null, async (s, e) => await RefreshWebProfiles());
            var sources = new ToolStripMenuItem("Show profiles");
            foreach (var value in new[] { "All", "Web", "Local" })
            {
                var choice = value;
                sources.DropDownItems.Add(new ToolStripMenuItem(value + " profiles", null, (s, e) => SetProfileSource(choice)) { Tag = value });
            }
            var states = new ToolStripMenuItem("Connection state");
            foreach (var value in new[] { "All", "Active", "Connecting", "Failed" })
            {
                var choice = value;
                states.DropDownItems.Add(new ToolStripMenuItem(value == "All" ? "All states" : value, null, (s, e) => SetConnectionFilter(choice)) { Tag = value });
            }
            var backup = new ToolStripMenuItem("Back up all profiles...", null, async (s, e) => await BackupProfiles());
            var restore = new ToolStripMenuItem("Import / restore profiles...", null, async (s, e) => await ImportProfiles());
            profileMenu.Items.AddRange(new ToolStripItem[] { addProfile, refreshProfiles, refreshWeb, sources, states, new ToolStripSeparator(), backup, restore, new ToolStripSeparator(), new ToolStripMenuItem("How BACnet works...", null, (s, e) => ShowHelp()) });
            // The enabled and checked states are set from the current flags and filters each time
            // the menu opens.
            profileMenu.Opening += (s, e) =>
            {
                addProfile.Enabled = add.Enabled;
                refreshProfiles.Enabled = !busy && !operating && !closing;
                refreshWeb.Enabled = !synchronizing && !operating && !closing && server != null;
                foreach (ToolStripMenuItem item in sources.DropDownItems) item.Checked = (string)item.Tag == sourceFilter;
                foreach (ToolStripMenuItem item in states.DropDownItems) item.Checked = (string)item.Tag == stateFilter;
                // Enabled only when savedProfiles has at least one entry.
                backup.Enabled = !operating && !closing && server != null && savedProfiles.Count > 0;
                restore.Enabled = !operating && !closing && server != null;
            };
        }

        /// <summary>
        /// Writes the stored profiles for the current server to a JSON file the user picks. It uses
        /// the full store list, so shared profiles hidden from the list are included.
        /// </summary>
        private async Task BackupProfiles()
        {
            if (server == null || closing || operating) return;
            using (var dialog = new SaveFileDialog
            {
                Title = "Back up BACnet profiles",
                FileName = "elneNia-BACnet-profiles.json",
                DefaultExt = "json",
                Filter = "BACnet profiles (*.json)|*.json",
                OverwritePrompt = true,
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var saved = BacnetSiteStore.List(server);
                    // The file is written on a pool thread. Errors come back to this method and
                    // are shown unless the panel is closing.
                    await Task.Run(() => BacnetProfileArchive.Write(dialog.FileName, saved));
                }
                catch (Exception ex) { if (!disposed && !closing) MessageBox.Show(this, BacnetUiText.UserMessage(ex.Message), "BACnet backup", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        /// <summary>
        /// Reads a backup, plans the changes against the stored profiles, confirms them with the
        /// user and applies them. An active profile among the changes is disconnected first, which
        /// needs this window's lease.
        /// </summary>
        private async Task ImportProfiles()
        {
            if (server == null || closing || operating) return;
            using (var dialog = new OpenFileDialog
            {
                Title = "Import / restore BACnet profiles",
                Filter = "BACnet profiles (*.json)|*.json",
                CheckFileExists = true,
                Multiselect = false,
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var authority = server;
                    // Read on a pool thread. The server is compared afterwards because the user
                    // may sign in elsewhere during the read.
                    var incoming = await Task.Run(() => BacnetProfileArchive.Read(dialog.FileName));
                    if (server != authority || closing) return;
                    // The plan gives added, updated and unchanged counts. An empty change list
                    // ends with an information message.
                    var plan = BacnetProfileArchive.Plan(server, incoming, BacnetSiteStore.List(server));
                    if (plan.Changes.Count == 0)
                    {
                        MessageBox.Show(this, "No changes needed. All profiles in this backup are already saved.", "BACnet import", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    await ServiceCommand("GetStatus");
                    // Checked before the prompt so the user is told the import will disconnect. It
                    // is checked again after the prompt, because the session may change while the
                    // dialog is open.
                    var activeChange = plan.Changes.Any(IsActive);
                    if (activeChange && lease == null) throw new InvalidOperationException("Disconnect the active connection in its Router window before updating that profile.");
                    var message = plan.Added + " new, " + plan.Updated + " updated, " + plan.Unchanged + " unchanged.\r\n\r\n"
                        + "Other saved profiles will be kept. You still need access to the selected agents."
                        + (activeChange ? "\r\n\r\nUpdating the active profile will disconnect it." : "");
                    if (MessageBox.Show(this, message, "Import BACnet profiles", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                    // The import is dropped if the user switched server while the confirmation was
                    // open.
                    if (server != plan.Server || closing) return;
                    operating = true; UpdateRows();
                    try
                    {
                        // Status is fetched again under operating, so the active check uses the
                        // newest session.
                        await ServiceCommand("GetStatus");
                        if (plan.Changes.Any(IsActive))
                        {
                            if (lease == null) throw new InvalidOperationException("Disconnect the active connection before updating that profile.");
                            await Disconnect();
                        }
                        // Applied on a pool thread, then the list is reloaded.
                        await Task.Run(() => BacnetProfileArchive.Apply(plan));
                        RefreshBuildings();
                    }
                    finally { operating = false; await RefreshHealth(); }
                }
                catch (Exception ex) { if (!disposed) MessageBox.Show(this, BacnetUiText.UserMessage(ex.Message), "BACnet import", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        private string DetailsText(SiteConfiguration site)
        {
            Capability capability; capabilities.TryGetValue(TransportKey(site), out capability);
            // The profile name falls back to the group name. The site network line appears only
            // for Direct LAN profiles, with 0 shown as automatic.
            var text = "Profile: " + (site.Name ?? GroupName(site)) + "\r\nGroup: " + GroupName(site) + "\r\nAgent: " + (Node(site)?.name ?? "Unavailable")
                + "\r\nConnection: " + site.EndpointDescription
                + (site.IsDirectLan ? "\r\nSite network: " + (site.SiteNetworkNumber != 0 ? site.SiteNetworkNumber.ToString() : "Automatic (discover or temporary)") : "")
                + "\r\nConnection capability: " + (capability?.Code ?? "Not checked")
                + "\r\n\r\nSupport: " + support?.State + "\r\n" + BacnetUiText.UserMessage(support?.Detail)
                + "\r\nService: " + support?.ServiceVersion + "\r\nIPC: " + support?.ProtocolVersion + " / session: " + support?.SessionProtocol + " / profiles: " + support?.ProfileProtocol
                + "\r\nAdapter: " + support?.AdapterName + "\r\nIPv4: " + support?.AdapterIp + "/30\r\nLocal network: " + support?.LocalNetwork + "\r\nService session: " + support?.SessionState + "\r\n" + BacnetUiText.UserMessage(support?.SessionDetail);
            // Conflict details are shown for the active profile, or for any profile while the
            // session is faulted.
            if (IsActive(site) || support?.SessionState == "Faulted")
            {
                if (support.NetworkConflictCount > 0)
                {
                    var conflicts = support.NetworkConflicts ?? new BacnetNetworkConflict[0];
                    text += "\r\n\r\nDevices with BACnet link-number conflicts (" + support.NetworkConflictCount + ")\r\n"
                        + "Verified devices remain available in YABE/KMC discovery and engineering traffic.\r\n";
                    foreach (var conflict in conflicts)
                        text += conflict.IpAddress + ":" + conflict.Port + " | Device "
                            + (conflict.DeviceInstances != null && conflict.DeviceInstances.Length > 0 ? string.Join(", ", conflict.DeviceInstances) : "identity not received yet")
                            + " | Reports " + conflict.ReportedNetwork + " | " + (site.IsDirectLan ? "Configured site" : "BBMD") + " network " + conflict.ExpectedNetwork + "\r\n";
                    text += "Reason: inconsistent identification of the same BACnet/IP link. Legitimate downstream networks may have different numbers. Review the intended topology before changing controller network numbers.\r\n";
                    // The service may send fewer conflict entries than its count. The shortfall is
                    // shown to the user.
                    if (conflicts.Length < support.NetworkConflictCount) text += "Showing " + conflicts.Length + " of " + support.NetworkConflictCount + " conflicts in this bounded status reply.\r\n";
                }
            }
            // Session details follow for the active profile. While the session is faulted, other
            // profiles get them labelled as the last connection.
            if (IsActive(site) || support?.SessionState == "Faulted")
                text += (IsActive(site) ? "\r\nSession: " : "\r\nLast connection: ")
                    + support.SessionState + "\r\n" + BacnetUiText.UserMessage(support.SessionDetail) + "\r\nRemote network: "
                    + support.SiteNetwork + (support.TemporarySiteNetwork ? " (temporary session number)" : "") + "\r\nRoutes: " + string.Join(", ", support.Routes ?? new int[0])
                    + "\r\n\r\n" + string.Join("\r\n", support.Warnings ?? new string[0]) + "\r\n" + string.Join("\r\n", support.NetworkReports ?? new string[0])
                    + "\r\nVerified peers: " + string.Join(", ", support.VerifiedPeers ?? new string[0])
                    + "\r\n\r\n" + string.Join("\r\n", support.Diagnostics ?? new string[0]);
            else text += "\r\n\r\nThis profile is not connected.";
            return text;
        }

        /// <summary>
        /// Shows details for a profile, reusing one window. The window's refresh callback fetches
        /// status and rebuilds the text for whichever profile detailsSite holds at that time.
        /// </summary>
        private void ShowDetails(SiteConfiguration site)
        {
            detailsSite = site;
            if (details == null || details.IsDisposed)
            {
                details = new BacnetDetailsForm(async () => { await ServiceCommand("GetStatus"); return DetailsText(detailsSite); });
                // Clearing the field lets the next ShowDetails create a new window.
                details.FormClosed += (s, e) => details = null;
                details.SetSnapshot(DetailsText(site));
                // Shown non-modal and owned by the form that contains this panel.
                details.Show(FindForm());
            }
            else { details.SetSnapshot(DetailsText(site)); details.Activate(); }
        }

        /// <summary>
        /// Modal help dialog. It receives the current status and can start the install.
        /// </summary>
        private void ShowHelp()
        {
            using (var help = new BacnetHelpForm(support, async () => await Install()))
                help.ShowDialog(this);
        }

        /// <summary>
        /// When disposing, releases the timers, the details window, the menu, the tooltips and the
        /// empty label.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // This is set first so that async continuations still pending see it and stop
                // touching controls.
                disposed = true;
                timer.Stop(); timer.Dispose();
                countdownTimer.Stop(); countdownTimer.Dispose();
                if (details != null) details.Dispose();
                profileMenu.Dispose();
                tips.Dispose();
                empty.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Cached probe outcome. Code is the agent's reply code, VersionMismatch or exception text,
        /// and Checked is the UTC time of the probe.
        /// </summary>
        private sealed class Capability { public string Code; public DateTime Checked; }
    }
}
