// Plain stand-ins for the host functions of the ERP host's library y42Tools (system connection,
// setup, update, help, module ping, current user, computer and module, CPU, FTP protocol choice)
// that let the connector run outside the host. The licence check always refuses.
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace y42Tools
{
    public static class Torronex42
    {
        /// <summary>Says whether the database could be opened.</summary>
        public static bool VerbindeMitSystem()
        {
            try
            {
                using (var conn = DB.Verbindung())
                    conn.Open();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool HandleSetup() => false;

        public static bool IstConnectorUser() => true;

        public static bool TesteSystemAufShutdown() => false;

        public static void BeachteCPULeistung(int stufe) { }
    }

    public static class Update
    {
        public static bool ModulBenoetigtUpdate() => false;

        public static void StarteComputerUpdate() { }
    }

    public static class Lizenz
    {
        public static bool ReadOnlyModus => true;

        /// <summary>There is no licence server here: the check always refuses and ends the module.</summary>
        public static void TesteLizenz(string modulName, string modulCode)
        {
            MessageBox.Show("Für \"" + modulName + "\" liegt keine gültige Lizenz vor. Das Modul wird beendet.", "Lizenz", MessageBoxButton.OK, MessageBoxImage.Stop);
            Environment.Exit(0);
        }
    }

    public static class Hilfe
    {
        public static string Produkt { get; set; }
        public static string Handbuch { get; set; }
        public static string Version { get; set; }
    }

    public class FensterMitHilfe : Window
    {
        public string Handbuch { get; set; }
        public string HilfeDatei { get; set; }
    }

    public static class Datenverzeichnis
    {
        public static string Pfad => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "torronex42");
    }

    public static class AktBenutzer
    {
        public static int Id => 1;
        public static bool IstAdmin => true;
    }

    public static class AktComputer
    {
        public static int Id => 1;
    }

    public static class AktModul
    {
        public static string Kennung => "1";
    }

    public static class FTPTools
    {
        /// <summary>The values are the stored protocol types that the workers read.</summary>
        public enum FTPSicherheitsProtokoll
        {
            Protokoll_Automatisch = 0,
            Protokoll_FTP = 1,
            Protokoll_FTPES = 2,
            Protokoll_SFTP = 3,
            Protokoll_AutomatischSicher = 4,
            Protokoll_AutomatischSFTP = 5
        }

        public static void FuelleComboBoxMitProtokollen(ComboBox comboBox, int typ)
        {
            comboBox.Items.Clear();
            comboBox.Items.Add(new ComboBoxItem { Content = "Automatisch (SFTP, FTPES, FTP)", Tag = FTPSicherheitsProtokoll.Protokoll_AutomatischSFTP });
            comboBox.Items.Add(new ComboBoxItem { Content = "Automatisch sicher (SFTP, FTPES)", Tag = FTPSicherheitsProtokoll.Protokoll_AutomatischSicher });
            comboBox.Items.Add(new ComboBoxItem { Content = "SFTP", Tag = FTPSicherheitsProtokoll.Protokoll_SFTP });
            comboBox.Items.Add(new ComboBoxItem { Content = "FTPES", Tag = FTPSicherheitsProtokoll.Protokoll_FTPES });
            comboBox.Items.Add(new ComboBoxItem { Content = "FTP", Tag = FTPSicherheitsProtokoll.Protokoll_FTP });
            comboBox.SelectedItem = comboBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (int)i.Tag == typ) ?? comboBox.Items[0];
        }

        public static int HoleProtokollAuswahl(ComboBox comboBox) => (int)((ComboBoxItem)comboBox.SelectedItem).Tag;
    }
}

namespace y42Tools.Timer
{
    public static class Ping
    {
        public static void StartePing(string modulName, string menueEintrag) { }

        public static void StoppePing() { }
    }
}
