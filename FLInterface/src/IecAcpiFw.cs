/*
 * Turns firmware hotkey presses, delivered as ten WMI event classes in root/WMI, into
 * notifications and a polled bit mask. The first ZALSAVAN_FWCALL instance starts one watcher per
 * class. Each watcher callback signals a matching Win32 event, and a background thread waiting on
 * all ten events writes the pressed button's bit into IecAcpiFw.RetData and raises the static
 * HotkeyCall event. Every instance forwards HotkeyCall to its own HotkeyHandler event, and callers
 * then read AnyHotkeyPressed, which returns one button bit per read and clears RetData. A session
 * lock, logoff or disconnect stops the watchers and parks the thread until the session returns.
 */
using System;
using System.Management;
using System.Diagnostics;
using Microsoft.Win32;
using System.Threading;
using System.Runtime.InteropServices;

namespace FLInterface
{
    /// <summary>
    /// Per-caller front end over the shared IecAcpiFw statics. Construction makes sure the watchers
    /// and event thread exist, HotkeyHandler relays each thread notification, and AnyHotkeyPressed
    /// decodes which button it was. The ten bButton latches belong to each instance, but RetData is
    /// shared, so one instance's read clears the bit for every other instance that has not latched
    /// it yet.
    /// </summary>
    public class ZALSAVAN_FWCALL
    {
        /// <summary>
        /// Optional 10-byte buffer; in the shown code only ClearBuf touches it. It stays null when
        /// the bool constructor gets false.
        /// </summary>
        private byte[] lBuffer = null;
        /// <summary>
        /// True only when the bool constructor allocated lBuffer itself; InternalBuffer exposes it.
        /// </summary>
        private bool bInternalBuf = false;
        public ZALSAVAN_FWCALL(bool CreateBuf = true)
        {
            // With CreateBuf false, lBuffer stays null and ClearBuf then does nothing.
            if (CreateBuf)
            {
                lBuffer = new byte[10];
                bInternalBuf = true;
            }
            else
            {
                bInternalBuf = false;
            }
            // Runs after the buffer is settled in both constructors, and also hooks this instance
            // into the shared notification chain.
            InitialInterface();
        }
        /// <summary>
        /// The buffer must have exactly 10 bytes. Any other length is replaced by a fresh 10-byte
        /// array, and the caller's array is then no longer shared. The InternalBuffer flag still
        /// reports false in that case.
        /// </summary>
        public ZALSAVAN_FWCALL(params byte[] InOutBuf)
        {
            // Stores the caller's array by reference, so when its length is 10, ClearBuf writes
            // are visible to the caller.
            lBuffer = InOutBuf;
            if (lBuffer.Length != 10)
            {
                lBuffer = new byte[10];
            }
            bInternalBuf = false;
            InitialInterface();
        }
        /// <summary>
        /// The first instance makes the static watchers, starts the event thread and subscribes to
        /// SessionSwitch. Every instance subscribes to HotkeyCall.
        /// </summary>
        private void InitialInterface()
        {
            // A null w1 marks that no instance has run this block yet. If an exception is thrown
            // before w1 is assigned, the next instance tries again, but once w1 is set, a later
            // failure in this block is not retried.
            if (IecAcpiFw.w1 == null)
            {
                try
                {
                    // Each of the ten classes INVHK1_Event to INVHKA_Event gets its own query and
                    // watcher, and watcher n's handler signals EventHandle[n - 1].
                    IecAcpiFw.q1 = new WqlEventQuery("SELECT * FROM INVHK1_Event");
                    IecAcpiFw.w1 = new ManagementEventWatcher(new ManagementScope("root/WMI"), IecAcpiFw.q1);
                    IecAcpiFw.w1.EventArrived += new EventArrivedEventHandler(IecAcpiFw.HandleEvent1);
                    IecAcpiFw.q2 = new WqlEventQuery("SELECT * FROM INVHK2_Event");
                    IecAcpiFw.w2 = new ManagementEventWatcher(new ManagementScope("root/WMI"), IecAcpiFw.q2);
                    IecAcpiFw.w2.EventArrived += new EventArrivedEventHandler(IecAcpiFw.HandleEvent2);
                    IecAcpiFw.q3 = new WqlEventQuery("SELECT * FROM INVHK3_Event");
                    IecAcpiFw.w3 = new ManagementEventWatcher(new ManagementScope("root/WMI"), IecAcpiFw.q3);
                    IecAcpiFw.w3.EventArrived += new EventArrivedEventHandler(IecAcpiFw.HandleEvent3);
                    IecAcpiFw.q4 = new WqlEventQuery("SELECT * FROM INVHK4_Event");
                    IecAcpiFw.w4 = new ManagementEventWatcher(new ManagementScope("root/WMI"), IecAcpiFw.q4);
                    IecAcpiFw.w4.EventArrived += new EventArrivedEventHandler(IecAcpiFw.HandleEvent4);
                    IecAcpiFw.q5 = new WqlEventQuery("SELECT * FROM INVHK5_Event");
                    IecAcpiFw.w5 = new ManagementEventWatcher(new ManagementScope("root/WMI"), IecAcpiFw.q5);
                    IecAcpiFw.w5.EventArrived += new EventArrivedEventHandler(IecAcpiFw.HandleEvent5);
                    IecAcpiFw.q6 = new WqlEventQuery("SELECT * FROM INVHK6_Event");
                    IecAcpiFw.w6 = new ManagementEventWatcher(new ManagementScope("root/WMI"), IecAcpiFw.q6);
                    IecAcpiFw.w6.EventArrived += new EventArrivedEventHandler(IecAcpiFw.HandleEvent6);
                    IecAcpiFw.q7 = new WqlEventQuery("SELECT * FROM INVHK7_Event");
                    IecAcpiFw.w7 = new ManagementEventWatcher(new ManagementScope("root/WMI"), IecAcpiFw.q7);
                    IecAcpiFw.w7.EventArrived += new EventArrivedEventHandler(IecAcpiFw.HandleEvent7);
                    IecAcpiFw.q8 = new WqlEventQuery("SELECT * FROM INVHK8_Event");
                    IecAcpiFw.w8 = new ManagementEventWatcher(new ManagementScope("root/WMI"), IecAcpiFw.q8);
                    IecAcpiFw.w8.EventArrived += new EventArrivedEventHandler(IecAcpiFw.HandleEvent8);
                    IecAcpiFw.q9 = new WqlEventQuery("SELECT * FROM INVHK9_Event");
                    IecAcpiFw.w9 = new ManagementEventWatcher(new ManagementScope("root/WMI"), IecAcpiFw.q9);
                    IecAcpiFw.w9.EventArrived += new EventArrivedEventHandler(IecAcpiFw.HandleEvent9);
                    IecAcpiFw.qa = new WqlEventQuery("SELECT * FROM INVHKA_Event");
                    IecAcpiFw.wa = new ManagementEventWatcher(new ManagementScope("root/WMI"), IecAcpiFw.qa);
                    IecAcpiFw.wa.EventArrived += new EventArrivedEventHandler(IecAcpiFw.HandleEventA);
                    // Watchers are started only after all ten are built, so a failure while
                    // building leaves every watcher stopped.
                    IecAcpiFw.w1.Start();
                    IecAcpiFw.w2.Start();
                    IecAcpiFw.w3.Start();
                    IecAcpiFw.w4.Start();
                    IecAcpiFw.w5.Start();
                    IecAcpiFw.w6.Start();
                    IecAcpiFw.w7.Start();
                    IecAcpiFw.w8.Start();
                    IecAcpiFw.w9.Start();
                    IecAcpiFw.wa.Start();
                }
                catch (Exception ex)
                {
                    // A failure is only traced; the event thread and the SessionSwitch
                    // subscription below still go ahead.
                    Trace.WriteLine(ex.ToString());
                }
                // The event thread creates the ten Win32 events itself, so EventHandle holds
                // IntPtr.Zero entries until that thread has run its creation loop.
                Thread T = new Thread(IecAcpiFw.createEventThread);
                // The apartment state must be set before Start; setting it on a started thread
                // throws.
                T.SetApartmentState(ApartmentState.STA);
                // As a background thread it does not keep the process alive at exit.
                T.IsBackground = true;
                T.Start();
                // Made once, this static subscription drives the State changes that pause and
                // resume the event thread.
                SystemEvents.SessionSwitch += new SessionSwitchEventHandler(IecAcpiFw.SystemEvents_Sessionswitch);
            }
            // This sits outside the once-only block, so each instance adds its own HotkeyEvent,
            // and one thread notification reaches the HotkeyHandler subscribers of every instance.
            IecAcpiFw.HotkeyCall += new IecAcpiFw.HotkeyCallEventHandler(HotkeyEvent);
            // Clears this instance's latches so AnyHotkeyPressed starts by reading RetData.
            bButton1 = false;
            bButton2 = false;
            bButton3 = false;
            bButton4 = false;
            bButton5 = false;
            bButton6 = false;
            bButton7 = false;
            bButton8 = false;
            bButton9 = false;
            bButtonA = false;
        }
        public delegate void HotkeyHandlerEventHandler();
        /// <summary>
        /// Backing delegate for HotkeyHandler; it is null while nobody subscribes.
        /// </summary>
        private HotkeyHandlerEventHandler HotkeyHandlerEvent;
        public event HotkeyHandlerEventHandler HotkeyHandler
        {
            add
            {
                // Lock-free add: it combines the new handler with a snapshot of the list and
                // publishes the result with CompareExchange. If another thread replaced the field
                // in between, the returned value differs from the snapshot, and the loop retries
                // with that newer list.
                HotkeyHandlerEventHandler hotkeyHandlerEventHandler = this.HotkeyHandlerEvent;
                HotkeyHandlerEventHandler hotkeyHandlerEventHandler2;
                do
                {
                    hotkeyHandlerEventHandler2 = hotkeyHandlerEventHandler;
                    HotkeyHandlerEventHandler value2 = (HotkeyHandlerEventHandler)Delegate.Combine(hotkeyHandlerEventHandler2, value);
                    hotkeyHandlerEventHandler = Interlocked.CompareExchange<HotkeyHandlerEventHandler>(ref this.HotkeyHandlerEvent, value2, hotkeyHandlerEventHandler2);
                }
                while (hotkeyHandlerEventHandler != hotkeyHandlerEventHandler2);
            }
            remove
            {
                // Same retry loop as add, but using Delegate.Remove; removing a handler that is
                // not subscribed leaves the list unchanged.
                HotkeyHandlerEventHandler hotkeyHandlerEventHandler = this.HotkeyHandlerEvent;
                HotkeyHandlerEventHandler hotkeyHandlerEventHandler2;
                do
                {
                    hotkeyHandlerEventHandler2 = hotkeyHandlerEventHandler;
                    HotkeyHandlerEventHandler value2 = (HotkeyHandlerEventHandler)Delegate.Remove(hotkeyHandlerEventHandler2, value);
                    hotkeyHandlerEventHandler = Interlocked.CompareExchange<HotkeyHandlerEventHandler>(ref this.HotkeyHandlerEvent, value2, hotkeyHandlerEventHandler2);
                }
                while (hotkeyHandlerEventHandler != hotkeyHandlerEventHandler2);
            }
        }
        /// <summary>
        /// Called by HotkeyCall on the event thread, so HotkeyHandler subscribers run on that
        /// thread rather than on the one that created this instance.
        /// </summary>
        private void HotkeyEvent()
        {
            // The delegate is copied first so a concurrent remove cannot turn the field null
            // between the check and the call.
            HotkeyHandlerEventHandler hotkeyHandlerEventHandler = this.HotkeyHandlerEvent;
            if (hotkeyHandlerEventHandler != null)
            {
                hotkeyHandlerEventHandler();
            }
        }
        public bool InternalBuffer
        {
            get
            {
                return bInternalBuf;
            }
        }
        /// <summary>
        /// Fills every byte with Value, which is 0 by default; it has no effect when the bool
        /// constructor was given false.
        /// </summary>
        public void ClearBuf(byte Value = 0)
        {
            if (lBuffer != null)
            {
                for (int i = 0; i < lBuffer.Length; i++)
                {
                    lBuffer[i] = Value;
                }
            }
        }

