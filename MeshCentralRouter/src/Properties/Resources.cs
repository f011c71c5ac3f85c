using System.Drawing;

namespace MeshCentralRouter.Properties
{
    internal static class Resources
    {
        /// <summary>
        /// Blank 20x20 placeholder for the help icon, whose artwork is not part of this source.
        /// </summary>
        internal static Bitmap Help20 { get { return new Bitmap(20, 20); } }
    }
}
