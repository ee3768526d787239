namespace GalraRel.Screensaver.Model
{
    using System.Timers;

    public class Heartbeat
    {
        private Heartbeat()
        {

        }

        private static Heartbeat instance;

        private int refreshInSeconds = 15;

        /// <summary>
        /// Refresh interval in seconds
        /// </summary>
        public int RefreshInSeconds
        {
            get
            {
                return refreshInSeconds;
            }
            set
            {
                refreshInSeconds = value;
                if (timer != null)
                {
                    timer.Interval =  refreshInSeconds * 1000;
                }
            }
        }

        private Timer timer;

        public event ElapsedEventHandler Tick;

        /// <summary>
        /// Singleton property
        /// </summary>
        public static Heartbeat Instance
        {
            get 
            { 
                if (instance == null)
                {
                    instance = new Heartbeat();
                }
                return instance;
            }
        }

        /// <summary>
        /// Start the heartbeat
        /// </summary>
        public void Start()
        {
            if (timer == null)
            {
                // Seconds become milliseconds, so the default 15 gives 15000.
                timer = new Timer(RefreshInSeconds * 1000);
                // AutoReset is off so each interval fires once and handlers never overlap.
                // timer_Elapsed re-arms the timer only after Tick returns.
                timer.AutoReset = false;
                instance.timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            }

            if (!timer.Enabled)
                timer.Start();
        }

        /// <summary>
        /// Stop the heartbeat
        /// </summary>
        public void Stop()
        {
            if (timer != null)
            {
                timer.Stop();
                // Dropping the timer makes the next Start build a fresh one with its handler
                // attached.
                timer.Dispose();
                timer = null;
            }
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {

            try
            {
                if (Tick != null)
                    Tick(sender, e);
            }
            finally
            {
                // In a finally block so the heartbeat keeps running even when a Tick handler
                // throws. A Stop during the Tick has dropped the timer, and nothing re-arms.
                if (timer != null)
                {
                    timer.Enabled = true;
                }
            }
        }
    }
}