        /// <summary>
        /// Per-instance latches, one for each button bit from 0x01 to 0x200, holding presses
        /// already read from RetData but not yet returned.
        /// </summary>
        private bool bButton1 = false;
        private bool bButton2 = false;
        private bool bButton3 = false;
        private bool bButton4 = false;
        private bool bButton5 = false;
        private bool bButton6 = false;
        private bool bButton7 = false;
        private bool bButton8 = false;
        private bool bButton9 = false;
        private bool bButtonA = false;
        /// <summary>
        /// Returns at most one button bit per read. When no latch is pending, it copies every set
        /// bit of RetData into the latches, then returns and clears the lowest pending one, and
        /// zeroes the shared RetData whenever it returns a bit. Example: with RetData 0x24, the
        /// first read latches buttons 3 and 6, returns 0x04 and zeroes RetData. The second read
        /// skips RetData because button 6 is still latched, and returns 0x20. A third read looks at
        /// RetData again. With nothing set, it returns 0 and leaves RetData as it is.
        /// </summary>
        public uint AnyHotkeyPressed
        {
            get
            {
                uint retData = 0;
                if (!(bButton1 | bButton2 | bButton3 | bButton4 | bButton5 | bButton6 | bButton7 | bButton8 | bButton9 | bButtonA))
                {
                    // 以上按下狀態仍有效時則不再取代
                    if ((IecAcpiFw.RetData & 0x1) != 0)
                    {
                        bButton1 = true;
                    }
                    if ((IecAcpiFw.RetData & 0x2) != 0)
                    {
                        bButton2 = true;
                    }
                    if ((IecAcpiFw.RetData & 0x4) != 0)
                    {
                        bButton3 = true;
                    }
                    if ((IecAcpiFw.RetData & 0x8) != 0)
                    {
                        bButton4 = true;
                    }
                    if ((IecAcpiFw.RetData & 0x10) != 0)
                    {
                        bButton5 = true;
                    }
                    if ((IecAcpiFw.RetData & 0x20) != 0)
                    {
                        bButton6 = true;
                    }
                    if ((IecAcpiFw.RetData & 0x40) != 0)
                    {
                        bButton7 = true;
                    }
                    if ((IecAcpiFw.RetData & 0x80) != 0)
                    {
                        bButton8 = true;
                    }
                    if ((IecAcpiFw.RetData & 0x100) != 0)
                    {
                        bButton9 = true;
                    }
                    if ((IecAcpiFw.RetData & 0x200) != 0)
                    {
                        bButtonA = true;
                    }
                }
                // Priority goes by button number: the lowest latched button wins, and the rest
                // wait for later reads.
                if (bButton1)
                {
                    bButton1 = false;
                    retData = 0x01;
                }
                else if (bButton2)
                {
                    bButton2 = false;
                    retData = 0x02;
                }
                else if (bButton3)
                {
                    bButton3 = false;
                    retData = 0x04;
                }
                else if (bButton4)
                {
                    bButton4 = false;
                    retData = 0x08;
                }
                else if (bButton5)
                {
                    bButton5 = false;
                    retData = 0x10;
                }
                else if (bButton6)
                {
                    bButton6 = false;
                    retData = 0x20;
                }
                else if (bButton7)
                {
                    bButton7 = false;
                    retData = 0x40;
                }
                else if (bButton8)
                {
                    bButton8 = false;
                    retData = 0x80;
                }
                else if (bButton9)
                {
                    bButton9 = false;
                    retData = 0x100;
                }
                else if (bButtonA)
                {
                    bButtonA = false;
                    retData = 0x200;
                }

                // retData is 0 or exactly one of the ten bits here, so RetData is cleared exactly
                // when a button is returned.
                if ((retData & 0x3FF) != 0)
                {
                    IecAcpiFw.RetData = 0;
                }
                
                return retData;
            }
        }
    }
    /// <summary>
    /// Static engine shared by all ZALSAVAN_FWCALL instances. It owns the WMI watchers, the ten
    /// Win32 events and the event thread, plus the State, RetData and RunFlag values that tie them
    /// together.
    /// </summary>
    class IecAcpiFw
    {
        /// <summary>
        /// Sets the event array size and every loop bound, while the watchers, handlers and bit
        /// branches are written out for exactly ten buttons.
        /// </summary>
        private const int SUPPORT_MAX_BUTTON = 10;
        /// <summary>
        /// With bWaitAll 0, the call returns as soon as any handle is signaled, giving
        /// WAIT_OBJECT_0 plus the index of the lowest signaled handle.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "WaitForMultipleObjects", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private extern static int WaitForMultipleObjects(int nCount, ref IntPtr lpHandles, int bWaitAll, int dwMilliseconds);
        private const int WAIT_FAILED = -1;

