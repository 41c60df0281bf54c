// Stand-in for System.Management (WMI) and the firmware's hotkey device behind it, for machines
// without WMI. It holds only what FLInterface calls. The device's buttons are lines on standard
// input: a line naming an event class (INVHK1_Event ... INVHKA_Event) makes every started, not
// stopped, watcher whose query selects that class raise EventArrived. Other lines are ignored.
using System.Collections.Generic;
using System.Threading;

namespace System.Management
{
    public class WqlEventQuery
    {
        internal readonly string EventClassName;

        public WqlEventQuery(string queryOrEventClassName)
        {
            // "SELECT * FROM INVHK1_Event" selects INVHK1_Event; a bare name selects itself.
            string[] words = queryOrEventClassName.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            EventClassName = words[words.Length - 1];
        }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs()
        {
        }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private static readonly List<ManagementEventWatcher> started = new List<ManagementEventWatcher>();
        private static Thread device;
        private readonly WqlEventQuery query;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            this.query = query;
        }

        public void Start()
        {
            lock (started)
            {
                if (!started.Contains(this))
                {
                    started.Add(this);
                }
                if (device == null)
                {
                    device = new Thread(ReadButtons) { IsBackground = true };
                    device.Start();
                }
            }
        }

        public void Stop()
        {
            lock (started)
            {
                started.Remove(this);
            }
        }

        private static void ReadButtons()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                ManagementEventWatcher[] watchers;
                lock (started)
                {
                    watchers = started.ToArray();
                }
                foreach (ManagementEventWatcher watcher in watchers)
                {
                    if (string.Equals(watcher.query.EventClassName, line.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        watcher.EventArrived?.Invoke(watcher, new EventArrivedEventArgs());
                    }
                }
            }
        }
    }
}
