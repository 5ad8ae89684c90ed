/*
 * The primary screen as the host captures it: its bounds in pixels, a mark that changes with every
 * change of the display settings, and the pause between two frames.
 */
using System.Drawing;
using System.Threading;
using Microsoft.Win32;

namespace Prirofen.Support
{
    public static class Screen
    {
        public const int FrameMilliseconds = 100;
        private static long mark;

        static Screen() { SystemEvents.DisplaySettingsChanged += delegate { Interlocked.Increment(ref mark); }; }
        public static Rectangle Shot { get { return System.Windows.Forms.Screen.PrimaryScreen.Bounds; } }
        /// <summary>
        /// A frame captured while the mark changed may mix two screen layouts and is dropped.
        /// </summary>
        public static long Mark() { return Interlocked.Read(ref mark); }
    }
}
