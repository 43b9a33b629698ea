using System.Runtime.InteropServices;

namespace AllaTor.Windows
{
    /// <summary>Win32 RECT. Width and Height are derived from the edges.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct POINT
    {
        public int x;
        public int y;
    }

    /// <summary>Win32 MINMAXINFO, the lParam of WM_GETMINMAXINFO.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }

    /// <summary>Window message ids the forms handle in WndProc.</summary>
    internal enum WinMsg
    {
        WM_GETMINMAXINFO = 0x0024,
        WM_SIZING = 0x0214,
    }

    internal static class API
    {
        [DllImport("user32.dll")]
        internal static extern int GetWindowLongW(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        internal static extern bool AdjustWindowRect(ref RECT lpRect, int dwStyle, bool bMenu);

        [DllImport("user32.dll")]
        internal static extern bool AdjustWindowRectEx(ref RECT lpRect, int dwStyle, bool bMenu, int dwExStyle);

        // "kernel32" without ".dll": Mono maps "kernel32.dll" to its own runtime, which lacks this.
        [DllImport("kernel32")]
        internal static extern bool GetNamedPipeClientProcessId(IntPtr Pipe, out uint ClientProcessId);
    }
}
