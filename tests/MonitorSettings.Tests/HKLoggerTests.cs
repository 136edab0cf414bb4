/*
 * Checks that the logger's debug level, read from DBGLEVEL under the current user's Hotkey Utility
 * key, decides whether anything is logged. Each test points PROGRAMDATA at its own new temporary
 * folder and writes DBGLEVEL before it constructs the logger. Dispose removes the value and the
 * folder. A level of 1 must produce a per-user log file in that folder holding a timestamped
 * message line and a Win32 error line; a level of 0 must leave no file name and an empty folder.
 */
using System;
using System.IO;
using Microsoft.Win32;
using HKeyUI;
using Xunit;

namespace MonitorSettings.Tests
{
    // Runs the real HKLogger against Mono's registry (a file store under ~/.mono/registry).
    public class HKLoggerTests : IDisposable
    {
        private const string REG_HotKeyUtility = @"Software\OEM\Hotkey Utility";
        /// <summary>
        /// A fresh GUID for each test class instance keeps each test's log files apart.
        /// </summary>
        private readonly string programData = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public HKLoggerTests()
        {
            Directory.CreateDirectory(programData);
            Environment.SetEnvironmentVariable("PROGRAMDATA", programData);
        }

        public void Dispose()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_HotKeyUtility))
            {
                // Passing false makes the delete a no-op when the value is absent.
                key.DeleteValue("DBGLEVEL", false);
            }
            Directory.Delete(programData, true);
        }

        private static void SetDebugLevel(int level)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_HotKeyUtility))
            {
                key.SetValue("DBGLEVEL", level);
            }
        }

        [Fact]
        public void DebugLevelAboveZeroAppendsTimedLinesAndWin32Errors()
        {
            SetDebugLevel(1);
            HKLogger logger = new HKLogger();

            logger.WriteLog("[APP OnStartup] NOT SUPPORT MSETTING");
            logger.LogWin32Error(5);

            Assert.StartsWith(programData, logger.strLogFileName);
            Assert.EndsWith(Environment.UserName + "_HKeyMonitorSetting.log", logger.strLogFileName);
            string[] lines = File.ReadAllLines(logger.strLogFileName);
            Assert.Equal(2, lines.Length);
            // If the message is missing, IndexOf returns -1 and Substring throws; otherwise the
            // text before the message must parse as a date and time.
            string time = lines[0].Substring(0, lines[0].IndexOf(" [APP OnStartup] NOT SUPPORT MSETTING"));
            DateTime.Parse(time);
            Assert.Matches(@" \[Win32Error\] errorCode=5: \S", lines[1]);
        }

        [Fact]
        public void DebugLevelZeroWritesNothing()
        {
            SetDebugLevel(0);
            HKLogger logger = new HKLogger();

            logger.WriteLog("[APP OnStartup] NOT SUPPORT MSETTING");
            logger.LogWin32Error(5);

            Assert.Null(logger.strLogFileName);
            Assert.Empty(Directory.GetFileSystemEntries(programData));
        }
    }
}
