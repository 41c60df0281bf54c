/*
 * Runs as a hidden WPF window that installs a low-level keyboard hook when it loads and reacts to
 * specific key values the hook reports. Most of the matched keys pick a named image resource for
 * ImageStatus and call ShowFadeOut. ShowFadeOut shows the window at full opacity, fades it out
 * after a delay and hides it once it is invisible. One key value brings a running SnippingTool
 * window back or starts a new one, and another reads the touchpad Enabled value from the registry
 * to choose its image. The hook is removed and reinstalled after every event, and removed again
 * when the window closes.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DesktopWPFAppLowLevelKeyboardHook;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;

namespace norvoTec
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created and hooked in Window_Loaded, so it is null until the window loads.
        /// </summary>
        LowLevelKeyboardListener _listener;

        /// <summary>
        /// Compared with KeyPressedArgs.KeyValue in the switch below; each value selects an
        /// indicator image, except VK_ST and VK_CTRL_WIN_F24, which run their own actions.
        /// </summary>
        const int VK_CTRL_WIN_F24 = 233;
        const int VK_CAPITAL = 20;
        const int VK_FN_0 = 129; 
        const int VK_FN_1 = 128;
        const int VK_LT_0 = 126;
        const int VK_LT_1 = 125;
        const int VK_TP_0 = 135;
        const int VK_TP_1 = 132;
        const int VK_DK_1 = 255;
        const int VK_ST = 134;

        /// <summary>
        /// Win32 show-window command values passed to ShowWindowAsync.
        /// </summary>
        public const int SW_RESTORE = 9;
        public const int SW_SHOWMINIMIZED = 2;

        public MainWindow()
        {
            InitializeComponent();   
        }

        /// <summary>
        /// Win32 call that posts the show-state change to the target window's thread and returns
        /// without waiting.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(HandleRef hWnd, int nCmdShow);

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _listener = new LowLevelKeyboardListener();
            _listener.OnKeyPressed += _listener_OnKeyPressed;
            _listener.HookKeyboard();

            // The window stays hidden until a matched key calls ShowFadeOut.
            Hide();
        }

        /// <summary>
        /// Declared async void so the SnippingTool branch can await its delay; key values that
        /// match no case leave the display unchanged.
        /// </summary>
        private async void _listener_OnKeyPressed(object sender, KeyPressedArgs e)
        {
            IntPtr hwnd;
            Process[] proc;
            switch (e.KeyValue)
            {
                case VK_CAPITAL:
                    if (Console.CapsLock)
                        ImageStatus.Source = (ImageSource)FindResource("CAPS-LOCK");
                    else
                        ImageStatus.Source = (ImageSource)FindResource("CAPS-UNLOCK");

                    ShowFadeOut();

                    break;
                case VK_FN_0:
                    ImageStatus.Source = (ImageSource)FindResource("FN-UNLOCK");
                    ShowFadeOut();
                    break;
                case VK_FN_1:
                    ImageStatus.Source = (ImageSource)FindResource("FN-LOCK");
                    ShowFadeOut();
                    break;
                case VK_LT_0:
                    ImageStatus.Source = (ImageSource)FindResource("KB-LIGHT-0");
                    ShowFadeOut();
                    break;
                case VK_LT_1:
                    ImageStatus.Source = (ImageSource)FindResource("KB-LIGHT-1");
                    ShowFadeOut();
                    break;
                case VK_TP_0:
                    ImageStatus.Source = (ImageSource)FindResource("TOUCHPAD-DISABLE");
                    ShowFadeOut();
                    break;
                case VK_TP_1:
                    ImageStatus.Source = (ImageSource)FindResource("TOUCHPAD-ENABLE");
                    ShowFadeOut();
                    break;
                case VK_DK_1:
                    ImageStatus.Source = (ImageSource)FindResource("DOCK");
                    ShowFadeOut();
                    break;
                case VK_ST:
                    hwnd = IntPtr.Zero;
                    proc = Process.GetProcessesByName("SnippingTool");

                    // Only the first instance's main window is minimized and then restored, but
                    // every returned Process is disposed.
                    if (proc.Length > 0)
                    {
                        hwnd = proc[0].MainWindowHandle;
                        ShowWindowAsync(new HandleRef(null, hwnd), SW_SHOWMINIMIZED);
                        ShowWindowAsync(new HandleRef(null, hwnd), SW_RESTORE);
                        foreach (Process found in proc)
                            found.Dispose();
                    }
                    else
                    {
                        // Sysnative is the path a 32-bit process uses to reach the 64-bit System32
                        // folder.
                        ProcessStartInfo SnippingTool = new ProcessStartInfo(@"C:\Windows\Sysnative\SnippingTool.exe");
                        SnippingTool.WindowStyle = ProcessWindowStyle.Minimized;

                        Process p = Process.Start(SnippingTool);
                        // The main window handle stays zero until the window exists. If it is
                        // still zero after this wait, the restore is skipped. The wait is awaited,
                        // so the UI thread and the keyboard hook are not held up meanwhile.
                        await Task.Delay(1000);
                        hwnd = p.MainWindowHandle;
                        p.Dispose();
                        if (hwnd != IntPtr.Zero)
                            ShowWindowAsync(new HandleRef(null, hwnd), SW_RESTORE);
                    }

                    break;
                case VK_CTRL_WIN_F24:
                    string pathKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\PrecisionTouchPad\status";

                    // The 64-bit registry view is opened explicitly, and the subkey is opened
                    // read-only.
                    using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                    {
                        using (RegistryKey regKey = hive.OpenSubKey(pathKey, false))
                        {
                            Thread.Sleep(50);
                            if (regKey != null)
                            {
                                // A value of 0 selects the disabled image, and any other value
                                // selects the enabled one; if the key is absent, nothing is shown.
                                int status = (int)regKey.GetValue("Enabled");

                                if (status == 0)
                                {
                                    ImageStatus.Source = (ImageSource)FindResource("TOUCHPAD-DISABLE");
                                    ShowFadeOut();
                                }
                                else
                                {
                                    ImageStatus.Source = (ImageSource)FindResource("TOUCHPAD-ENABLE");
                                    ShowFadeOut();
                                }
                            }
                        }
                    }
                    break;
            }

            // Every event, matched or not, ends by removing and reinstalling the hook.
            _listener.UnHookKeyboard();
            _listener.HookKeyboard();
        }

        private void ShowFadeOut()
        {
            // The animation takes opacity to 0 over one second, and HoldEnd keeps it at 0
            // afterwards so that AnimationCompleted can test for it.
            var animation = new DoubleAnimation(0, TimeSpan.FromSeconds(1));
            animation.FillBehavior = FillBehavior.HoldEnd;
            animation.Completed -= AnimationCompleted;
            animation.BeginTime = null;

            // Passing null removes any running opacity animation, so the local value of 1 takes
            // effect and a repeated key restarts the whole cycle. Example: a key at 0 s keeps the
            // window fully visible until 2 s, fades it until 3 s and then hides it; a second key
            // at 2.5 s resets opacity to 1 and moves the hide to 5.5 s.
            this.BeginAnimation(UIElement.OpacityProperty, null);
            this.Opacity = 1;
            this.Show();

            animation.Completed += AnimationCompleted;
            animation.BeginTime = TimeSpan.FromSeconds(2);

            this.BeginAnimation(UIElement.OpacityProperty, animation, HandoffBehavior.SnapshotAndReplace);

        }

        private void AnimationCompleted(object sender, EventArgs e)
        {
            // The window is hidden only if its opacity has actually reached 0.
            if (this.Opacity == 0) this.Hide();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Removes the hook installed in Window_Loaded.
            _listener.UnHookKeyboard();
        }
    }
}
