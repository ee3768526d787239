/*
 * Tracks the set of attached monitors and raises DisplayConfigurationChanged when it changes.
 * Start takes a first snapshot and starts a one-shot timer. Each timer tick re-queries all
 * monitors, swaps the stored snapshot under screensLock and compares the new list with a copy of
 * the old one. The timer is then re-armed, so a poll never overlaps the next. The Win32
 * EnumDisplayMonitors and GetMonitorInfo calls fill DisplayInfo records for the snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using GalraRel.Screensaver.Logging;

namespace GalraRel.Screensaver.View
{
    public class DisplayInformation
    {
        public delegate void DisplayConfigurationChangedDelegate();
        public DisplayConfigurationChangedDelegate DisplayConfigurationChanged;
        private Timer timer;

        [DllImport("user32.dll")]
        static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, EnumMonitorsDelegate lpfnEnum, IntPtr dwData);

        // For use with EnumDisplayMonitors and GetMonitorInfo
        delegate bool EnumMonitorsDelegate(IntPtr hMonitor, IntPtr hdcMonitor, ref CloneableRect lprcMonitor, IntPtr dwData);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfoEx lpmi);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct MonitorInfoEx
        {
            /// <summary>
            /// Must hold the marshalled byte size of the struct before GetMonitorInfo is called;
            /// GetDisplays sets it with Marshal.SizeOf rather than Init.
            /// </summary>
            public int Size;
            public CloneableRect Monitor;
            public CloneableRect WorkArea;
            public uint Flags;
            const int CCHDEVICENAME = 32;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
            public string DeviceName;

            public void Init()
            {
                this.Size = 104;
                this.DeviceName = string.Empty;
            }
        }

        [DllImport("user32.dll")]
        static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfo lpmi);

        [StructLayout(LayoutKind.Sequential)]
        public class MonitorInfo
        {
            public uint size;
            public CloneableRect rcMonitor;
            public CloneableRect rcWork;
            public uint dwFlags;

            public MonitorInfo()
            {
                this.rcMonitor = new CloneableRect();
                this.rcWork = new CloneableRect();
                this.size = (uint)Marshal.SizeOf(typeof(MonitorInfo));
                this.dwFlags = 0;
            }
        }

        public struct CloneableRect
        {
            public int left;
            public int top;
            public int right;
            public int bottom;

            public CloneableRect Clone()
            {
                return new CloneableRect()
                    {
                        left = this.left,
                        top = this.top,
                        right = this.right,
                        bottom = this.bottom
                    };
            }

            /// <summary>
            /// Field-by-field value comparison; all four edges must match.
            /// </summary>
            public bool Equals(CloneableRect other)
            {
                if (other.left == this.left && other.right == this.right
                        && other.top == this.top && other.bottom == this.bottom)
                    return true;
                return false;
            }
        }

        public class DisplayInfo
        {
            public string Availability { get; set; }
            public string ScreenHeight { get; set; }
            public string ScreenWidth { get; set; }
            public CloneableRect MonitorArea { get; set; }
            public CloneableRect WorkArea { get; set; }

            /// <summary>
            /// Deep copy used by the poll to keep the previous snapshot; every string property must
            /// be non-null or Clone throws.
            /// </summary>
            public DisplayInfo Clone()
            {
                return new DisplayInfo()
                {
                    Availability = (string)this.Availability.Clone(),
                    ScreenHeight = (string)this.ScreenHeight.Clone(),
                    ScreenWidth = (string)this.ScreenWidth.Clone(),
                    MonitorArea = this.MonitorArea.Clone(),
                    WorkArea = this.WorkArea.Clone()
                };
            }

            /// <summary>
            /// The other instance and all of its string properties must be non-null. Rectangles are
            /// compared by value through CloneableRect.Equals.
            /// </summary>
            public bool Equals(DisplayInfo other)
            {
                if (other.Availability.Equals(Availability) &&
                    other.ScreenHeight.Equals(ScreenHeight) &&
                    other.ScreenWidth.Equals(ScreenWidth) &&
                    other.MonitorArea.Equals(MonitorArea) &&
                    other.WorkArea.Equals(WorkArea))
                    return true;
                return false;
            }
        }

        public class DisplayInfoCollection : List<DisplayInfo>
        {
        }

        private static DisplayInformation instance;
        /// <summary>
        /// Created lazily on first access; the private constructor prevents any other instance.
        /// </summary>
        public static DisplayInformation Instance
        {
            get
            {
                if (instance == null) instance = new DisplayInformation();

                return instance;
            }
        }

        private DisplayInformation()
        {
            // The Interval set next replaces the constructor's 2000, so this timer ticks after 500
            // ms. AutoReset is false, so each tick fires once until timer_Elapsed re-enables it.
            timer = new Timer(2000);
            timer.Interval = 500;
            timer.AutoReset = false;
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
        }

        private List<DisplayInfo> _screens = new List<DisplayInfo>(); 
        private readonly object screensLock = new object();
        public void Start()
        {
            lock(screensLock) _screens = GetDisplays().ToList<DisplayInfo>();
            if (timer == null)
            {
                // Only reached if the finalizer has cleared the timer; this replacement keeps a
                // 2000 ms interval.
                timer = new Timer(2000);
                timer.AutoReset = false;
                timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            }

            timer.Start();
        }

        void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
            // With no previous snapshot there is nothing to compare, so one is taken and no event
            // is raised; the finally block still re-arms the timer.
            if (_screens == null || _screens.Count == 0)
            {
                lock (screensLock) _screens = GetDisplays().ToList();
                return;
            }

            var lastScreens = new List<DisplayInfo>();

            // Copy the previous snapshot before it is replaced. The new one is compared from a
            // local, since AllDisplays may replace the stored one meanwhile.
            foreach (var screen in _screens) lastScreens.Add(screen.Clone());
            var screens = GetDisplays().ToList();
            lock (screensLock) _screens = screens;


            bool changed = false;

            // The comparison is positional: the same monitors returned in a different order also
            // count as a change.
            if (lastScreens.Count != screens.Count) changed = true;
            else
                for (int i = 0; i < screens.Count; i++)
                    if (!screens[i].Equals(lastScreens[i])) changed = true;

            // System.Timers.Timer raises Elapsed on a thread-pool thread, so subscribers run off
            // the UI thread.
            if (changed) RaiseDisplayConfigurationChanged();
            }
            finally
            {
                // Runs even if querying or a subscriber throws, so polling continues after a
                // failure.
                timer.Enabled = true;
            }
        }

        public DisplayInfoCollection GetDisplays()
        {
            var col = new DisplayInfoCollection();

            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero,
                delegate(IntPtr hMonitor, IntPtr hdcMonitor, ref CloneableRect lprcMonitor, IntPtr dwData)
                {
                    // Size is set from Marshal.SizeOf here, so Init is not needed.
                    var mi = new MonitorInfoEx();
                    mi.Size = Marshal.SizeOf(mi);
                    bool success = GetMonitorInfo(hMonitor, ref mi);
                    // Monitors whose info cannot be read are skipped, so the list can be shorter
                    // than the monitor count.
                    if (success)
                    {
                        var info = new DisplayInfo();
                        // Sizes come from the full monitor rectangle, e.g. left 1920 and right
                        // 3840 give a width of "1920"; WorkArea keeps the area without the
                        // taskbar.
                        info.ScreenWidth = (mi.Monitor.right - mi.Monitor.left).ToString();
                        info.ScreenHeight = (mi.Monitor.bottom - mi.Monitor.top).ToString();
                        info.MonitorArea = mi.Monitor;
                        info.WorkArea = mi.WorkArea;
                        info.Availability = mi.Flags.ToString();
                        col.Add(info);
                    }
                    // Returning true continues the enumeration to the next monitor.
                    return true;
                }, IntPtr.Zero);

            return col;
        }

        public List<DisplayInfo> AllDisplays 
        {
            get
            {
                // Re-queries and replaces the stored snapshot, so the next poll compares against
                // this result. The query is returned from a local, as in the poll, since the poll
                // may replace the stored one meanwhile.
                var screens = GetDisplays().ToList();
                lock(screensLock) _screens = screens;
                return screens;
            }
        }

        private void RaiseDisplayConfigurationChanged()
        {
            if (DisplayConfigurationChanged != null) DisplayConfigurationChanged();
        }

        ~DisplayInformation()
        {
            timer.Stop();
            timer = null;
        }
    }
}
