/*
 * Builds the dialogs for BACnet remote access and parses agent network interfaces. BacnetSiteForm
 * collects a site profile: group, agent, connection mode, address, UDP port, subnet prefix and
 * network number. In direct-LAN mode it may fill the address box asynchronously through the
 * getInterfaces callback. Save builds and validates a SiteConfiguration, and Delete sets
 * DeleteRequested. An epoch counter and a filling flag are shared by the form's lambdas so that
 * stale loads are dropped and programmatic fills do not overwrite the prefix. BacnetHelpForm shows
 * setup steps and runs an install callback, and BacnetAgentInterface.Parse turns a netif
 * dictionary into a filtered, sorted list of private IPv4 interfaces.
 */
using ElneNia.Bacnet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MeshCentralRouter
{
    /// <summary>
    /// Modal editor for one saved BACnet site profile; the caller reads Configuration or
    /// DeleteRequested after it closes with OK.
    /// </summary>
    internal sealed class BacnetSiteForm : Form
    {
        /// <summary>
        /// Set only by the Save handler; it stays null after Cancel or Delete unless Save was
        /// pressed first.
        /// </summary>
        public SiteConfiguration Configuration { get; private set; }
        /// <summary>
        /// Delete and Save both close with DialogResult.OK, so callers must check this flag to tell
        /// them apart.
        /// </summary>
        public bool DeleteRequested { get; private set; }

        /// <summary>
        /// Without an interface callback, the address and prefix can only be entered by hand.
        /// </summary>
        public BacnetSiteForm(string server, MeshClass[] groups, NodeClass[] nodes, SiteConfiguration previous) : this(server, groups, nodes, previous, null) { }

        /// <summary>
        /// A null previous means a new profile. getInterfaces receives the selected agent's nodeid
        /// and returns the interfaces to list.
        /// </summary>
        public BacnetSiteForm(string server, MeshClass[] groups, NodeClass[] nodes, SiteConfiguration previous, Func<string, Task<BacnetAgentInterface[]>> getInterfaces)
        {
            Text = previous == null ? "Add BACnet" : "Edit BACnet";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new System.Drawing.Size(580, 590);
            BackColor = ElneNiaBranding.SurfaceColor;
            // Rows 0-7 hold label/control pairs, row 8 is the stretching help text, and row 9
            // holds the buttons.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new System.Windows.Forms.Padding(14), ColumnCount = 2, RowCount = 10 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 135));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (var i = 0; i < 8; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 39));
            // Row 4 is taller because it stacks the address combo above the inventory note.
            layout.RowStyles[4].Height = 65;
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            var name = new TextBox { Dock = DockStyle.Fill, MaxLength = 120, Text = previous?.Name ?? "" };
            var group = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "name" };
            var relay = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "name" };
            // The DropDown style keeps the box editable, so a typed address works whether or not
            // interfaces are listed.
            var ip = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDown, DisplayMember = "DisplayName", Text = previous?.BbmdIp ?? "", AccessibleName = "Agent interface or manual IPv4 address", DropDownWidth = 540 };
            var inventory = new Label { Dock = DockStyle.Fill, ForeColor = ElneNiaBranding.MutedColor, AutoEllipsis = true, Text = "Enter the address manually if no interfaces are reported." };
            var manual = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            manual.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            manual.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
            manual.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            manual.Controls.Add(ip, 0, 0);
            manual.Controls.Add(inventory, 0, 1);
            var port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = previous?.BbmdPort ?? 47808, Width = 100 };
            var mode = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            mode.Items.AddRange(new object[] { "Existing BBMD", "Direct site LAN" });
            // Index 0 is Existing BBMD and index 1 is Direct site LAN; new profiles start in
            // direct mode.
            mode.SelectedIndex = previous != null && !previous.IsDirectLan ? 0 : 1;
            // Prefix and network number are restored only from direct-LAN profiles; otherwise they
            // default to /24 and network 1.
            var prefix = new NumericUpDown { Minimum = 8, Maximum = 30, Value = previous != null && previous.IsDirectLan ? previous.SubnetPrefixLength : 24, Width = 100 };
            var network = new NumericUpDown { Minimum = 1, Maximum = 65534, Value = previous != null && previous.IsDirectLan && previous.SiteNetworkNumber > 0 ? previous.SiteNetworkNumber : 1, Width = 90 };
            // A saved network number of 0 means automatic, so the box starts checked for new, BBMD
            // or automatic profiles.
            var automaticNetwork = new CheckBox { Text = "Automatic", AutoSize = true, Checked = previous == null || !previous.IsDirectLan || previous.SiteNetworkNumber == 0 };
            var networkRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new System.Windows.Forms.Padding(0) };
            networkRow.Controls.Add(automaticNetwork); networkRow.Controls.Add(network);
            var labels = new[] { "Profile name", "Group", "Agent", "Connection", "BBMD IPv4 address", "UDP port", "Subnet prefix (/)", "Site network number" };
            var controls = new Control[] { name, group, relay, mode, manual, port, prefix, networkRow };
            for (var i = 0; i < labels.Length; i++) { layout.Controls.Add(new Label { Text = labels[i], Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, i); layout.Controls.Add(controls[i], 1, i); }
            var help = new Label { Dock = DockStyle.Fill, ForeColor = ElneNiaBranding.MutedColor }; layout.Controls.Add(help, 0, 8); layout.SetColumnSpan(help, 2);
            // Each load takes a new epoch and applies its result only if no newer load or close
            // happened meanwhile. fillingInterfaces stops the prefix-sync handler while items
            // change in code.
            var inventoryEpoch = 0; var fillingInterfaces = false;
            Func<string> addressText = () => ip.SelectedItem is BacnetAgentInterface item && ip.Text == item.DisplayName ? item.Address : ip.Text.Trim();
            Func<Task> loadInterfaces = async () =>
            {
                // The agent, the typed text and the prefix are captured before the await, so that
                // changes made during the request can be detected afterwards.
                var epoch = ++inventoryEpoch;
                var selected = relay.SelectedItem as NodeClass;
                var typed = addressText();
                var savedPrefix = prefix.Value;
                // Clearing the items would also clear the text, so the typed address is put back
                // under the filling flag.
                fillingInterfaces = true; ip.Items.Clear(); ip.Text = typed; fillingInterfaces = false;
                if (mode.SelectedIndex != 1) { inventory.Text = "Enter the address of an existing BBMD accepting Foreign Device Registration."; return; }
                // Shared profiles and agents without a callback get no inventory, only manual
                // entry.
                if (getInterfaces == null || selected == null || previous?.SharedProfileId != null)
                {
                    inventory.Text = "No interface inventory available. Enter the agent LAN IP and prefix manually.";
                    return;
                }
                inventory.Text = "Loading interfaces reported to MeshCentral...";
                try
                {
                    BacnetAgentInterface[] values = await getInterfaces(selected.nodeid);
                    // The result is dropped if the form is gone, a newer load started, the mode
                    // switched to BBMD, or another agent was chosen during the await.
                    if (IsDisposed || Disposing || epoch != inventoryEpoch || mode.SelectedIndex != 1 || relay.SelectedItem != selected) return;
                    var current = addressText();
                    // This is true only if the user did not edit the address while the request was
                    // pending.
                    var typingUnchanged = current == typed;
                    fillingInterfaces = true;
                    ip.Items.AddRange(values ?? new BacnetAgentInterface[0]);
                    // A reported interface whose address equals the current text is selected.
                    // Because fillingInterfaces is still true here, the prefix is left as it is.
                    var matching = ip.Items.Cast<BacnetAgentInterface>().FirstOrDefault(item => item.Address == current);
                    // Only when the box was empty and untouched and exactly one interface came
                    // back is it auto-selected. Its prefix is copied only if the user did not
                    // change the prefix during the load.
                    if (matching != null) ip.SelectedItem = matching;
                    else if (typingUnchanged && current.Length == 0 && ip.Items.Count == 1) { ip.SelectedIndex = 0; if (prefix.Value == savedPrefix) prefix.Value = ((BacnetAgentInterface)ip.SelectedItem).Prefix; }
                    else ip.Text = current;
                    fillingInterfaces = false;
                    inventory.Text = ip.Items.Count == 0 ? "No usable interfaces reported. Enter the agent LAN IP and prefix manually." : "Reported inventory may be stale; the agent validates the interface when connecting.";
                }
                catch (Exception)
                {
                    // A failure is reported only for the latest load; an older, superseded load
                    // fails silently.
                    if (!IsDisposed && !Disposing && epoch == inventoryEpoch) { fillingInterfaces = false; inventory.Text = "Interface inventory unavailable for this agent/account. Enter IP and prefix manually."; }
                }
            };
            ip.SelectedIndexChanged += (s, e) =>
            {
                if (!fillingInterfaces && mode.SelectedIndex == 1 && ip.SelectedItem is BacnetAgentInterface value) prefix.Value = value.Prefix;
            };
            relay.SelectedIndexChanged += async (s, e) =>
            {
                // Selections made while building the form fire before the handle exists; the Shown
                // handler does the first load instead.
                if (!IsHandleCreated) return;
                // A different agent has different interfaces, so the old address is cleared and
                // the prefix is reset to 24 before reloading.
                if (mode.SelectedIndex == 1) { fillingInterfaces = true; ip.Items.Clear(); ip.Text = ""; prefix.Value = 24; fillingInterfaces = false; }
                await loadInterfaces();
            };
            Shown += async (s, e) => await loadInterfaces();
            // Bumping the epoch makes any pending load discard its result after the form closes.
            FormClosed += (s, e) => inventoryEpoch++;
            Action updateMode = () =>
            {
                var direct = mode.SelectedIndex == 1;
                ((Label)layout.GetControlFromPosition(0, 4)).Text = direct ? "Agent LAN IPv4" : "BBMD IPv4 address";
                // The manual network number is hidden while Automatic is checked, and prefix and
                // network controls are editable only in direct mode.
                prefix.Enabled = automaticNetwork.Enabled = direct; network.Enabled = direct && !automaticNetwork.Checked; network.Visible = !automaticNetwork.Checked;
                help.Text = direct ? "Automatic discovers the link number or uses a temporary session number. Uncheck Automatic for a network override.\r\n\r\nDirect LAN needs the selected UDP port (usually 47808) free on the AGENT machine. TotalControl/KMC, a Niagara BACnet driver or another BACnet application using that port can block it. Use Existing BBMD with a BBMD that accepts Foreign Device Registration in that case; an ordinary BACnet client is not a BBMD. Tools on a separate technician PC are unaffected."
                    : "Enable Foreign Device Registration on the site BBMD and allow registrations from this agent. Existing BBMD uses a separate temporary agent port, so it can coexist with the BBMD on the same machine. Saving an active connection disconnects it first.";
            };
            automaticNetwork.CheckedChanged += (s, e) => updateMode();
            // The inventory reloads after a mode switch. Switching to BBMD only clears the list
            // and sets the hint.
            mode.SelectedIndexChanged += async (s, e) => { updateMode(); if (IsHandleCreated) await loadInterfaces(); };
            // Run once so the labels and help text match the initial mode before the form is
            // shown.
            updateMode();
            // Lists the chosen group's agents by name, reselects the previous profile's agent if
            // present, or else picks the first one.
            group.SelectedIndexChanged += (s, e) =>
            {
                var selected = group.SelectedItem as MeshClass;
                relay.Items.Clear();
                if (selected != null) relay.Items.AddRange(nodes.Where(n => n.meshid == selected.meshid).OrderBy(n => n.name).ToArray());
                foreach (NodeClass node in relay.Items) if (node.nodeid == previous?.MeshNodeId) relay.SelectedItem = node;
                if (relay.SelectedIndex < 0 && relay.Items.Count > 0) relay.SelectedIndex = 0;
            };
            // Only groups that contain at least one node are offered. The handler above is
            // attached first, so selecting a group here also fills the agent list.
            group.Items.AddRange(groups.Where(g => nodes.Any(n => n.meshid == g.meshid)).OrderBy(g => g.name).ToArray());
            foreach (MeshClass gr in group.Items) if (gr.meshid == previous?.BuildingId) group.SelectedItem = gr;
            // On edit, a previous group that is no longer present leaves nothing selected, and
            // Save then rejects the form.
            if (previous == null && group.Items.Count > 0) group.SelectedIndex = 0;
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            var save = BacnetProfileRow.Button("Save");
            var cancel = BacnetProfileRow.Button("Cancel");
            cancel.DialogResult = DialogResult.Cancel;
            // Right-to-left flow puts Cancel at the far right, then Save, and Delete after them.
            actions.Controls.Add(cancel); actions.Controls.Add(save);
            if (previous != null)
            {
                var delete = BacnetProfileRow.Button("Delete");
                actions.Controls.Add(delete);
                delete.Click += (s, e) =>
                {
                    if (MessageBox.Show(this, "Delete this saved BACnet profile? Its active connection, if any, will be disconnected.", "Delete BACnet profile", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                    {
                        // Setting DialogResult closes the modal form without building a
                        // Configuration.
                        DeleteRequested = true; DialogResult = DialogResult.OK;
                    }
                };
            }
            layout.Controls.Add(actions, 0, 9); layout.SetColumnSpan(actions, 2);
            Controls.Add(layout); AcceptButton = save; CancelButton = cancel;
            save.Click += (s, e) =>
            {
                try
                {
                    var selectedGroup = group.SelectedItem as MeshClass;
                    var selectedNode = relay.SelectedItem as NodeClass;
                    // Rejects a missing selection or an agent that does not belong to the chosen
                    // group.
                    if (selectedGroup == null || selectedNode == null || selectedNode.meshid != selectedGroup.meshid) throw new ArgumentException("Select a group and agent you have access to.");
                    // Editing keeps the existing ProfileId; a new profile gets a 32-hex-digit
                    // GUID. An empty name falls back to the group name. BBMD mode stores prefix 0,
                    // and BBMD or Automatic stores network 0.
                    Configuration = new SiteConfiguration
                    {
                        ProfileId = previous?.ProfileId ?? Guid.NewGuid().ToString("N"),
                        Name = string.IsNullOrWhiteSpace(name.Text) ? selectedGroup.name : name.Text.Trim(),
                        Server = server, BuildingId = selectedGroup.meshid, MeshNodeId = selectedNode.nodeid, Enabled = true, BbmdIp = addressText(), BbmdPort = (int)port.Value,
                        ConnectionMode = mode.SelectedIndex == 1 ? "direct" : "bbmd", SubnetPrefixLength = mode.SelectedIndex == 1 ? (int)prefix.Value : 0,
                        SiteNetworkNumber = mode.SelectedIndex == 1 && !automaticNetwork.Checked ? (int)network.Value : 0,
                    };
                    // If Validate throws, the catch below shows the message and the dialog stays
                    // open for correction.
                    Configuration.Validate();
                    DialogResult = DialogResult.OK;
                }
                catch (Exception ex) { MessageBox.Show(this, BacnetUiText.UserMessage(ex.Message), "BACnet setup", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            // Shared profiles are read-only here: every input is disabled and Save is hidden, but
            // Delete stays available.
            if (previous?.SharedProfileId != null)
            {
                Text = "Shared BACnet profile";
                foreach (Control control in controls) control.Enabled = false;
                help.Text = "These settings are managed on the device's BACnet page in MeshCentral. Open the profile there again to update this saved copy. Delete removes only the copy on this PC.";
                save.Visible = false;
                cancel.Text = "Close";
                AcceptButton = cancel;
            }
        }
    }

    /// <summary>
    /// Instructions dialog with a link that runs the install callback and a Close button.
    /// </summary>
    internal sealed class BacnetHelpForm : Form
    {
        public BacnetHelpForm(ElneNia.Bacnet.Status support, Func<Task> install)
        {
            Text = "About BACnet remote access"; StartPosition = FormStartPosition.CenterParent; ClientSize = new System.Drawing.Size(510, 430); MinimumSize = new System.Drawing.Size(480, 440); BackColor = ElneNiaBranding.SurfaceColor;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new System.Windows.Forms.Padding(18), ColumnCount = 1, RowCount = 3 };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "Connect your BACnet tools using a saved elneNia connection.\r\n\r\n1. Install BACnet Support on this PC. It includes the local elneNia BACnet adapter. Windows may ask for administrator approval during installation.\r\n\r\n2. Add a connection: choose a group and agent. Use an existing BBMD that accepts Foreign Device Registration, or Direct site LAN with the agent's LAN IP, subnet prefix, UDP port and site BACnet network number.\r\n\r\n3. Connect and wait for Ready. In KMC, YABE or another BACnet/IP tool, select the elneNia BACnet adapter/IP, then run discovery. Configure that adapter once; it is reused for every connection.\r\n\r\nRun Who-Is/discovery again at any time to find newly added controllers. Refresh on a profile only checks connection status.\r\n\r\nSave multiple profiles for the same agent, with one active connection at a time. No VPN, bridge or remote adapter is required."
            }, 0, 0);
            // A null support status counts as not ready, so the link offers installation.
            var setup = new LinkLabel { Text = support?.State == SupportState.Ready ? "BACnet Support is installed - repair / update" : "Install / download BACnet Support", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, LinkColor = ElneNiaBranding.AccentColor };
            setup.LinkClicked += async (s, e) =>
            {
                setup.Enabled = false;
                // The link is disabled during the install so it cannot run twice at once, and it
                // is re-enabled only if the form still exists.
                try { await install(); } finally { if (!IsDisposed) setup.Enabled = true; }
            };
            layout.Controls.Add(setup, 0, 1);
            // Close returns OK and also serves as the Escape key target through CancelButton.
            var close = BacnetProfileRow.Button("Close"); close.DialogResult = DialogResult.OK; close.Anchor = AnchorStyles.Right;
            layout.Controls.Add(close, 0, 2);
            Controls.Add(layout); CancelButton = close;
        }
    }

    /// <summary>A usable private address reported by the selected agent.</summary>
    public sealed class BacnetAgentInterface
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public int Prefix { get; set; }
        /// <summary>
        /// The address combo shows this text, and addressText matches against it to recover
        /// Address.
        /// </summary>
        public string DisplayName { get { return Name + " - " + Address + "/" + Prefix.ToString(); } }
        public override string ToString() { return DisplayName; }

        /// <summary>
        /// Returns null when the key is missing or its value is not a string.
        /// </summary>
        private static string Value(System.Collections.Generic.IDictionary<string, object> row, string key) { object value; return row.TryGetValue(key, out value) ? value as string : null; }
        /// <summary>
        /// Never returns null; a null or unrecognized response yields an empty array.
        /// </summary>
        public static BacnetAgentInterface[] Parse(System.Collections.Generic.IDictionary<string, object> response)
        {
            var result = new System.Collections.Generic.List<BacnetAgentInterface>();
            if (response == null) return result.ToArray();
            object netif2;
            // netif2 is preferred over netif. If neither is a dictionary, nothing is listed.
            var v2 = response.TryGetValue("netif2", out netif2) ? netif2 as System.Collections.Generic.IDictionary<string, object> : null;
            object netif;
            var v1 = response.TryGetValue("netif", out netif) ? netif as System.Collections.Generic.IDictionary<string, object> : null;
            // At most 128 adapter entries are read, and at most 32 records from each.
            foreach (System.Collections.Generic.KeyValuePair<string, object> item in (v2 ?? v1 ?? new System.Collections.Generic.Dictionary<string, object>()).Take(128))
            {
                // An adapter value may be a list of records or a single record dictionary. Strings
                // are skipped even though they are enumerable.
                System.Collections.IEnumerable records = item.Value as System.Collections.IEnumerable;
                var one = item.Value as System.Collections.Generic.IDictionary<string, object>;
                if (one != null) records = new object[] { one };
                if (records == null || item.Value is string) continue;
                foreach (object raw in records.Cast<object>().Take(32))
                {
                    var row = raw as System.Collections.Generic.IDictionary<string, object>; if (row == null) continue;
                    // Records flagged internal are skipped.
                    object internalAdapter; if (row.TryGetValue("internal", out internalAdapter) && internalAdapter is bool && (bool)internalAdapter) continue;
                    // Both the address/netmask keys and the v4addr/v4mask keys are accepted.
                    var rawAddress = Value(row, "address") ?? Value(row, "v4addr");
                    var rawMask = Value(row, "netmask") ?? Value(row, "v4mask");
                    IPAddress address, mask;
                    // Only private IPv4 addresses, as judged by SiteConfiguration.IsPrivate, with
                    // an IPv4 mask are kept.
                    if (!IPAddress.TryParse(rawAddress, out address) || address.AddressFamily != AddressFamily.InterNetwork || !SiteConfiguration.IsPrivate(address) ||
                        !IPAddress.TryParse(rawMask, out mask) || mask.AddressFamily != AddressFamily.InterNetwork) continue;
                    var prefix = 0; var lower = false; var contiguous = true;
                    foreach (var b in mask.GetAddressBytes()) for (var i = 7; i >= 0; i--) { if ((b & (1 << i)) == 0) lower = true; else if (lower) contiguous = false; else prefix++; }
                    // The accepted range 8-30 matches the prefix control's limits.
                    if (!contiguous || prefix < 8 || prefix > 30) continue;
                    var ipBytes = address.GetAddressBytes(); var maskBytes = mask.GetAddressBytes();
                    if (ipBytes.Select((b, i) => (b & ~maskBytes[i]) == 0).All(v => v) || ipBytes.Select((b, i) => (b | maskBytes[i]) == 255).All(v => v)) continue;
                    var name = Value(row, "name") ?? item.Key;
                    // Control characters are stripped and the name is capped at 96 characters. The
                    // adapter key is used when there is no name field.
                    name = new string(name.Where(c => !char.IsControl(c)).Take(96).ToArray());
                    var canonical = address.ToString();
                    // A duplicate with the same name, address and prefix is listed once.
                    if (result.Any(x => x.Name == name && x.Address == canonical && x.Prefix == prefix)) continue;
                    // Collection stops once 128 interfaces have been gathered.
                    result.Add(new BacnetAgentInterface { Name = name, Address = canonical, Prefix = prefix }); if (result.Count >= 128) return result.ToArray();
                }
            }
            // Results are ordered by name ignoring case, then by address text.
            return result.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Address, StringComparer.Ordinal).ToArray();
        }
    }
}
