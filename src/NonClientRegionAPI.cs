using System;
using System.Runtime.InteropServices;

namespace IxneVio
{
    /// <summary>
    /// uxtheme's SetWindowThemeAttribute for the non-client area (WTA_NONCLIENT).
    /// </summary>
    public static class NonClientRegionAPI
    {
        [Flags]
        public enum WTNCA : uint
        {
            NODRAWCAPTION = 0x00000001,
            NODRAWICON = 0x00000002,
        }

        private enum WINDOWTHEMEATTRIBUTETYPE : uint
        {
            WTA_NONCLIENT = 1
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WTA_OPTIONS
        {
            public WTNCA Flags;
            public WTNCA Mask;
        }

        [DllImport("uxtheme.dll")]
        private static extern int SetWindowThemeAttribute(IntPtr hWnd, WINDOWTHEMEATTRIBUTETYPE wtype, ref WTA_OPTIONS attributes, uint size);

        /// <summary>
        /// Turns the given flags on; the mask names the same flags so the others keep their state.
        /// </summary>
        public static void SetWindowThemeAttributes(IntPtr hWnd, WTNCA attributes)
        {
            WTA_OPTIONS options = new WTA_OPTIONS { Flags = attributes, Mask = attributes };
            SetWindowThemeAttribute(hWnd, WINDOWTHEMEATTRIBUTETYPE.WTA_NONCLIENT, ref options, (uint)Marshal.SizeOf(typeof(WTA_OPTIONS)));
        }
    }
}
