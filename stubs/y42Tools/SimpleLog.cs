// Stand-in for the ERP host's log (y42Tools.SimpleLog): writes each entry at or above the set
// severity to one file a day in the folder that SetLogFile names.
using System;
using System.IO;

namespace y42Tools
{
    public static class SimpleLog
    {
        public enum Severity
        {
            Info,
            Warning,
            Error,
            Exception
        }

        static string verzeichnis = Path.GetTempPath();
        static string praefix = "";
        static string suffix = "";
        static string endung = ".log";
        static Severity stufe = Severity.Info;
        static readonly object sperre = new object();

        /// <summary>Each argument that is null keeps its earlier value.</summary>
        public static void SetLogFile(string logDir, string prefix, string suffix, string extension, string dateFormat, Severity? logLevel,
                                      bool? startExplicitly, bool check, bool? writeText, string textExtension)
        {
            verzeichnis = logDir ?? verzeichnis;
            praefix = prefix ?? praefix;
            SimpleLog.suffix = suffix ?? SimpleLog.suffix;
            endung = extension ?? endung;
            stufe = logLevel ?? stufe;
        }

        static string FileName => Path.Combine(verzeichnis, praefix + DateTime.Now.ToString("yyyy_MM_dd") + suffix + endung);

        public static void Info(string message, bool useBackgroundTask = false) => Schreibe(Severity.Info, message);

        public static void Log(Exception ex, bool useBackgroundTask, int framesToSkip) => Schreibe(Severity.Exception, ex.ToString());

        static void Schreibe(Severity severity, string text)
        {
            if (severity < stufe)
                return;
            lock (sperre)
            {
                Directory.CreateDirectory(verzeichnis);
                File.AppendAllText(FileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + severity + " " + text + Environment.NewLine);
            }
        }
    }
}
