/*
 * Shows a small window that reads and sets the brightness of the display the window is on, through
 * the Win32 monitor configuration API. The constructor fills in localized captions and the button
 * and slider images. Once the window handle exists, Window_SourceInitialized opens the physical
 * monitor handles, loads the brightness range into the slider and only then starts listening for
 * slider changes. Every later change, whether dragged or made by a step button, passes through
 * sliderBrightness_ValueChanged, which writes the new level to the first physical monitor and
 * refreshes the step buttons. The handles kept in physicalMonitors are released when the window
 * closes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using HKeyUI;

namespace MonitorSettings
{
    /// <summary>
    /// Interaction logic for MSettingWindow.xaml
    /// </summary>
    public partial class MSettingWindow : Window
    {
        /// <summary>
        /// Makes MonitorFromWindow return the closest display rather than a null handle when the
        /// window does not overlap any display.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2;

        /// <summary>
        /// Mirrors the native structure: CharSet.Unicode and the fixed 128-character ByValTStr
        /// match its inline wide-character description array, so the array passed to the dxva2
        /// calls has the native element size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PHYSICAL_MONITOR
        {
            public IntPtr hPhysicalMonitor;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szPhysicalMonitorDescription;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("dxva2.dll", SetLastError = true)]
        private static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, out uint pdwNumberOfPhysicalMonitors);

        [DllImport("dxva2.dll", SetLastError = true)]
        private static extern bool GetPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, uint dwPhysicalMonitorArraySize, [Out] PHYSICAL_MONITOR[] pPhysicalMonitorArray);

        [DllImport("dxva2.dll", SetLastError = true)]
        private static extern bool DestroyPhysicalMonitors(uint dwPhysicalMonitorArraySize, PHYSICAL_MONITOR[] pPhysicalMonitorArray);

        [DllImport("dxva2.dll", SetLastError = true)]
        private static extern bool GetMonitorBrightness(IntPtr hMonitor, out uint pdwMinimumBrightness, out uint pdwCurrentBrightness, out uint pdwMaximumBrightness);

        [DllImport("dxva2.dll", SetLastError = true)]
        private static extern bool SetMonitorBrightness(IntPtr hMonitor, uint dwNewBrightness);

        /// <summary>
        /// Handles from GetPhysicalMonitorsFromHMONITOR; null until a read gets that far, and
        /// released in Window_Closed.
        /// </summary>
        private PHYSICAL_MONITOR[] physicalMonitors;

        public MSettingWindow()
        {
            InitializeComponent();

            // Each language resource holds a heading line and a button caption line. Splitting on
            // both characters with empty entries removed makes \n and \r\n endings both give two
            // entries, e.g. "Brightness\nOK" gives "Brightness" and "OK".
            string[] texts = GetLanguageText().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Title = texts[0];
            txtTitle.Text = texts[0];
            btnText.Content = texts[1];

            btnDown.DataContext = ToImageSources(Properties.Resources.btn_l_n, Properties.Resources.btn_l_h, Properties.Resources.btn_l_p, Properties.Resources.btn_l_d);
            btnUp.DataContext = ToImageSources(Properties.Resources.btn_r_n, Properties.Resources.btn_r_h, Properties.Resources.btn_r_p, Properties.Resources.btn_r_d);
            btnText.DataContext = ToImageSources(Properties.Resources.btn_text_n, Properties.Resources.btn_text_h, Properties.Resources.btn_text_p, Properties.Resources.btn_text_d);
            sliderBrightness.DataContext = ToImageSources(Properties.Resources.slide_slider_n, Properties.Resources.slide_slider_h, Properties.Resources.slide_slider_p, Properties.Resources.slide_slider_d);
            Resources["slide_bg"] = ToImageSource(Properties.Resources.slide_bg);
            Resources["slide_indicate"] = ToImageSource(Properties.Resources.slide_indicate);
            Resources["slide_unit"] = ToImageSource(Properties.Resources.slide_unit);
        }

        // The language resource of the user's UI culture: zhchs/zhcht for Chinese, no for Norwegian, en where none matches
        private static string GetLanguageText()
        {
            CultureInfo culture = CultureInfo.CurrentUICulture;
            string strLanguage = culture.TwoLetterISOLanguageName;
            if (strLanguage.Equals("zh"))
            {
                string strName = culture.Name;
                // For example zh-TW or zh-Hant-HK gives zhcht, while zh-CN or zh-SG gives zhchs.
                bool isTraditional = strName.Equals("zh-TW") || strName.Equals("zh-HK") || strName.Equals("zh-MO") || strName.StartsWith("zh-Hant");
                strLanguage = isTraditional ? "zhcht" : "zhchs";
            }
            else if (strLanguage.Equals("nb") || strLanguage.Equals("nn"))
            {
                strLanguage = "no";
            }
            // A culture with no matching resource, e.g. fr, makes GetString return null; the log
            // then reports en and the return falls back to the English text.
            string strText = Properties.Resources.ResourceManager.GetString(strLanguage, Properties.Resources.Culture);
            HKLogger.GetInstance().WriteLog("[MSettingWindow] UI culture = " + culture.Name + ", language = " + (strText != null ? strLanguage : "en"));
            return strText ?? Properties.Resources.en;
        }

        private static ImageSource ToImageSource(Bitmap bitmap)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                // OnLoad decodes the whole image now, before the using block disposes the stream;
                // with deferred loading the frame would read from a closed stream. The stream is
                // rewound first because Save leaves the position at the end.
                return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }

        private static ImageSource[] ToImageSources(Bitmap normal, Bitmap hover, Bitmap pressed, Bitmap disabled)
        {
            // Keeps the argument order normal, hover, pressed, disabled as array indexes 0 to 3.
            return new ImageSource[] { ToImageSource(normal), ToImageSource(hover), ToImageSource(pressed), ToImageSource(disabled) };
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            uint minimum, current, maximum;
            // SourceInitialized is the first point where the window has a native handle for
            // MonitorFromWindow. On failure the slider is not enabled here and gets no
            // ValueChanged handler, so nothing ever writes brightness.
            if (!ReadBrightness(out minimum, out current, out maximum))
            {
                HKLogger.GetInstance().WriteLog("[MSettingWindow SourceInitialized] brightness can't be read");
                return;
            }
            HKLogger.GetInstance().WriteLog("[MSettingWindow SourceInitialized] brightness min = " + minimum + ", current = " + current + ", max = " + maximum);
            sliderBrightness.Minimum = minimum;
            sliderBrightness.Maximum = maximum;
            sliderBrightness.Value = current;
            sliderBrightness.IsEnabled = true;
            // Subscribed after Value is set, so loading the current level does not write it back
            // to the monitor; it also ensures physicalMonitors is set whenever the handler runs.
            sliderBrightness.ValueChanged += sliderBrightness_ValueChanged;
            UpdateButtons();
        }

        private bool ReadBrightness(out uint minimum, out uint current, out uint maximum)
        {
            minimum = current = maximum = 0;
            IntPtr hMonitor = MonitorFromWindow(new WindowInteropHelper(this).Handle, MONITOR_DEFAULTTONEAREST);
            if (hMonitor == IntPtr.Zero)
            {
                HKLogger.GetInstance().LogWin32Error(Marshal.GetLastWin32Error());
                return false;
            }
            uint count;
            if (!GetNumberOfPhysicalMonitorsFromHMONITOR(hMonitor, out count))
            {
                HKLogger.GetInstance().LogWin32Error(Marshal.GetLastWin32Error());
                return false;
            }
            // A display with no physical monitors leaves nothing to query, and no error code is
            // logged for it.
            if (count == 0)
            {
                return false;
            }
            PHYSICAL_MONITOR[] monitors = new PHYSICAL_MONITOR[count];
            if (!GetPhysicalMonitorsFromHMONITOR(hMonitor, count, monitors))
            {
                HKLogger.GetInstance().LogWin32Error(Marshal.GetLastWin32Error());
                return false;
            }
            // Stored before the brightness query so that, even if that query fails, Window_Closed
            // still releases the handles just obtained.
            physicalMonitors = monitors;
            // Only the first physical monitor of the display is read, and the handler later sets
            // only that one.
            if (!GetMonitorBrightness(physicalMonitors[0].hPhysicalMonitor, out minimum, out current, out maximum))
            {
                HKLogger.GetInstance().LogWin32Error(Marshal.GetLastWin32Error());
                return false;
            }
            return true;
        }

        private void UpdateButtons()
        {
            // With a range of 0 to 100, a value of 0 disables only btnDown and a value of 100
            // disables only btnUp.
            btnDown.IsEnabled = sliderBrightness.Value > sliderBrightness.Minimum;
            btnUp.IsEnabled = sliderBrightness.Value < sliderBrightness.Maximum;
        }

        private void sliderBrightness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider values are doubles; e.g. 42.6 rounds to 43 before it is sent as the new
            // level.
            uint brightness = (uint)Math.Round(e.NewValue);
            if (!SetMonitorBrightness(physicalMonitors[0].hPhysicalMonitor, brightness))
            {
                HKLogger.GetInstance().LogWin32Error(Marshal.GetLastWin32Error());
            }
            UpdateButtons();
        }

        // One step is the slider's LargeChange (10); the slider keeps its Value within Minimum and Maximum
        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            sliderBrightness.Value -= sliderBrightness.LargeChange;
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            // Changing Value raises ValueChanged, which applies the level to the monitor and
            // updates both buttons.
            sliderBrightness.Value += sliderBrightness.LargeChange;
        }

        private void btnText_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Null when the read failed before handles were obtained, so there is nothing to
            // release.
            if (physicalMonitors != null && !DestroyPhysicalMonitors((uint)physicalMonitors.Length, physicalMonitors))
            {
                HKLogger.GetInstance().LogWin32Error(Marshal.GetLastWin32Error());
            }
        }
    }
}
