/*
 * Writes timestamped debug lines to a text file named after the host process, and reports its own
 * failures to the Windows event log. The static constructor picks the log folder once: the merpath
 * value under the Trace registry key, or else a DebugLogs folder beside the assembly. Each
 * LogMessage call checks the Trace key's level value, re-reads merpath to refresh the folder, and
 * then hands the line to WriteToFile. One lock object guards setup, the path refresh and each
 * append-and-rotate step. A file that grows past about 1 MB is renamed with a timestamp, so the
 * next write starts a new file.
 */
namespace RenmeTix
{
    using System;
    using System.Security.AccessControl;

    using System.Diagnostics;
    using System.IO;
    using System.Security.Permissions;
    using System.Reflection;
    using System.Threading;
    using Microsoft.Win32;
    using System.Security;

    public static class ZenleRenDebugClass
    {
        /// <summary>
        /// Folder with no trailing separator; the file-name fields start with a backslash so that
        /// plain concatenation forms a full path.
        /// </summary>
        private static string m_strLogFileFolderAlone;
        private static string m_strLogFileNameAloneWithNoExtn;  
        private static string m_strLogFileNameAloneWithExtn;
        private static string m_strLogFileExtn;
        private static string m_strLogFileFullPath;
        /// <summary>
        /// Size limit in bytes; once a write leaves the file longer than this, WriteToFile renames
        /// it.
        /// </summary>
        private static int m_nLogFileMaxSize;
        /// <summary>
        /// Shared lock for setup, GetDebugLogPath and WriteToFile, so path changes and
        /// append-plus-rotate steps from different threads never interleave.
        /// </summary>
        private static object m_CriticalSection = new object();
        /// <summary>
        /// The names are set up only while this count is zero, and the count is raised on every
        /// pass through the constructor body.
        /// </summary>
        private static int m_nRefCount;
        /// <summary>
        /// Prefix for event-log text when a write-permission demand fails.
        /// </summary>
        private static string m_strReport = "Inadequate permissions for debuglog folder, The debuglog folder should have permissions for Network Service";

        /// <summary>
        /// Runs once per application domain before the class is first used. Any exception is sent
        /// to the event log instead of escaping, and fields not yet assigned stay null.
        /// </summary>
        static ZenleRenDebugClass()
        {
            try
            {
                lock (m_CriticalSection)
                {
                    if (m_nRefCount == 0)
                    {
                        m_strLogFileNameAloneWithNoExtn = Process.GetCurrentProcess().MainModule.ModuleName;
                        // For Foo.exe this yields \Foo, which becomes \Foo.txt below.
                        m_strLogFileNameAloneWithNoExtn = "\\" + Path.GetFileNameWithoutExtension(m_strLogFileNameAloneWithNoExtn);   
                        m_strLogFileExtn = ".txt";
                        m_strLogFileNameAloneWithExtn = m_strLogFileNameAloneWithNoExtn + m_strLogFileExtn;
                        m_nLogFileMaxSize = 1000000;    // 1 MB

                        //
                        // Get MER Path from registry, if that is null use Executing assembly path to build
                        // debug log folder path.
                        // 
                        m_strLogFileFolderAlone = GetMERPath();
                        // Empty means the Trace key or its merpath value is missing, so the log
                        // goes to a DebugLogs folder beside the assembly instead.
                        if (m_strLogFileFolderAlone == "")
                        {
                            Assembly assembly = Assembly.GetExecutingAssembly();
                            Console.WriteLine("ExecutingAssembly is " + assembly.FullName);

                            string strDirectoryOfExecutingAssembly = Path.GetDirectoryName(assembly.Location);
                            m_strLogFileFolderAlone = strDirectoryOfExecutingAssembly + "\\DebugLogs";
                        }

                        // A missing folder is created outright. An existing one must grant write
                        // access, or the demand throws a SecurityException that is reported below.
                        FileIOPermission dummyPerm = new FileIOPermission(FileIOPermissionAccess.Write, m_strLogFileFolderAlone);
                        bool bExists = Directory.Exists(m_strLogFileFolderAlone);
                        if (!bExists)
                        {
                            Directory.CreateDirectory(m_strLogFileFolderAlone);

                        }
                        else
                        {
                            dummyPerm.Demand(); // Ensure that we have the permission to access this directory
                        }
                        
                        m_strLogFileFullPath = m_strLogFileFolderAlone + m_strLogFileNameAloneWithExtn;
                    }
                    m_nRefCount++;
                }
            }
            catch (System.Security.SecurityException ex)
            {
                ReportEvent(m_strReport + ex.Message);
            }
            catch (System.Exception exception)
            {
                ReportEvent(exception.Message.ToString());
            }
        }




