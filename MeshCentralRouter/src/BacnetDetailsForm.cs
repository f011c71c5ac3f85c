/*
 * Shows read-only text from a caller-supplied async function and refreshes it every second while
 * the form is open. Both the Shown event and each timer tick call RefreshNowAsync. That method
 * awaits the function and passes the text to SetSnapshot. The refreshing flag makes ticks that
 * arrive during a pending refresh return without doing anything. SetSnapshot replaces the text
 * while keeping the user's selection.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MeshCentralRouter
{
internal sealed class BacnetDetailsForm : Form
{
readonly TextBox contents = new TextBox
{
	Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill
};
readonly Label updated = new Label { Text = "Live details", AutoEllipsis = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
readonly Timer timer = new Timer { Interval = 1000 };
readonly Func<Task<string>> refresh;
/// <summary>
/// Prevents overlapping refreshes when a tick fires while an earlier call is still awaiting the
/// function.
/// </summary>
bool refreshing;

public BacnetDetailsForm(Func<Task<string>> refreshSnapshot)
{
	refresh = refreshSnapshot;
	Text = "BACnet details";
	Size = new Size(820, 560);
	StartPosition = FormStartPosition.CenterParent;
	TableLayoutPanel footer = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(6, 0, 6, 0), ColumnCount = 2 };
	footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
	footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
	Button close = BacnetProfileRow.Button("Close");
	close.Click += delegate { Close(); };
	footer.Controls.Add(updated, 0, 0);
	footer.Controls.Add(close, 1, 0);
	Controls.Add(contents);
	Controls.Add(footer);
	CancelButton = close;
	timer.Tick += async delegate { await RefreshNowAsync(); };
	Shown += async delegate { timer.Start(); await RefreshNowAsync(); };
}

internal async Task RefreshNowAsync()
{
	if (refreshing || IsDisposed || Disposing) return;
	refreshing = true;
	try
	{
		string text = await refresh();
		// The form can close while the function is being awaited, so disposal is checked again
		// before touching controls.
		if (IsDisposed || Disposing) return;
		SetSnapshot(text);
		updated.Text = "Live - updated " + DateTime.Now.ToString("HH:mm:ss");
	}
	catch (Exception error) { if (!IsDisposed) updated.Text = "Unable to refresh: " + BacnetUiText.UserMessage(error.Message); }
	finally { refreshing = false; }
}

internal void SetSnapshot(string text)
{
	// Returning on identical text avoids resetting the selection every second when nothing
	// changed.
	if (IsDisposed || Disposing || contents.Text == text) return;
	IntPtr firstLine = SendMessage(contents.Handle, 0xCE, IntPtr.Zero, IntPtr.Zero);
	int selectionStart = contents.SelectionStart;
	int selectionLength = contents.SelectionLength;
	SendMessage(contents.Handle, 0x0B, IntPtr.Zero, IntPtr.Zero);
	try
	{
		contents.Text = text;
		// Clamps the old selection to the new text. For example, start 50 and length 20 in new
		// text of 60 characters gives start 50 and length 10.
		contents.Select(Math.Min(selectionStart, contents.TextLength), Math.Min(selectionLength, Math.Max(0, contents.TextLength - selectionStart)));
		int newFirstLine = (int)SendMessage(contents.Handle, 0xCE, IntPtr.Zero, IntPtr.Zero);
		SendMessage(contents.Handle, 0xB6, IntPtr.Zero, new IntPtr((int)firstLine - newFirstLine));
	}
	finally { SendMessage(contents.Handle, 0x0B, new IntPtr(1), IntPtr.Zero); contents.Invalidate(); }
}

[DllImport("user32.dll", CharSet = CharSet.Auto)]
static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

protected override void Dispose(bool disposing)
{
	// The timer stops before disposal so no later tick starts a refresh on this form.
	if (disposing) { timer.Stop(); timer.Dispose(); }
	base.Dispose(disposing);
}
}
}
