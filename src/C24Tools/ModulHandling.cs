using System;
using y42Tools.Timer;
using y42Tools;

using Check24Connector.C24Settings;
using Check24Connector.C24Tools;

namespace Check24Connector.C24Tools
{
    /// <summary>
    /// Static holder for the module's lifecycle toward the module manager. The flag keeps the ping
    /// from being started twice in one process.
    /// </summary>
    public static class ModulHandling
    {
        private static bool TimerLaeuft { get; set; }

        /// <summary>
        /// *** DIESE METHODE NICHT VERÄNDERN ***
        /// Initialisiert das Modul und startet den Ping an den Modulmanager.
        /// </summary>
        public static void InitialisiereModul()
        {
            // Ping senden, damit der Modulmanager weiß, dass wir leben
            if (!TimerLaeuft)
            {
                // der Timer im Modulmanager wurde noch nicht gestartet. Dieses nachholen.
                Ping.StartePing(Check24Connector.C24Settings.Settings.ModulName, Check24Connector.C24Settings.Settings.MenueEintrag);
                // The flag is set only after StartePing returns, so if the start throws, the flag
                // stays false and the next call retries.
                TimerLaeuft = true;
            }
        }

        /// <summary>
        /// *** DIESE METHODE NICHT VERÄNDERN ***
        /// Stoppt den Pingtimer, so dass der Modulmanager feststellen kann, dass das Modul nicht mehr verfügbar ist.
        /// Danach wird das Programm komplett beendet.
        /// </summary>
        public static void BeendeModul()
        {
            if (TimerLaeuft)
            {
                // der Timer im Modulmanager noch aktiv. Stoppen.
                Ping.StoppePing();
                TimerLaeuft = false;
            }

            // The process exits with code 0 whether or not a ping was ever started.
            Environment.Exit(0);
        }

    }
}
