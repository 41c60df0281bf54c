using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace FLInterface.Tests
{
    /// <summary>
    /// The firmware's buttons: lines that the System.Management stand-in reads from standard input.
    /// </summary>
    class Buttons : TextReader
    {
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        public void Press(string eventClass) => lines.Add(eventClass);
        /// <summary>
        /// Blocks until a press is queued, so the reader never sees end of input.
        /// </summary>
        public override string ReadLine() => lines.Take();
    }

    public class HotkeyTests
    {
        private const int Timeout = 5000;
        private static readonly Buttons buttons = new Buttons();
        /// <summary>
        /// Starts at zero, so each Wait consumes exactly one raise of HotkeyHandler.
        /// </summary>
        private static readonly SemaphoreSlim raised = new SemaphoreSlim(0);
        /// <summary>
        /// One host, with its event thread, serves every test in this class.
        /// </summary>
        private static readonly ZALSAVAN_FWCALL host = StartHost();

        private static ZALSAVAN_FWCALL StartHost()
        {
            // Standard input is swapped before the firmware is made, so its event thread reads the
            // presses queued here.
            Console.SetIn(buttons);
            ZALSAVAN_FWCALL firmware = new ZALSAVAN_FWCALL();
            firmware.HotkeyHandler += () => raised.Release();
            // Presses count once the event thread has made its events and is listening.
            Assert.True(SpinWait.SpinUntil(() => IecAcpiFw.State == 2, Timeout));
            return firmware;
        }

        [Fact]
        public void PressOfAButtonRaisesHotkeyHandlerAndIsReportedOnce()
        {
            buttons.Press("INVHK3_Event");
            Assert.True(raised.Wait(Timeout));
            Assert.Equal(0x004u, host.AnyHotkeyPressed);
            Assert.Equal(0u, host.AnyHotkeyPressed);
        }

        [Fact]
        public void AnyHotkeyPressedHandsOutLatchedButtonsLowestFirstAndKeepsAPendingOne()
        {
            IecAcpiFw.RetData = 0x005;
            Assert.Equal(0x001u, host.AnyHotkeyPressed);
            IecAcpiFw.RetData = 0x002;
            // The pending 0x004 comes out although RetData now holds 0x002, and the next read
            // finds nothing.
            Assert.Equal(0x004u, host.AnyHotkeyPressed);
            Assert.Equal(0u, host.AnyHotkeyPressed);
        }

        [Fact]
        public void SessionLockStopsPressesAndUnlockDropsAStalePress()
        {
            buttons.Press("INVHK4_Event");
            Assert.True(raised.Wait(Timeout));
            IecAcpiFw.SystemEvents_Sessionswitch(null, new SessionSwitchEventArgs(SessionSwitchReason.SessionLock));
            buttons.Press("INVHK2_Event");
            Assert.False(raised.Wait(300));
            IecAcpiFw.SystemEvents_Sessionswitch(null, new SessionSwitchEventArgs(SessionSwitchReason.SessionUnlock));
            // Gives the event thread time to handle the press made while locked, which the unlock
            // must discard.
            Thread.Sleep(300);
            Assert.Equal(0u, host.AnyHotkeyPressed);

            buttons.Press("INVHK2_Event");
            Assert.True(raised.Wait(Timeout));
            Assert.Equal(0x002u, host.AnyHotkeyPressed);
        }

        [DllImport("kernel32")]
        private static extern IntPtr CreateEventA(IntPtr attributes, int manualReset, int initialState, string name);

        [Fact]
        public void ASecondInstanceSharesTheFirstsEventThreadAndHandles()
        {
            // The host has made its events. The kernel32 stand-in numbers its handles in order, so
            // the gap counts the events that the second instance makes.
            GC.KeepAlive(host);
            IntPtr before = CreateEventA(IntPtr.Zero, -1, 0, null);
            new ZALSAVAN_FWCALL();
            Thread.Sleep(300);
            // One past the first probe means the second instance made no events of its own.
            Assert.Equal(before + 1, CreateEventA(IntPtr.Zero, -1, 0, null));
        }

        [Fact]
        public void ClearBufFillsACallersTenByteBufferAndLeavesOtherLengthsAlone()
        {
            byte[] ten = new byte[10];
            new ZALSAVAN_FWCALL(ten).ClearBuf(7);
            Assert.All(ten, b => Assert.Equal(7, b));

            byte[] three = { 1, 2, 3 };
            new ZALSAVAN_FWCALL(three).ClearBuf(7);
            Assert.Equal(new byte[] { 1, 2, 3 }, three);
        }
    }
}
