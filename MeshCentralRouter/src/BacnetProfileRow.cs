/*
 * Displays saved BACnet site profiles as a virtualized, scrollable list of fixed-height rows. The
 * list panel keeps only enough row controls to cover the viewport plus a margin, and reuses them
 * whenever the user scrolls, resizes or supplies new items. CreateRow is called once for each new
 * row control and PaintRow each time a row is placed; RealizeRows does nothing until both are set.
 * Each row shows a profile's name, relay agent, state and endpoint, with the background, icon and
 * tooltips chosen by UpdateInfo, and BacnetUiText turns state strings and reason messages into
 * user-facing wording.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ElneNia.Bacnet;

namespace MeshCentralRouter
{
    internal sealed class BacnetProfileRow : UserControl
    {
        /// <summary>
        /// The row's four buttons get this style, but PlaceButton then turns AutoSize off and
        /// forces them to 75x23.
        /// </summary>
        internal static Button Button(string text)
        {
            return new Button { Text = text, AutoSize = true, MinimumSize = new Size(74, 23), FlatStyle = FlatStyle.Standard, ForeColor = ElneNiaBranding.TextColor, Margin = new Padding(3), UseVisualStyleBackColor = true };
        }
        public readonly Button Connect = Button("Connect");
        public readonly Button Edit = Button("Edit");
        public readonly Button RefreshButton = Button("Refresh");
        public readonly Button Details = Button("Details");
        /// <summary>
        /// Not readonly, because BacnetProfileList reassigns it when a pooled row is reused for
        /// another item, so UpdateInfo always reads the current profile.
        /// </summary>
        public SiteConfiguration Configuration;
        private readonly Label title = new Label { AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        private readonly Label status = new Label { AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        /// <summary>
        /// Kept in a field so Dispose can release the bold font the constructor creates.
        /// </summary>
        private readonly Font titleFont;
        private readonly PictureBox icon = new PictureBox { SizeMode = PictureBoxSizeMode.CenterImage };
        private readonly ImageList icons = new ImageList { ImageSize = new Size(48, 48) };
        private readonly ToolTip tips = new ToolTip();

        public BacnetProfileRow(SiteConfiguration site)
        {
            Configuration = site;
            Size = new Size(490, 55);
            BackColor = SystemColors.ControlLight;
            BorderStyle = BorderStyle.Fixed3D;
            Margin = Padding.Empty;
            titleFont = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold);
            title.Font = titleFont;
            title.ForeColor = ElneNiaBranding.TextColor;
            status.BackColor = icon.BackColor = Color.Transparent;
            title.BackColor = Color.Transparent;
            ElneNiaDeviceIcons.ApplyActive(icons);
            icon.SetBounds(5, 0, 50, 50);
            // Labels start right of the 50-pixel icon and end at ClientSize.Width - 162. The
            // nearer button column starts at ClientSize.Width - 81 - 75, which leaves a 6-pixel
            // gap.
            title.SetBounds(60, 9, ClientSize.Width - 222, 16);
            status.SetBounds(60, 29, ClientSize.Width - 222, 16);
            PlaceButton(Connect, 3, 3);
            PlaceButton(Edit, 3, 27);
            PlaceButton(Details, 81, 3);
            PlaceButton(RefreshButton, 81, 27);
            Controls.AddRange(new Control[] { icon, title, status, Connect, Edit, Details, RefreshButton });
        }

        /// <summary>
        /// The right argument is the gap between the client's right edge and the button's right
        /// edge; right-anchoring keeps that gap when the list resizes the row.
        /// </summary>
        private void PlaceButton(Button button, int right, int top)
        {
            button.AutoSize = false;
            button.Size = new Size(75, 23);
            button.Location = new Point(ClientSize.Width - right - button.Width, top);
            button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        }

        /// <summary>
        /// The background colour follows the state, and Disconnecting shares the amber of the
        /// connecting states even though its text differs. An unknown state falls back to the
        /// default colour.
        /// </summary>
        public void UpdateInfo(string group, NodeClass node, string state, string reason, bool warning)
        {
            switch (state)
            {
                case "Ready":
                case "Connected":
                    BackColor = Color.FromArgb(225, 239, 228);
                    break;
                case "Connecting":
                case "MeshConnecting":
                case "BBMDRegistering":
                case "Discovering":
                case "Disconnecting":
                    BackColor = Color.FromArgb(248, 240, 218);
                    break;
                case "Faulted":
                case "Failed":
                    BackColor = Color.FromArgb(246, 226, 226);
                    break;
                default:
                    BackColor = SystemColors.ControlLight;
                    break;
            }
            // A blank or whitespace profile name falls back to the group name.
            string name = string.IsNullOrWhiteSpace(Configuration.Name) ? group : Configuration.Name;
            // A null node, or a node with a null name, shows as "Unavailable relay".
            string relay = (node != null ? node.name : null) ?? "Unavailable relay";
            string endpoint = Configuration.EndpointDescription;
            // For example, name "Plant" and relay "Agent1" give "Plant - Agent1", while equal
            // names appear only once.
            title.Text = name == relay ? name : name + " - " + relay;
            status.Text = BacnetUiText.ConnectionState(state) + (warning ? " (network warning)" : "") + " | " + endpoint;
            status.ForeColor = warning ? Color.FromArgb(136, 84, 0) : ElneNiaBranding.TextColor;
            // node.icon is 1-based, so icon 3 selects image 2. A null node or an icon outside
            // 1..Count selects image 7.
            int nodeIcon = node == null || node.icon < 1 || node.icon > icons.Images.Count ? 7 : node.icon - 1;
            // Each read of the image list returns a new copy, so the one it replaces is disposed.
            Image shown = icon.Image;
            icon.Image = icons.Images[nodeIcon];
            if (shown != null) shown.Dispose();
            // Source reads Local when SharedProfileId is null and Web otherwise.
            tips.SetToolTip(title, "Profile: " + name + "\r\nSource: " + (Configuration.SharedProfileId == null ? "Local" : "Web") + "\r\nAgent: " + relay + "\r\nGroup: " + group);
            // An empty or null reason adds an empty line here, because UserMessage returns "" for
            // it.
            tips.SetToolTip(status, "Connection: " + endpoint + "\r\n" + BacnetUiText.UserMessage(reason) + (warning ? "\r\nOpen Details for the BACnet network configuration warning." : ""));
        }

        /// <summary>
        /// The row owns the image list, tooltip and font; the child controls in Controls are
        /// disposed by base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The shown image is the row's own copy: it is detached, so the picture box does
                // not keep a disposed image, and disposed with the list.
                Image shown = icon.Image;
                icon.Image = null;
                if (shown != null) shown.Dispose();
                icons.Dispose();
                tips.Dispose();
                titleFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    internal static class BacnetUiText
    {
        /// <summary>
        /// Null and unrecognised states fall through to "Disconnected".
        /// </summary>
        internal static string ConnectionState(string state)
        {
            switch (state)
            {
                case "Ready":
                case "Connected":
                    return "Ready";
                case "Connecting":
                case "MeshConnecting":
                case "BBMDRegistering":
                case "Discovering":
                    return "Connecting...";
                case "Disconnecting":
                    return "Disconnecting...";
                case "Faulted":
                case "Failed":
                    return "Failed";
                default:
                    return "Disconnected";
            }
        }

        /// <summary>
        /// The phrase rules must run before the bare \bMesh\b rule, or "Mesh Agent" would become
        /// "connection Agent". For example, "Mesh relay node offline" becomes "agent offline",
        /// "Mesh server down" becomes "server down" with the captured word's case kept, and
        /// "MeshAgent" also matches because \s* allows no space.
        /// </summary>
        internal static string UserMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return "";
            }
            message = System.Text.RegularExpressions.Regex.Replace(message, @"\bbuildings\b", "connections", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            message = System.Text.RegularExpressions.Regex.Replace(message, @"\bbuilding\b", "connection", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            message = System.Text.RegularExpressions.Regex.Replace(message, @"\bMesh\s*(Agent|relay(?: node)?)\b", "agent", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            message = System.Text.RegularExpressions.Regex.Replace(message, @"\bMesh\s+(account|server)\b", "$1", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return System.Text.RegularExpressions.Regex.Replace(message, @"\bMesh\b", "connection", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
    }

    /// <summary>
    /// The scroll extent is set to item count times RowHeight, and each realized row is placed at
    /// its item's offset plus AutoScrollPosition.Y, which is zero or negative.
    /// </summary>
    internal sealed class BacnetProfileList : Panel
    {
        /// <summary>
        /// Matches the 55-pixel height of BacnetProfileRow.
        /// </summary>
        private const int RowHeight = 55;
        /// <summary>
        /// After RealizeRows, pool[i] shows items[first + i].
        /// </summary>
        private readonly System.Collections.Generic.List<BacnetProfileRow> pool = new System.Collections.Generic.List<BacnetProfileRow>();
        private System.Collections.Generic.IList<ElneNia.Bacnet.SiteConfiguration> items = new System.Collections.Generic.List<ElneNia.Bacnet.SiteConfiguration>();
        /// <summary>
        /// Setting AutoScrollPosition, bounds or Visible raises scroll and layout events that
        /// re-enter RealizeRows; while this flag is set those nested calls return at once.
        /// </summary>
        private bool arranging;
        /// <summary>
        /// Returns the live pool itself, which RealizeRows grows, shrinks and disposes from.
        /// </summary>
        public System.Collections.Generic.List<BacnetProfileRow> RealizedRows { get { return pool; } }
        public int ItemCount { get { return items.Count; } }
        /// <summary>
        /// Excludes the margin rows realized above and below the viewport. The query is evaluated
        /// lazily, each time it is enumerated.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ElneNia.Bacnet.SiteConfiguration> VisibleProfiles {
            get { return System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(pool, r => r.Visible && r.Bottom > 0 && r.Top < ClientSize.Height),
                r => r.Configuration); }
        }
        /// <summary>
        /// Raised only when a row was created, removed, shown again or switched to another profile.
        /// </summary>
        public event EventHandler ViewportChanged;
        public Action<BacnetProfileRow> CreateRow;
        public Action<BacnetProfileRow> PaintRow;

        public BacnetProfileList()
        {
            Dock = DockStyle.Fill;
            AutoScroll = true;
            BorderStyle = BorderStyle.Fixed3D;
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            AccessibleName = "BACnet connections";
            AccessibleRole = AccessibleRole.List;
            AccessibleDescription = "Use Page Up, Page Down, Control Home or Control End to browse connections.";
        }

        public void SetItems(System.Collections.Generic.IList<ElneNia.Bacnet.SiteConfiguration> values, bool resetScroll = false)
        {
            // Anchors on the profile at the top row. For example, a scroll of 130 gives index 2
            // and offset 20; if that profile is now at index 5, the new scroll is 5*55+20 = 295,
            // before clamping.
            int oldScroll = Math.Max(0, -AutoScrollPosition.Y);
            int oldIndex = oldScroll / RowHeight;
            // An empty old list, or a scroll past its end, leaves no anchor.
            string anchorProfile = oldIndex < items.Count ? items[oldIndex].ProfileId : null;
            items = values;
            if (!resetScroll && anchorProfile != null)
            {
                int found = -1;
                for (int i = 0; i < items.Count; i++) if (items[i].ProfileId == anchorProfile) { found = i; break; }
                if (found >= 0) oldScroll = found * RowHeight + oldScroll % RowHeight;
            }
            // Suppresses realization while the extent and position change, so RealizeRows runs
            // exactly once below with both values final.
            arranging = true;
            try
            {
                // The checked multiply throws OverflowException for a huge count instead of
                // wrapping to a wrong extent.
                AutoScrollMinSize = new Size(0, checked(items.Count * RowHeight));
                // Clamped to count*55 minus the viewport height, and never below zero.
                AutoScrollPosition = new Point(0, resetScroll ? 0 : Math.Min(oldScroll, Math.Max(0, items.Count * RowHeight - ClientSize.Height)));
            }
            finally { arranging = false; }
            RealizeRows();
        }

        /// <summary>
        /// Scrolls only when the row is not fully visible, bringing it to the top within the clamp.
        /// An unknown id changes nothing.
        /// </summary>
        public void ShowProfile(string profileId)
        {
            for (int i = 0; i < items.Count; i++) if (items[i].ProfileId == profileId)
            {
                int y = i * RowHeight; int current = -AutoScrollPosition.Y;
                if (y < current || y + RowHeight > current + ClientSize.Height)
                    AutoScrollPosition = new Point(0, Math.Min(y, Math.Max(0, items.Count * RowHeight - ClientSize.Height)));
                RealizeRows(); return;
            }
        }

        private void RealizeRows()
        {
            // Returns without work during another arrangement, after disposal, or before both
            // hooks are set.
            if (arranging || IsDisposed || Disposing || CreateRow == null || PaintRow == null) return;
            arranging = true;
            bool shapeChanged = false;
            SuspendLayout();
            try
            {
                // Starts one row above the first partly visible row. For example, a scroll of 130
                // gives 130/55 = 2, minus 1, so 1.
                int first = Math.Max(0, -AutoScrollPosition.Y / RowHeight - 1);
                // Visible rows rounded up plus two margin rows, capped by the items left. For
                // example, a height of 300 gives (300+54)/55 = 6, plus 2, so 8.
                int needed = Math.Min(Math.Max(0, items.Count - first), Math.Max(0, (ClientSize.Height + RowHeight - 1) / RowHeight + 2));
                for (int i = 0; i < needed; i++)
                {
                    if (i >= pool.Count)
                    {
                        var row = new BacnetProfileRow(items[first + i]);
                        row.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                        CreateRow(row);
                        pool.Add(row); Controls.Add(row); row.BringToFront(); shapeChanged = true;
                    }
                    var target = pool[i]; var value = items[first + i];
                    // Visibility or profile changes count as shape changes even when no control
                    // was added.
                    shapeChanged |= !target.Visible || target.Configuration.ProfileId != value.ProfileId;
                    target.Configuration = value;
                    // Places the row relative to the viewport. For example, item 3 at a scroll of
                    // 130 sits at 165 - 130 = 35.
                    target.SetBounds(0, (first + i) * RowHeight + AutoScrollPosition.Y, ClientSize.Width, RowHeight);
                    // TabIndex follows the item index, so tab order matches list order across
                    // reused rows.
                    target.TabIndex = first + i; target.Visible = true; PaintRow(target);
                }
                // Surplus rows are removed from the end of the pool and disposed rather than
                // hidden.
                while (pool.Count > needed)
                {
                    var row = pool[pool.Count - 1]; pool.RemoveAt(pool.Count - 1); Controls.Remove(row); row.Dispose(); shapeChanged = true;
                }
            }
            finally { ResumeLayout(true); arranging = false; }
            // Raised after arranging is cleared, so handlers can call back into the list.
            if (shapeChanged) ViewportChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnScroll(ScrollEventArgs e)
        {
            base.OnScroll(e); RealizeRows();
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e); RealizeRows();
        }
        /// <summary>
        /// Page keys move by the viewport minus one row, but at least one row, so a row stays in
        /// view. For example, a height of 300 moves 245. Ctrl+End overshoots and is clamped,
        /// handled keys return true, and other keys go to the base.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message message, Keys keyData)
        {
            int current = -AutoScrollPosition.Y;
            if (keyData == Keys.Next) current += Math.Max(RowHeight, ClientSize.Height - RowHeight);
            else if (keyData == Keys.Prior) current -= Math.Max(RowHeight, ClientSize.Height - RowHeight);
            else if (keyData == (Keys.Control | Keys.Home)) current = 0;
            else if (keyData == (Keys.Control | Keys.End)) current = items.Count * RowHeight;
            else return base.ProcessCmdKey(ref message, keyData);
            AutoScrollPosition = new Point(0, Math.Max(0, Math.Min(current, Math.Max(0, items.Count * RowHeight - ClientSize.Height))));
            RealizeRows(); return true;
        }
    }
}