        [DllImport("kernel32", EntryPoint = "WaitForSingleObject", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private extern static int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);

        private const long WAIT_OBJECT_0 = 0L;
        private const long WAIT_ABANDONED = 128L;
        private const long WAIT_TIMEOUT = 258L;

        private const int STANDARD_RIGHTS_ALL = 2031616;

        /// <summary>
        /// Index i holds the event for button i + 1, and index 0 doubles as the session wake-up
        /// signal. The handles are pointer-sized, as WaitForMultipleObjects reads them.
        /// </summary>
        private static IntPtr[] EventHandle = new IntPtr[SUPPORT_MAX_BUTTON];
        /// <summary>
        /// A nonzero bManualReset gives events that stay signaled until ResetEvent, which is why
        /// the thread resets each one after waking.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "CreateEventA", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private extern static IntPtr CreateEvent(IntPtr lpEventAttributes, int bManualReset, int bInitialState, string lpName);

        [DllImport("kernel32", EntryPoint = "ResetEvent", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private extern static int ResetEvent(IntPtr hEvent);

        [DllImport("kernel32", EntryPoint = "SetEvent", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private extern static int SetEvent(IntPtr hEvent);

        [DllImport("kernel32", EntryPoint = "CloseHandle", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private extern static int CloseHandle(IntPtr hObject);

        /// <summary>
        /// One watcher per hotkey event class; w1 also marks whether setup has already run.
        /// </summary>
        public static ManagementEventWatcher w1;
        public static ManagementEventWatcher w2;
        public static ManagementEventWatcher w3;
        public static ManagementEventWatcher w4;
        public static ManagementEventWatcher w5;
        public static ManagementEventWatcher w6;
        public static ManagementEventWatcher w7;
        public static ManagementEventWatcher w8;
        public static ManagementEventWatcher w9;
        public static ManagementEventWatcher wa;
        public static WqlEventQuery q1;
        public static WqlEventQuery q2;
        public static WqlEventQuery q3;
        public static WqlEventQuery q4;
        public static WqlEventQuery q5;
        public static WqlEventQuery q6;
        public static WqlEventQuery q7;
        public static WqlEventQuery q8;
        public static WqlEventQuery q9;
        public static WqlEventQuery qa;
        /// <summary>
        /// Read at the top of each event thread loop pass; ClearResource sets it false.
        /// </summary>
        public static bool RunFlag = true;
        /// <summary>
        /// 0 means paused, waiting on handle 0 only; 1 means a resume is pending, so the thread
        /// resets and moves to 2; 2 means listening on all ten handles. It starts at 1 so the
        /// thread's first pass clears stale events before listening.
        /// </summary>
        public static int State = 1;
        public static bool CapsLockState = false;
        /// <summary>
        /// Bit mask of the last button reported by the event thread, with bit n - 1 standing for
        /// button n; AnyHotkeyPressed reads it and sets it back to 0.
        /// </summary>
        public static uint RetData = 0;

        /// <summary>
        /// Runs on a WMI callback thread and only signals the event, so all decoding stays on the
        /// event thread. Button 1 shares handle 0 with the session wake-up.
        /// </summary>
        public static void HandleEvent1(object sender, EventArrivedEventArgs e)
        {
            SetEvent(IecAcpiFw.EventHandle[0]);
        }
        public static void HandleEvent2(object sender, EventArrivedEventArgs e)
        {
            SetEvent(IecAcpiFw.EventHandle[1]);
        }
        public static void HandleEvent3(object sender, EventArrivedEventArgs e)
        {
            SetEvent(IecAcpiFw.EventHandle[2]);
        }
        public static void HandleEvent4(object sender, EventArrivedEventArgs e)
        {
            SetEvent(IecAcpiFw.EventHandle[3]);
        }
        public static void HandleEvent5(object sender, EventArrivedEventArgs e)
        {
            SetEvent(IecAcpiFw.EventHandle[4]);
        }
        public static void HandleEvent6(object sender, EventArrivedEventArgs e)
        {
            SetEvent(IecAcpiFw.EventHandle[5]);
        }
        public static void HandleEvent7(object sender, EventArrivedEventArgs e)
        {
            SetEvent(IecAcpiFw.EventHandle[6]);
        }
        public static void HandleEvent8(object sender, EventArrivedEventArgs e)
        {
            SetEvent(IecAcpiFw.EventHandle[7]);
        }
        public static void HandleEvent9(object sender, EventArrivedEventArgs e)
        {
            SetEvent(IecAcpiFw.EventHandle[8]);
        }
        public static void HandleEventA(object sender, EventArrivedEventArgs e)
        {
            SetEvent(IecAcpiFw.EventHandle[9]);
        }

        public delegate void HotkeyCallEventHandler();
        //被呼叫給應用系統的事件
        private static HotkeyCallEventHandler HotkeyCallEvent;
        /// <summary>
        /// Raised by the event thread after each button wake. It uses the same CompareExchange
        /// retry loop as HotkeyHandler, but on a static field shared by all instances.
        /// </summary>
        public static event HotkeyCallEventHandler HotkeyCall
        {
            add
            {
                HotkeyCallEventHandler hotkeyCallEventHandler = IecAcpiFw.HotkeyCallEvent;
                HotkeyCallEventHandler hotkeyCallEventHandler2;
                do
                {
                    hotkeyCallEventHandler2 = hotkeyCallEventHandler;
                    HotkeyCallEventHandler value2 = (HotkeyCallEventHandler)Delegate.Combine(hotkeyCallEventHandler2, value);
                    hotkeyCallEventHandler = Interlocked.CompareExchange<HotkeyCallEventHandler>(ref IecAcpiFw.HotkeyCallEvent, value2, hotkeyCallEventHandler2);
                }
                while (hotkeyCallEventHandler != hotkeyCallEventHandler2);
            }
            remove
            {
                HotkeyCallEventHandler hotkeyCallEventHandler = IecAcpiFw.HotkeyCallEvent;
                HotkeyCallEventHandler hotkeyCallEventHandler2;
                do
                {
                    hotkeyCallEventHandler2 = hotkeyCallEventHandler;
                    HotkeyCallEventHandler value2 = (HotkeyCallEventHandler)Delegate.Remove(hotkeyCallEventHandler2, value);
                    hotkeyCallEventHandler = Interlocked.CompareExchange<HotkeyCallEventHandler>(ref IecAcpiFw.HotkeyCallEvent, value2, hotkeyCallEventHandler2);
                }
                while (hotkeyCallEventHandler != hotkeyCallEventHandler2);
            }
        }
        /// <summary>
        /// 結束熱鍵的Driver
        /// </summary>
        public static void ClearResource()
        {
            // RunFlag is checked only at the top of the event thread loop, so that thread leaves
            // only after its current pass ends.
            IecAcpiFw.RunFlag = false;
            int i = 0;
            do
            {
                IecAcpiFw.CloseHandle(IecAcpiFw.EventHandle[i]);
                i++;
            }
            while (i <= SUPPORT_MAX_BUTTON - 1);
            IecAcpiFw.w1.Stop();
            IecAcpiFw.w2.Stop();
            IecAcpiFw.w3.Stop();
            IecAcpiFw.w4.Stop();
            IecAcpiFw.w5.Stop();
            IecAcpiFw.w6.Stop();
            IecAcpiFw.w7.Stop();
            IecAcpiFw.w8.Stop();
            IecAcpiFw.w9.Stop();
            IecAcpiFw.wa.Stop();
        }

        /// <summary>
        /// 建業 Thread 旗標事件
        /// </summary>
        public static void createEventThread()
        {
            // Creates ten unnamed manual-reset events that start unsignaled, one per button index.
            int i = 0;
            do
            {
                EventHandle[i] = CreateEvent(IntPtr.Zero, -1, 0, null);
                i++;
            }
            while (i <= SUPPORT_MAX_BUTTON - 1);
            // ret starts at 10, outside the 0 to 9 button range, so nothing is reported until a
            // wait returns an index.
            int ret = i;
            // Each pass waits according to State, then either handles a State change, setting ret
            // to -1, or turns the returned index into a button bit.
            while (RunFlag)
            {
                if (State == 0)
                {
                    // Paused: only handle 0 can wake the thread here, and
                    // SystemEvents_Sessionswitch signals it on the next session switch.
                    WaitForSingleObject(EventHandle[0], -1);
                }
                else if (State == 2)
                {
                    // Passing the first element by ref hands the native call the address of the
                    // whole contiguous array of ten handles. With the infinite timeout, the result
                    // is an index from 0 to 9 or WAIT_FAILED (-1), and the range check below
                    // ignores -1.
                    ret = IecAcpiFw.WaitForMultipleObjects(SUPPORT_MAX_BUTTON, ref EventHandle[0], 0, -1);
                }
                // State is read again after the wait, because the session handler changes it and
                // then signals handle 0 to wake this thread.
                if (State == 0)
                {
                    // Handle 0 is manual-reset, so it is cleared here; otherwise the next paused
                    // wait would return at once. Setting ret to -1 keeps the wake from being
                    // reported as button 1. Trace: a lock sets State 0 and signals handle 0, the
                    // listening wait returns 0, this branch resets the handle, and the next pass
                    // waits on handle 0 alone.
                    ResetEvent(EventHandle[0]);
                    ret = -1;
                }
                else if (State == 1)
                {
                    // State 1 is set on start and on unlock or reconnect. One pass here moves to
                    // State 2 (listening) and drops any stale press bits and button events, so a
                    // press recorded or signaled before the lock is not reported afterwards.
                    State = 2;
                    RetData = 0;
                    for (int k = 0; k <= SUPPORT_MAX_BUTTON - 1; k++)
                    {
                        ResetEvent(EventHandle[k]);
                    }
                    ret = -1;
                }
                else if (ret == 0)
                {
                    // Index n maps to bit 1 << n, so index 0 gives 0x01 and index 9 gives 0x200.
                    // RetData is replaced rather than combined, so only the latest button remains.
                    RetData = 0x01;
                }
                else if (ret == 1)
                {
                    RetData = 0x02;
                }
                else if (ret == 2)
                {
                    RetData = 0x04;
                }
                else if (ret == 3)
                {
                    RetData = 0x08;
                }
                else if (ret == 4)
                {
                    RetData = 0x10;
                }
                else if (ret == 5)
                {
                    RetData = 0x20;
                }
                else if (ret == 6)
                {
                    RetData = 0x40;
                }
                else if (ret == 7)
                {
                    RetData = 0x80;
                }
                else if (ret == 8)
                {
                    RetData = 0x100;
                }
                else if (ret == 9)
                {
                    RetData = 0x200;
                }

                // Only a real button index reaches this block; a -1 from a State change or a
                // failed wait is skipped.
                if ((ret >= 0) & (ret <= SUPPORT_MAX_BUTTON - 1))
                {
                    // Clearing the manual-reset event before notifying lets a new press of this
                    // button signal it again; without it, the next wait would return the same
                    // index at once.
                    ResetEvent(EventHandle[ret]);
                    // Subscribers run synchronously on this thread, so the next wait starts only
                    // after they all return.
                    IecAcpiFw.HotkeyCallEventHandler hotkeyCallEventHandler = IecAcpiFw.HotkeyCallEvent;
                    if (hotkeyCallEventHandler != null)
                    {
                        hotkeyCallEventHandler();
                    }
                }
            }
            // Reached only once a pass ends with RunFlag false.
            i = 0;
            do
            {
                CloseHandle(EventHandle[i]);
                i++;
            }
            while (i <= SUPPORT_MAX_BUTTON - 1);
            return;
        }

        /// <summary>
        /// 建立鎖定與解除鎖定產生的事件
        /// </summary>
        public static void SystemEvents_Sessionswitch(object sender, SessionSwitchEventArgs e)
        {
            // Runs on the SystemEvents thread. Lock, logoff and both disconnect reasons pause
            // listening, while the four matching connect reasons resume it. The non-short-circuit
            // | evaluates every comparison, which for these enum tests gives the same result as
            // ||.
            if (e.Reason == SessionSwitchReason.ConsoleDisconnect |
                e.Reason == SessionSwitchReason.SessionLock | e.Reason == SessionSwitchReason.SessionLogoff |
                e.Reason == SessionSwitchReason.RemoteDisconnect)
            {
                // State is set before the watchers stop, so the event thread treats any wake from
                // here on as a pause.
                IecAcpiFw.State = 0;
                IecAcpiFw.w1.Stop();
                IecAcpiFw.w2.Stop();
                IecAcpiFw.w3.Stop();
                IecAcpiFw.w4.Stop();
                IecAcpiFw.w5.Stop();
                IecAcpiFw.w6.Stop();
                IecAcpiFw.w7.Stop();
                IecAcpiFw.w8.Stop();
                IecAcpiFw.w9.Stop();
                IecAcpiFw.wa.Stop();
            }
            else if (e.Reason == SessionSwitchReason.ConsoleConnect |
                e.Reason == SessionSwitchReason.SessionUnlock | e.Reason == SessionSwitchReason.SessionLogon |
                e.Reason == SessionSwitchReason.RemoteConnect)
            {
                // Setting 1 rather than 2 routes the thread's next pass through its reset branch.
                // Trace on unlock: State becomes 1, the watchers restart, handle 0 is signaled
                // below, the parked wait returns, and the thread sees State 1, switches to 2 and
                // resets every event and RetData.
                IecAcpiFw.State = 1;
                IecAcpiFw.w1.Start();
                IecAcpiFw.w2.Start();
                IecAcpiFw.w3.Start();
                IecAcpiFw.w4.Start();
                IecAcpiFw.w5.Start();
                IecAcpiFw.w6.Start();
                IecAcpiFw.w7.Start();
                IecAcpiFw.w8.Start();
                IecAcpiFw.w9.Start();
                IecAcpiFw.wa.Start();
            }
            // Handle 0 is signaled when the switch pauses or resumes listening, so the event thread
            // leaves its wait and re-checks State. While State stays 2, handle 0 is only button 1.
            if (IecAcpiFw.State != 2)
            {
                // Any other switch reason leaves State unchanged, so while paused (State 0 or 1)
                // the handler still signals handle 0, and the thread simply passes through its
                // State branch again.
                IecAcpiFw.SetEvent(EventHandle[0]);
            }
            return;
        }

    }
}
