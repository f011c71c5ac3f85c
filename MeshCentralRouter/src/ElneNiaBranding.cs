using System.Drawing;

namespace MeshCentralRouter
{
    /// <summary>
    /// The elneNia colours shared by the BACnet panel and its dialogs.
    /// </summary>
    public static class ElneNiaBranding
    {
        public static readonly Color TextColor = Color.FromArgb(33, 37, 41);
        public static readonly Color SurfaceColor = Color.FromArgb(246, 248, 250);
        public static readonly Color MutedColor = Color.FromArgb(96, 104, 112);
        public static readonly Color AccentColor = Color.FromArgb(0, 105, 148);
    }
}