        /// <summary>
        /// Formats one line, appends it under the lock, then rotates the file if it has grown past
        /// the limit. Example line: 3:7, 14:05:09.1234567, Thread ID: 12, Level: Info, message
        /// text.
        /// </summary>
        private static void WriteToFile(ZenleRenLogType debuglevel, String strPayload, string strLogFilePath)
        {
            StreamWriter streamWriter = null;

            //generate current date and time
            string currentDateAndTime = GetCurrentDateAndTime();

            //prepend data and time with the payload
            string finalPayload = "";
            finalPayload += currentDateAndTime;
            finalPayload += ", ";
            finalPayload += "Thread ID: ";
            // The thread is labelled by its hash code.
            finalPayload = finalPayload + Thread.CurrentThread.GetHashCode();
            finalPayload += ", ";
            finalPayload += "Level: ";
            finalPayload += debuglevel.ToString();
            finalPayload += ", ";
            finalPayload = finalPayload + strPayload;

            lock (m_CriticalSection)
            {
                try
                {
                    // AppendText creates the file if it is missing. The writer is closed right
                    // after writing, so the size check sees the new line and the file is not held
                    // open when it is moved.
                    streamWriter = File.AppendText(strLogFilePath);
                    streamWriter.WriteLine(finalPayload);

                    streamWriter.Close();   // Close the stream
                    streamWriter = null;

                    FileInfo fileInfo = new FileInfo(m_strLogFileFullPath);
                    if (fileInfo.Length > m_nLogFileMaxSize)
                    {
                        // Colons are not allowed in Windows file names, so 3:7, 14:05:09.1234567
                        // becomes 3;7, 14;05;09.1234567. The file is then renamed to \Foo_3;7,
                        // 14;05;09.1234567.txt in the same folder.
                        currentDateAndTime = currentDateAndTime.Replace(":", ";");
                        string newFile = m_strLogFileFolderAlone + m_strLogFileNameAloneWithNoExtn +  "_" + currentDateAndTime
                                         + m_strLogFileExtn;
                        int counter = 0;
                        // If that name is taken, the suffixes _1, _2 and so on are tried until one
                        // is free.
                        while (File.Exists(newFile))
                        {
                            counter++;
                            newFile = m_strLogFileFolderAlone + m_strLogFileNameAloneWithNoExtn +  "_" + currentDateAndTime + "_" + counter
                                         + m_strLogFileExtn;
                        }
                        fileInfo.MoveTo(newFile);
                    }
                }
                catch (NullReferenceException exception)
                {
                    ReportEvent(exception.Message.ToString());
                }
                catch (Exception exception)
                {
                    ReportEvent(exception.Message.ToString());
                }
                finally
                {
                    // Closes the writer only when an exception struck between opening it and the
                    // normal close.
                    if (streamWriter != null)
                    {
                        streamWriter.Close();   // Close the stream
                        streamWriter = null;
                    }
                }
            }
        }


        /// <summary>
        /// Builds month:day followed by the time of day, for example 3:7, 14:05:09.1234567, with
        /// fractional seconds shown only when they are nonzero. No year is included.
        /// </summary>
        private static string GetCurrentDateAndTime()
        {
            DateTime currentDateAndTime = DateTime.Now;
            int year = currentDateAndTime.Year;
            int month = DateTime.Now.Month;
            int day = DateTime.Now.Day;
            TimeSpan timeOfDay = DateTime.Now.TimeOfDay;

            string dateAndTime = month.ToString();
            dateAndTime = dateAndTime + ":" + day.ToString();
            dateAndTime += ", ";
            dateAndTime += timeOfDay.ToString();

            return dateAndTime;
        }

        /// <summary>
        /// True only when the Trace key exists under the local machine hive and its level value is
        /// nonzero; a missing value reads as 0. A value that is not an integer makes the cast
        /// throw, and LogMessage catches and reports that.
        /// </summary>
        public static bool IsDebugLoggingEnabled()
        {
            RegistryKey rkLocalMachine = Registry.LocalMachine;
            RegistryKey rkLocalMachineSubKeyTrace = rkLocalMachine.OpenSubKey(McConstClass.TRACE_REG_KEY_FULL, RegistryKeyPermissionCheck.ReadSubTree);

           // Check if Trace Reg key is existing
           if (rkLocalMachineSubKeyTrace == null)
            {
                rkLocalMachine.Close();
                return false;
            }

            // Get the debug key field value
            int nTempLevel = (int)rkLocalMachineSubKeyTrace.GetValue("level", 0);

            // close registry key
            rkLocalMachineSubKeyTrace.Close();
            rkLocalMachine.Close();

            if (nTempLevel == 0)
            {
                return false;   //  debug level diabled or no debug level
            }
            
            return true;
        }

