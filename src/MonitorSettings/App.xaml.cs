/*
 * Starts the WPF application only when no other process with the same name is running and a
 * machine-wide registry flag allows it. It reads a "Brightness" value from two metadata paths
 * under HKEY_LOCAL_MACHINE and shuts down unless the value that was read last equals "1".
 */
using System;
using System.Windows;
using System.Diagnostics;
using Microsoft.Win32;
using HKeyUI;

namespace MonitorSettings
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The same metadata path, given directly and under Wow6432Node, so the flag is found in
        /// either registry location.
        /// </summary>
        public const string REG_METADATA = "Software\\OEM\\Metadata";
        public const string REG_METADATA64 = "Software\\Wow6432Node\\OEM\\Metadata";
    
        protected override void OnStartup(StartupEventArgs e)
        {
 
            Process current = Process.GetCurrentProcess();
            // The count includes this process, so any result above one means another copy is
            // already running.
            if(Process.GetProcessesByName(current.ProcessName).Length > 1)
            {
                Application.Current.Shutdown();
                return;
            }
            // Starts false, so missing keys or values end in shutdown.
            bool isSupportMSetting = false;
            RegistryKey subkey32 = Registry.LocalMachine.OpenSubKey(REG_METADATA, false);
            if(subkey32 != null)
            {
                HKLogger.GetInstance().WriteLog("[APP OnStartup] Metadata x86 registry found");
                if (subkey32.GetValue("Brightness") != null)
                {
                    string strBrightnessVal = subkey32.GetValue("Brightness").ToString();
                    // Exact string match: a stored 1 passes, while "01" or "true" does not.
                    isSupportMSetting = strBrightnessVal.Equals("1");
                    HKLogger.GetInstance().WriteLog("[APP OnStartup] Brightness value = " + strBrightnessVal);
                }
            }else
            {
                HKLogger.GetInstance().WriteLog("[APP OnStartup] Metadata x86 registry NOT FOUND");
            }

            RegistryKey subkey64 = Registry.LocalMachine.OpenSubKey(REG_METADATA64, false);
            if (subkey64 != null)
            {
                HKLogger.GetInstance().WriteLog("[APP OnStartup] Metadata x64 registry found");
                if (subkey64.GetValue("Brightness") != null)
                {
                    string strBrightnessVal = subkey64.GetValue("Brightness").ToString();
                    // This overwrites the first result, so a first "1" followed by a second "0"
                    // still shuts down.
                    isSupportMSetting = strBrightnessVal.Equals("1");
                    HKLogger.GetInstance().WriteLog("[APP OnStartup] Brightness value = " + strBrightnessVal);
                }
            }else
            {
                HKLogger.GetInstance().WriteLog("[APP OnStartup] Metadata x64 registry NOT FOUND");
            }

            if(!isSupportMSetting)
            {
                HKLogger.GetInstance().WriteLog("[APP OnStartup] NOT SUPPORT MSETTING");
                Application.Current.Shutdown();
                return;
            }
            // Reached only when supported, so base startup is skipped on every shutdown path.
            base.OnStartup(e);
        }
    }
}
