using System.Drawing;

namespace SAMPLauncher
{
    /// <summary>
    /// The launcher's images. The art for "sent" is missing, so it is a blank image of its size.
    /// </summary>
    internal static class AppResources
    {
        public static Image sent => new Bitmap(18, 16);
    }
}
