using System;
using System.IO;
using System.IO.Packaging;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace ListwareForArcGis
{
    /// <summary>
    /// Appends error entries to one log file shared by every user of the machine, under the common
    /// application data folder.
    /// </summary>
    internal class Logging
    {
        private static String filePath;
        private static string logName = "LWA.log";
        static Logging()
        {
            filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Norvira DATA/Listware for ArcGis", logName);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            }
            catch (System.Exception eLog)
            {
                // do Nothing: entries are then dropped, as logging never throws
            }
        }
        /// <summary>
        /// Logging never throws, so callers can call it from catch blocks without further handling.
        /// </summary>
        static public void LogError(string description, Exception ex)
        {
            try
            {
                if (ex != null)
                {
                    WriteLine(DateTime.Now.ToString() + "\t" + description + Environment.NewLine + Utility.GetErrorMessage(ex) + Environment.NewLine);
                }
                else
                {
                    WriteLine(DateTime.Now.ToString() + "\t" + description + Environment.NewLine);
                }
            }
            catch (System.Exception eLog)
            {
                // do Nothing
            }
        }

        private static void WriteLine(string text)
        {
            // The file is opened and closed for each entry so no handle is held between writes; a
            // locked file just drops the entry.
            try
            {
                using StreamWriter writer = File.AppendText(filePath);
                writer.Write(text);
            }
            catch (System.Exception eLog)
            {
                // do Nothing
            }
        }
    }
}
