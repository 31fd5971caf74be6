using System.Drawing;

namespace LiveSoundRack.Tray
{
    /// <summary>
    /// The tray icon. The product's icon art is not part of this source, so the icon is a blank
    /// 16x16 placeholder.
    /// </summary>
    internal static class AppIcon
    {
        public static Icon Get()
        {
            using (var bitmap = new Bitmap(16, 16))
            {
                return Icon.FromHandle(bitmap.GetHicon());
            }
        }
    }
}
