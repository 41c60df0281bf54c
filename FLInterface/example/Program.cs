// A host's part in the shortest form: prints each hotkey button that the firmware reports,
// until the program is ended.
using System;
using System.Threading;
using FLInterface;

class Program
{
    static void Main()
    {
        ZALSAVAN_FWCALL firmware = new ZALSAVAN_FWCALL();
        firmware.HotkeyHandler += () => Console.WriteLine("button 0x{0:X3}", firmware.AnyHotkeyPressed);
        Thread.Sleep(Timeout.Infinite);
    }
}