        /// <summary>
        /// Same check as IsDebugLoggingEnabled, but on the EWSdebug value.
        /// </summary>
        public static bool IsEWSDebugLoggingEnabled()
        {
            RegistryKey rkLocalMachine = Registry.LocalMachine;
            RegistryKey rkLocalMachineSubKeyTrace = rkLocalMachine.OpenSubKey(McConstClass.TRACE_REG_KEY_FULL, RegistryKeyPermissionCheck.ReadSubTree);

            // Check if Trace Reg key is existing
            if (rkLocalMachineSubKeyTrace == null)
            {
                rkLocalMachine.Close();
                return false;
            }

            // Get the debug key field value
            int nEWSDEbugLoggingLevel = (int)rkLocalMachineSubKeyTrace.GetValue("EWSdebug", 0);

            // close registry key
            rkLocalMachineSubKeyTrace.Close();
            rkLocalMachine.Close();

            if (nEWSDEbugLoggingLevel == 0)
            {
                return false;   //  debug level diabled or no debug level
            }

            return true;
        }

        /// <summary>
        /// Returns the Trace key's merpath string, or an empty string when the key or the value is
        /// missing. If reading throws, the error is reported, and the result is null unless the
        /// value had already been read.
        /// </summary>
        public static String GetMERPath()
        {
            string strMerPath = null;
            try
            {
                // Get the path of mer.dll from Trace reg key-merpath value
                RegistryKey rkLocalMachine = Registry.LocalMachine;
                RegistryKey rkLocalMachineSubKeyTrace = rkLocalMachine.OpenSubKey(McConstClass.TRACE_REG_KEY_FULL, RegistryKeyPermissionCheck.ReadSubTree);

                // Check if Trace Reg key is existing
                if (rkLocalMachineSubKeyTrace == null)
                {
                    //  Close the registry LocalMachine handle object
                    rkLocalMachine.Close();

                    return "";
                }

                strMerPath = (string)rkLocalMachineSubKeyTrace.GetValue("merpath", "");

                // close registry key
                rkLocalMachineSubKeyTrace.Close();
                
                //  Close the registry LocalMachine handle object
                rkLocalMachine.Close();
            }
            catch (Exception exception)
            {
                ReportEvent(exception.Message.ToString());
            }
            return strMerPath;
        }

        /// <summary>
        /// Writes an Error entry with event ID 234 under a fixed event source. Any failure while
        /// writing the entry is swallowed, so reporting never throws to the caller.
        /// </summary>
        private static void ReportEvent(string strDescription)
        {
            try
            {
                EventLog.WriteEntry("Microsoft Exchange Transport", strDescription, EventLogEntryType.Error, 234);
            }
            catch (Exception)
            {
                // do nothing.
            }
        }

        /// <summary>
        /// Re-reads merpath on each call, so a registry change moves the log without a restart.
        /// Returns false only if an exception escapes the refresh.
        /// </summary>
        private static bool GetDebugLogPath()
        {
            try
            {
                lock (m_CriticalSection)
                {
                    // Without a merpath the folder that the static constructor chose stays.
                    string strMerPath = GetMERPath();
                    if (strMerPath != null && strMerPath.Length != 0)
                    {
                        m_strLogFileFolderAlone = strMerPath;
                    }

                    m_strLogFileFullPath = m_strLogFileFolderAlone + m_strLogFileNameAloneWithExtn;
                }
            }
            catch (Exception exception)
            {
                ReportEvent(exception.Message.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Logs at the Info level.
        /// </summary>
        public static void LogMessage(String strMsg)
        {
            LogMessage(ZenleRenLogType.Info, strMsg);
        }





        /// <summary>
        /// Writes only when the level value is nonzero and the path refresh succeeds. The folder
        /// must already exist, because only the static constructor creates one; otherwise the
        /// message is dropped silently. A failed write-permission demand is reported with the
        /// permissions hint.
        /// </summary>
        public static void LogMessage(ZenleRenLogType debuglevel, String strMsg)
        {
            try
            {
                if ((IsDebugLoggingEnabled() == true) && (GetDebugLogPath() == true))
                {
                    bool bExists = Directory.Exists(m_strLogFileFolderAlone);

                    if (bExists == true)
                    {
                        FileIOPermission filePermission = new FileIOPermission(FileIOPermissionAccess.Write, m_strLogFileFolderAlone);
                        filePermission.Demand();
                        WriteToFile(debuglevel, strMsg, m_strLogFileFullPath);

                    }
                }
            }
            catch (SecurityException ex)
            {
                ReportEvent(m_strReport + ex.Message);
            }
            catch (Exception exception)
            {
                ReportEvent(exception.Message.ToString());
            }
        }
    }
}


namespace RenmeTix
{
    /// <summary>
    /// Level names written into each log line through ToString.
    /// </summary>
    public enum ZenleRenLogType
    {
        Info,
        Warning,
        Critical,
        Trace,
        Error,
        kMcLogDebug,
        ZenleRenDebug,
        ZenleRenError,
        DEBUG_MSG_INFO,
        ERROR_MSG_ERROR
    }
}
