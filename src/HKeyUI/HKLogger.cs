/*
 * Appends timestamped lines to a per-user log file, but only when the current user's DBGLEVEL
 * registry value is above zero. The shared instance reads that setting once when built and sets
 * the log path under PROGRAMDATA, and WriteLog opens, appends to and closes the file for each
 * line.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.ComponentModel;


namespace HKeyUI
{
    class HKLogger
    {
        private const string REG_HotKeyUtility = @"Software\OEM\Hotkey Utility";

        private static HKLogger instance;
        public string strLogFileName;
        private bool LogKeyValue;


        public static HKLogger GetInstance()
        {
            if (instance == null)
            {
                instance = new HKLogger();
            }
            return instance;
        }

        public HKLogger()
        {
            try
            {
                RegistryKey myreg = Registry.CurrentUser.OpenSubKey(REG_HotKeyUtility,false);
                if (myreg != null)
                {
                    if (myreg.GetValue("DBGLEVEL") != null)
                    {
                        int ivalue = Convert.ToInt32(myreg.GetValue("DBGLEVEL"));
                        // Zero or a negative value turns logging off; a value that is not a number
                        // throws, lands in the catch and leaves logging off.
                        LogKeyValue = ivalue > 0;
                    }
                    
                }
                if (LogKeyValue)
                {
                    strLogFileName = "";
                    string path = System.Environment.GetEnvironmentVariable("PROGRAMDATA") + "\\OEM\\Hotkey Utility\\Log\\";
                    if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                    // The path ends in the user name, e.g. "<user>_HKeyMonitorSetting.log" inside
                    // the Log folder.
                    strLogFileName = path + System.Environment.UserName + "_HKeyMonitorSetting.log";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());

            }


        }

        public void WriteLog(string strLog)
        {
            try
            {
                if (LogKeyValue)
                {
                    DateTime currentTime = DateTime.Now;
                    // No handle is kept between calls, and any I/O exception is swallowed, so a
                    // failed write does not reach the caller.
                    StreamWriter sw = File.AppendText(strLogFileName);
                    sw.WriteLine(currentTime.ToString() + " " + strLog);
                    sw.Flush();
                    sw.Close();
                }
            }
            catch
            {
                return;
            }
        }

        public void LogWin32Error(int error)
        {
            // Win32Exception turns the code into the system's message text, e.g. 2 gives the
            // file-not-found message.
            string strErrMsg = new Win32Exception(error).Message;
            WriteLog("[Win32Error] errorCode=" + error + ": " + strErrMsg);
        }
    }
}
