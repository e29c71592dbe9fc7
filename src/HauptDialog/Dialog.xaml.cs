/*
 * Drives the module's main settings window: it shows uptime and queue statistics, loads the
 * notification recipients and stored connection settings into the controls, and saves them back
 * after testing both servers. The constructor fills the recipient list before selecting the stored
 * group, then starts a one-second DispatcherTimer whose ticks call UpdateStatistik, which hands
 * slower work to a BackgroundWorker. Button_Click shows a wait overlay and then runs
 * SpeichereEinstellungen on the UI thread; it probes each server's protocols and writes settings
 * only if no probe chain fails. Admins can also flag all article rows for a new export.
 */
using y42Tools;
using Check24Connector.C24Settings;
using Check24Connector.HauptDialog;
using Npgsql;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WinSCP;
using Check24Connector.MsgDialoge;
using Check24Connector.C24Tools;
using y42Tools.Models.Std;

namespace Check24Connector.HauptDialog
{
    /// <summary>
    /// Interaktionslogik für Dialog.xaml
    /// </summary>
    public partial class Dialog : FensterMitHilfe
    {
        /// <summary>
        /// Reference point for the uptime display; ZeigeLaufzeit subtracts it from DateTime.UtcNow,
        /// so callers must pass a UTC time or the shown uptime is off by the local offset.
        /// </summary>
        private DateTime Start { get; set; }
        /// <summary>
        /// One worker is reused for every refresh, so at most one ZeigeDatenstand run is active at
        /// a time.
        /// </summary>
        private BackgroundWorker Worker { get; set; } = new BackgroundWorker();

        public Dialog(DateTime start)
        {
            Start = start;
            // Help context used by the FensterMitHilfe base; HilfeDatei is switched later by the
            // tab selection handlers.
            Handbuch = "admin";
            HilfeDatei = "informationen";

            InitializeComponent();
            // The wait overlay stays hidden until Button_Click shows it for a save;
            // SpeichereEinstellungen hides it again in its finally block.
            bitte_warten.Visibility = System.Windows.Visibility.Hidden;

            if (!AktBenutzer.IstAdmin)
            {
                tab_Einstellungen.Visibility = System.Windows.Visibility.Collapsed;
                tab_Admin.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                tab_Einstellungen.Visibility = System.Windows.Visibility.Visible;
                tab_Admin.Visibility = System.Windows.Visibility.Visible;
            }

            // Runs after the admin check and can override it: before setup is finished, even an
            // admin sees neither the info tab nor the admin tab.
            if (!C24Settings.Settings.IstInitialisiert)
            {
                tab_Info.Visibility = System.Windows.Visibility.Collapsed;
                tab_Admin.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                tab_Info.Visibility = System.Windows.Visibility.Visible;
                // Admin visibility repeats the first check, so the admin tab needs both admin
                // rights and finished setup.
                if (AktBenutzer.IstAdmin) tab_Admin.Visibility = System.Windows.Visibility.Visible;
            }

            // Order matters: InitEinstellungen looks up the stored group among the combo items
            // that HoleEmpfaenger adds, so swapping these calls would leave the default first
            // entry selected.
            HoleEmpfaenger();
            InitEinstellungen();

            // A DispatcherTimer ticks on the UI thread, so UpdateStatistik may write controls
            // directly; it is stopped on Closed so it stops refreshing a closed window.
            var timer = new System.Windows.Threading.DispatcherTimer();
            timer.Tick += DispatcherUpdateInfo_Tick;
            timer.Interval = new TimeSpan(0, 0, 1);
            timer.Start();
            Closed += (sender, e) => timer.Stop();
            
            // DoWork runs on a thread-pool thread, so anything ZeigeDatenstand does with controls
            // has to go through Dispatcher.
            Worker.DoWork += Worker_DoWork;

            // forceUpdate bypasses both the visibility check and the 30-second gate, because the
            // window is not shown yet here and the queue count would otherwise stay empty for up
            // to half a minute.
            UpdateStatistik(true);
        }

        private void DispatcherUpdateInfo_Tick(object sender, EventArgs e)
        {
            UpdateStatistik();
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // die Zeiten für den Datenstand ermitteln
            ZeigeDatenstand();
        }

        /// <summary>
        /// Called every second by the timer and once from the constructor. Uptime is refreshed on
        /// every call, the rest only while visible or forced, and the queue count and worker start
        /// only at seconds 0 and 30 UTC or when forced.
        /// </summary>
        public void UpdateStatistik(bool forceUpdate = false)
        {
            // Laufzeit aktualisieren
            ZeigeLaufzeit();

            if (!IsVisible && !forceUpdate) return; // der Rest muss nicht unbedingt aktualisiert werden.

            // es gibt ein paar Informationen, die "teuer" zu ermitteln sind. Die diese demnach
            // nur zweimal pro Minute zu holen und nur dann, wenn das Fenster tatsächlich sichtbar ist.
            if (DateTime.UtcNow.Second % 30 == 0 || forceUpdate)
            {
                // The queue size is read as a string from the option key ModulKennungOptionen +
                // ".ArtikelExport.Queue.Anz", with "0" passed as the fallback value.
                queue_anz.Content = Option.LeseOption(C24Settings.Settings.ModulKennungOptionen + ".ArtikelExport.Queue.Anz", "0");

                // RunWorkerAsync throws InvalidOperationException while the worker is busy, so a
                // slow run is simply not restarted and the next 30-second slot tries again.
                if (!Worker.IsBusy)
                {
                    Worker.RunWorkerAsync();
                }
            }
        }

        private void ZeigeLaufzeit()
        {
            // Adding the elapsed span to DateTime.MinValue (1 January of year 1, 00:00) turns it
            // into calendar parts, hence the minus one on year, month and day; e.g. 40 days 3
            // hours gives 10 February 03:00, shown as 1 Monat 9 Tage 3 Stunden 0 Minuten 0
            // Sekunden.
            DateTime laufzeit = DateTime.MinValue + (DateTime.UtcNow - Start);

            int year = laufzeit.Year - 1;
            int month = laufzeit.Month - 1;
            int day = laufzeit.Day - 1;
            int hour = laufzeit.Hour;
            int minute = laufzeit.Minute;
            int second = laufzeit.Second;

            string laufzeittext = "";
            // found makes every unit below the largest non-zero one appear too, even when it is
            // zero, so only leading zero units are dropped.
            bool found = false;

            if (year > 0 || found)
            {
                // The plural suffix is -e for Jahr, Monat and Tag and -n for Stunde, Minute and
                // Sekunde whenever the count is not 1, including 0; each part ends in a space, so
                // the text keeps a trailing space.
                laufzeittext = laufzeittext + year.ToString() + " Jahr" + (year != 1 ? "e " : " ");
                found = true;
            }

            if (month > 0 || found)
            {
                laufzeittext = laufzeittext + month.ToString() + " Monat" + (month != 1 ? "e " : " ");
                found = true;
            }

            if (day > 0 || found)
            {
                laufzeittext = laufzeittext + day.ToString() + " Tag" + (day != 1 ? "e " : " ");
                found = true;
            }

            if (hour > 0 || found)
            {
                laufzeittext = laufzeittext + hour.ToString() + " Stunde" + (hour != 1 ? "n " : " ");
                found = true;
            }

            if (minute > 0 || found)
            {
                laufzeittext = laufzeittext + minute.ToString() + " Minute" + (minute != 1 ? "n " : " ");
                found = true;
            }

            if (second > 0 || found)
            {
                laufzeittext = laufzeittext + second.ToString() + " Sekunde" + (second != 1 ? "n " : " ");
                found = true;
            }

            // Below one full second every part is zero and aktiv_seit gets an empty string.
            aktiv_seit.Content = laufzeittext;
        }

        private void ZeigeDatenstand()
        {
        }

        /// <summary>
        /// Fills the recipient combo box with every row of y42.gruppen, showing the name as
        /// content.
        /// </summary>
        private void HoleEmpfaenger()
        {
            using (var Conn = new NpgsqlConnection(DB.ConnectionString))
            {
                Conn.Open();

                using (var Cmd = new NpgsqlCommand("select id, name from y42.gruppen", Conn))
                {
                    using (var reader = Cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Tag holds the id as a boxed int; SpeichereEinstellungen unboxes it
                            // with (int), which works only because an int, not a long or string,
                            // is stored here.
                            empfaenger_benachrichtigungen.Items.Add(new ComboBoxItem
                            {
                                Content = reader["name"],
                                Tag = System.Convert.ToInt32(reader["id"].ToString())
                            });
                        }
                    }
                }
                // The first group is the default selection; InitEinstellungen replaces it with the
                // stored group when one matches.
                empfaenger_benachrichtigungen.SelectedIndex = 0;
            }
        }

        private void InitEinstellungen()
        {
            // The stored group is matched by comparing Tag and id as strings; if no item matches,
            // the first item set by HoleEmpfaenger stays selected.
            int gruppenId = C24Settings.Settings.EmpfaengerBenachrichtigungen;
            foreach (ComboBoxItem item in empfaenger_benachrichtigungen.Items)
            {
                if (item.Tag.ToString() == gruppenId.ToString())
                {
                    empfaenger_benachrichtigungen.SelectedItem = item;
                    break;
                }
            }

            // Connection fields for the server behind the check24_* controls; the password goes
            // into a PasswordBox and is read back through Password when saving.
            check24_host.Text = C24Settings.Settings.Check24FTPHost;
            check24_port.Value = C24Settings.Settings.Check24FTPPort;
            check24_username.Text = C24Settings.Settings.Check24FTPUserName;
            check24_pwd.Password = C24Settings.Settings.Check24FTPPwd;
            FTPTools.FuelleComboBoxMitProtokollen(check24_protokoll, C24Settings.Settings.Check24FTPTyp);

            haendler_host.Text = C24Settings.Settings.HaendlerFTPHost;
            haendler_port.Value = C24Settings.Settings.HaendlerFTPPort;
            haendler_username.Text = C24Settings.Settings.HaendlerFTPUserName;
            haendler_pwd.Password = C24Settings.Settings.HaendlerFTPPwd;
            FTPTools.FuelleComboBoxMitProtokollen(haendler_protokoll, C24Settings.Settings.HaendlerFTPTyp);
            haendler_verzeichnis.Text = C24Settings.Settings.HaendlerVerzeichnis;
            haendler_feedname.Text = C24Settings.Settings.HaendlerFeedName;

            // Interval values are ints in settings and are converted back with Convert.ToInt32 on
            // save.
            timer_artikeldaten.Value = C24Settings.Settings.TimerExportArtikel;
            timer_bestellimport.Value = C24Settings.Settings.TimerImportBestellungen;
        }

        /// <summary>
        /// Only admins may save. The save is delayed 200 ms and then marshalled back with
        /// Dispatcher.Invoke, because SpeichereEinstellungen runs on the UI thread and blocks it
        /// during connection tests; the delay lets WPF render the overlay first.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (!AktBenutzer.IstAdmin) return;

            bitte_warten.Visibility = System.Windows.Visibility.Visible;
            Task.Delay(200).ContinueWith(_ =>
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    SpeichereEinstellungen();
                }));
            });
        }

        /// <summary>
        /// Reads both servers' inputs and probes each server for which credentials were entered. It
        /// writes the settings only if no probe chain fails; on failure it shows an error, focuses
        /// the host box and returns without saving anything. The finally block hides the overlay on
        /// every path, including those returns.
        /// </summary>
        private void SpeichereEinstellungen()
        {
            try
            {
                // CHECK24 FTP holen
                string check24HostName = check24_host.Text;
                // A port of 0 means none was entered; the protocol defaults 22 and 21 then apply.
                Int64 check24Port = check24_port.Value;
                string check24UserName = check24_username.Text;
                string check24Pwd = check24_pwd.Password;
                int check24FTPTyp = FTPTools.HoleProtokollAuswahl(check24_protokoll);

                // Zugangsdaten prüfen
                if (!String.IsNullOrWhiteSpace(check24UserName) || !String.IsNullOrWhiteSpace(check24Pwd))
                {
                    // Reached only when a user name or password is entered; with both blank
                    // nothing is probed, and the protocol and port are saved as entered, port 0
                    // included. There is one option set per protocol: SFTP on 22, explicit FTPS on
                    // 21 and plain FTP on 21, each with a 15 second timeout.
                    SessionOptions ftpsession_sftp = new SessionOptions
                    {
                        Protocol = WinSCP.Protocol.Sftp,
                        HostName = check24HostName,
                        PortNumber = 22,
                        UserName = check24UserName,
                        Password = check24Pwd,
                        GiveUpSecurityAndAcceptAnySshHostKey = true,
                        Timeout = TimeSpan.FromSeconds(15)
                    };

                    SessionOptions ftpsession_ftpse = new SessionOptions
                    {
                        Protocol = WinSCP.Protocol.Ftp,
                        FtpSecure = FtpSecure.Explicit,
                        HostName = check24HostName,
                        PortNumber = 21,
                        UserName = check24UserName,
                        Password = check24Pwd,
                        Timeout = TimeSpan.FromSeconds(15)
                    };
                    SessionOptions ftpsession_ftpnorm = new SessionOptions
                    {
                        Protocol = WinSCP.Protocol.Ftp,
                        FtpSecure = FtpSecure.None,
                        HostName = check24HostName,
                        PortNumber = 21,
                        UserName = check24UserName,
                        Password = check24Pwd,
                        Timeout = TimeSpan.FromSeconds(15)
                    };

                    // A non-zero port overrides all three defaults; Convert.ToInt32 throws
                    // OverflowException for values outside the int range, which the outer catch
                    // reports as a save error.
                    if (check24Port != 0)
                    {
                        ftpsession_sftp.PortNumber = Convert.ToInt32(check24Port);
                        ftpsession_ftpse.PortNumber = Convert.ToInt32(check24Port);
                        ftpsession_ftpnorm.PortNumber = Convert.ToInt32(check24Port);
                    }

                    // Keeps the message of the last failed attempt for the error box; when a
                    // session ends up not Opened, a bare Exception is thrown, whose message is the
                    // generic default text.
                    String fehler_message = "";
                    // One Session is reused for every attempt; each success closes it again before
                    // the type is narrowed.
                    using (Session session = new Session())
                    {
                        // The three blocks run in the order SFTP, FTPES, FTP, and the selection
                        // decides which of them run: SFTP, FTPES or FTP tries only that one,
                        // AutomatischSicher tries SFTP then FTPES, and AutomatischSFTP tries all
                        // three. The first success rewrites the type to that protocol and stores
                        // its port, so no later block matches.
                        if (check24FTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_SFTP
                            || check24FTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_AutomatischSicher
                            || check24FTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_AutomatischSFTP)
                        {
                            try
                            {
                                session.Open(ftpsession_sftp);
                                if (session.Opened)
                                {
                                    session.Close();
                                    check24FTPTyp = (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_SFTP;
                                    check24Port = ftpsession_sftp.PortNumber;
                                }
                                else
                                {
                                    throw new Exception();
                                }
                            }
                            catch (Exception e)
                            {
                                fehler_message = e.Message;
                                // A failed explicit SFTP choice becomes Automatisch, which no
                                // later block accepts, so it ends in the error below; the
                                // automatic modes keep their value and fall through.
                                if (check24FTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_SFTP) check24FTPTyp = (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_Automatisch;
                            }
                        }

                        if (check24FTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_FTPES
                            || check24FTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_AutomatischSicher
                            || check24FTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_AutomatischSFTP)
                        {
                            try
                            {
                                session.Open(ftpsession_ftpse);
                                if (session.Opened)
                                {
                                    session.Close();
                                    check24FTPTyp = (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_FTPES;
                                    check24Port = ftpsession_ftpse.PortNumber;
                                }
                                else
                                {
                                    throw new Exception();
                                }
                            }
                            catch (Exception e)
                            {
                                fehler_message = e.Message;

                                // AutomatischSicher stops here on failure, since the plain FTP
                                // block accepts only FTP and AutomatischSFTP; AutomatischSFTP
                                // keeps its value and goes on to plain FTP.
                                if (check24FTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_FTPES
                                    || check24FTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_AutomatischSicher) check24FTPTyp = (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_Automatisch;

                            }

                        }

                        if (check24FTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_FTP
                            || check24FTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_AutomatischSFTP)
                        {
                            try
                            {
                                session.Open(ftpsession_ftpnorm);
                                if (session.Opened)
                                {
                                    session.Close();
                                    check24FTPTyp = (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_FTP;
                                    check24Port = ftpsession_ftpnorm.PortNumber;
                                }
                                else
                                {
                                    throw new Exception();
                                }
                            }
                            catch (Exception e)
                            {
                                fehler_message = e.Message;
                                // This is the last fallback, so any failure here means no protocol
                                // worked.
                                check24FTPTyp = (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_Automatisch;

                            }

                        }
                    }

                    // Automatisch is also what remains if Automatisch itself was selected, since
                    // no block accepts it. Example: AutomatischSFTP with port 0, where SFTP and
                    // FTPES fail and plain FTP succeeds, goes on to save type FTP with port 21.
                    if (check24FTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_Automatisch)
                    {
                        // es sit zwar ein FTP auszuwählen, es hat aber kein bekanntes Protokoll funkticonierte.
                        // Fehlermeldung ausgeben
                        MessageBox.Show("Beim Versuch, mit den eingegebenen Zugangsdaten eine Verbindung zu CHECK24 aufzubauen ist ein Fehler aufgetreten.\n\nBitte überprüfen Sie Ihre Einstellungen\n\n" + fehler_message, "Fehler beim Verbindungsaufbau", MessageBoxButton.OK, MessageBoxImage.Error);
                        // Index 1 is the settings tab; the return skips every write below, so
                        // nothing is partially saved.
                        SetzeFocus(1, check24_host);
                        return;
                    }
                }

                // Händler FTP holen
                string haendlerHostName = haendler_host.Text;
                Int64 haendlerPort = haendler_port.Value;
                string haendlerUserName = haendler_username.Text;
                string haendlerPwd = haendler_pwd.Password;
                int haendlerFTPTyp = FTPTools.HoleProtokollAuswahl(haendler_protokoll);
                // A blank feed name is replaced by the fixed default check24.txt before saving.
                string haendlerFeedname = haendler_feedname.Text;

                // feedname prüfen und ggf ändern
                if (string.IsNullOrWhiteSpace(haendlerFeedname)) haendlerFeedname = "check24.txt";

                // Same probing as for the check24_* server, with the same protocol rules and port
                // defaults; these catches keep no error message, so the dialog shows only the
                // generic text.
                if (!String.IsNullOrWhiteSpace(haendlerUserName) || !String.IsNullOrWhiteSpace(haendlerPwd))
                {
                    SessionOptions ftpsession_sftp = new SessionOptions
                    {
                        Protocol = WinSCP.Protocol.Sftp,
                        HostName = haendlerHostName,
                        PortNumber = 22,
                        UserName = haendlerUserName,
                        Password = haendlerPwd,
                        GiveUpSecurityAndAcceptAnySshHostKey = true,
                        Timeout = TimeSpan.FromSeconds(15)
                    };

                    SessionOptions ftpsession_ftpse = new SessionOptions
                    {
                        Protocol = WinSCP.Protocol.Ftp,
                        FtpSecure = FtpSecure.Explicit,
                        HostName = haendlerHostName,
                        PortNumber = 21,
                        UserName = haendlerUserName,
                        Password = haendlerPwd,
                        Timeout = TimeSpan.FromSeconds(15)
                    };
                    SessionOptions ftpsession_ftpnorm = new SessionOptions
                    {
                        Protocol = WinSCP.Protocol.Ftp,
                        FtpSecure = FtpSecure.None,
                        HostName = haendlerHostName,
                        PortNumber = 21,
                        UserName = haendlerUserName,
                        Password = haendlerPwd,
                        Timeout = TimeSpan.FromSeconds(15)
                    };

                    if (haendlerPort != 0)
                    {
                        ftpsession_sftp.PortNumber = Convert.ToInt32(haendlerPort);
                        ftpsession_ftpse.PortNumber = Convert.ToInt32(haendlerPort);
                        ftpsession_ftpnorm.PortNumber = Convert.ToInt32(haendlerPort);
                    }

                    using (Session session = new Session())
                    {
                        if (haendlerFTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_SFTP
                            || haendlerFTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_AutomatischSicher
                            || haendlerFTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_AutomatischSFTP)
                        {
                            try
                            {
                                session.Open(ftpsession_sftp);
                                if (session.Opened)
                                {
                                    session.Close();
                                    haendlerFTPTyp = (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_SFTP;
                                    haendlerPort = ftpsession_sftp.PortNumber;
                                }
                                else
                                {
                                    throw new Exception();
                                }
                            }
                            catch
                            {
                                if (haendlerFTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_SFTP) haendlerFTPTyp = (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_Automatisch;

                            }

                        }

                        if (haendlerFTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_FTPES
                            || haendlerFTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_AutomatischSicher
                            || haendlerFTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_AutomatischSFTP)
                        {
                            try
                            {
                                session.Open(ftpsession_ftpse);
                                if (session.Opened)
                                {
                                    session.Close();
                                    haendlerFTPTyp = (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_FTPES;
                                    haendlerPort = ftpsession_ftpse.PortNumber;
                                }
                                else
                                {
                                    throw new Exception();
                                }

                            }
                            catch
                            {
                                // As above, AutomatischSicher ends here on failure, while
                                // AutomatischSFTP moves on to plain FTP.
                                if (haendlerFTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_FTPES
                                    || haendlerFTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_AutomatischSicher) haendlerFTPTyp = (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_Automatisch;

                            }

                        }

                        if (haendlerFTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_FTP
                            || haendlerFTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_AutomatischSFTP)
                        {
                            try
                            {
                                session.Open(ftpsession_ftpnorm);
                                if (session.Opened)
                                {
                                    session.Close();
                                    haendlerFTPTyp = (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_FTP;
                                    haendlerPort = ftpsession_ftpnorm.PortNumber;
                                }
                                else
                                {
                                    throw new Exception();
                                }


                            }
                            catch
                            {
                                haendlerFTPTyp = (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_Automatisch;

                            }

                        }
                    }

                    // The check24_* server may already have passed its probe, but none of its
                    // values are saved either when this check fails.
                    if (haendlerFTPTyp == (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_Automatisch)
                    {
                        // es sit zwar ein FTP auszuwählen, es hat aber kein bekanntes Protokoll funkticonierte.
                        // Fehlermeldung ausgeben
                        MessageBox.Show("Beim Versuch, mit den eingegebenen Zugangsdaten eine Verbindung zu Ihrem Internet-Server aufzubauen ist ein Fehler aufgetreten.\n\nBitte überprüfen Sie Ihre Einstellungen", "Fehler beim Verbindungsaufbau", MessageBoxButton.OK, MessageBoxImage.Error);
                        SetzeFocus(1, haendler_host);
                        return;
                    }
                }

                // Einstellungen speichern
                C24Settings.Settings.EmpfaengerBenachrichtigungen = (int)(empfaenger_benachrichtigungen.SelectedItem as ComboBoxItem).Tag;

                // The saved protocol and port are the ones the probe found, not necessarily the
                // ones selected. The recipient assignment just before assumes an item is selected;
                // otherwise its cast throws NullReferenceException, which the outer catch reports.
                C24Settings.Settings.Check24FTPHost = check24HostName;
                C24Settings.Settings.Check24FTPPort = Convert.ToInt32(check24Port);
                C24Settings.Settings.Check24FTPUserName = check24UserName;
                C24Settings.Settings.Check24FTPPwd = check24Pwd;
                C24Settings.Settings.Check24FTPTyp = check24FTPTyp;

                C24Settings.Settings.HaendlerFTPHost = haendlerHostName;
                C24Settings.Settings.HaendlerFTPPort = Convert.ToInt32(haendlerPort);
                C24Settings.Settings.HaendlerFTPUserName = haendlerUserName;
                C24Settings.Settings.HaendlerFTPPwd = haendlerPwd;
                C24Settings.Settings.HaendlerFTPTyp = haendlerFTPTyp;

                C24Settings.Settings.HaendlerFeedName = haendlerFeedname;
                C24Settings.Settings.HaendlerVerzeichnis = haendler_verzeichnis.Text;

                C24Settings.Settings.TimerExportArtikel = Convert.ToInt32(timer_artikeldaten.Value);
                C24Settings.Settings.TimerImportBestellungen = Convert.ToInt32(timer_bestellimport.Value);

                // The window closes before the first-setup check, so the completion dialog appears
                // on its own; the finally block still runs afterwards.
                Close();

                // wenn Einstellungen noch nicht fertig waren, dann diese als finalisiert ansehen.
                if (!C24Settings.Settings.IstInitialisiert)
                {
                    // Set once; later saves skip the completion dialog, and the constructor then
                    // shows the info tab, plus the admin tab for admins.
                    C24Settings.Settings.IstInitialisiert = true;

                    // Abschlussnachricht anzeigen
                    FertigEingerichtet fe = new FertigEingerichtet();
                    fe.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // sonst ginge der Fehler in der Task von Button_Click unbemerkt verloren
                MessageBox.Show("Beim Speichern der Einstellungen ist ein Fehler aufgetreten.\n\n" + ex.Message, "Fehler beim Speichern", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                bitte_warten.Visibility = System.Windows.Visibility.Hidden;
            }
        }



        private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Admin only, after confirmation. Sets yanis42_stand to a fixed early date on every
        /// artikel row of this marketplace's matching table, so the next export treats those rows
        /// as out of date.
        /// </summary>
        private void Button_NeuUebertragen_Click(object sender, RoutedEventArgs e)
        {
            if (!AktBenutzer.IstAdmin) return;

            if (MessageBox.Show("SÄMTLICHE CHECK24 Artikel erneut übertragen?", "Daten neu übertragen", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.No) return;

            using (var Conn = new NpgsqlConnection(DB.ConnectionString))
            {
                Conn.Open();

                // A null result leads to the error message in the else branch.
                Marktplatz mp = C24Tools.Tools.ShopConnectorMarktplatz();
                if (mp != null)
                {
                    // Must match the name SimpleCrudResolver builds, with the id padded to five
                    // digits (e.g. 7 gives mpm.marktplaetze_matching_00007). A table name cannot
                    // be a command parameter, so it is formatted into the SQL, while the
                    // marketplace id is passed as @idm.
                    string tableName = "mpm.marktplaetze_matching_" + mp.Id.ToString("00000");

                    // alle Artikeldaten einfach auf Stand setzen, damit bei der nächsten Übertragung angeschoben werden.
                    // Alle Bildmatchings ignorieren, da ja die Entitäten gleich bleiben, wird sonst direkt wieder gefiltert
                    using (NpgsqlCommand Cmd1 = new NpgsqlCommand(String.Format("update {0} set yanis42_stand = '{1}' where id_marktplatz = @idm and yanis42_typ = 'artikel'", tableName, "1990-01-01"), Conn))
                    {
                        Cmd1.Parameters.AddWithValue("@idm", mp.Id);
                        Cmd1.ExecuteNonQuery();
                    }

                    MessageBox.Show("Sämtliche Artikeldaten werden erneut nach CHECK24 übertragen.", "Artikel neu übertragen", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Beim Versuch, das Übertragen der Artikel erneut zu veranlassen, ist leider ein Fehler aufgetreten.\n\nBitte versuchen Sie es zu einem späteren Zeitpunkt erneut.", "Artikel neu übertragen", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
        }

        private void Button_Script_bearbeiten_Click(object sender, RoutedEventArgs e)
        {
            // Opens the Script dialog modally; the handler returns once that dialog is closed.
            Script script = new Script();
            script.ShowDialog();
        }

        /// <summary>
        /// Picks the help file by main tab: index 2 gives administration, any index other than 1
        /// and 2 gives informationen, and index 1 leaves HilfeDatei alone so the choice made by
        /// Tabcontrol_einstellungen_SelectionChanged is kept.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = tabControl.SelectedIndex;
            switch (index)
            {
                case 1:
                    break;
                case 2:
                    HilfeDatei = "administration";
                    break;
                default:
                    HilfeDatei = "informationen";
                    break;
            }
        }

        private void Tabcontrol_einstellungen_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Acts only while the settings tab (main index 1) is open; the inner tab index picks
            // the help topic, and index 0 or any other index maps to the notifications page.
            if (tabControl.SelectedIndex == 1)
            {
                switch (tabcontrol_einstellungen.SelectedIndex)
                {
                    case 1:
                        HilfeDatei = "einstellungen-autorisierung";
                        break;
                    case 2:
                        HilfeDatei = "einstellungen-intervalle";
                        break;
                    default:
                        HilfeDatei = "einstellungen-benachrichtigungen";
                        break;
                }

            }
        }

        /// <summary>
        /// Called from SpeichereEinstellungen on the UI thread before it returns. Both steps are
        /// deferred through thread-pool continuations and Dispatcher.Invoke: the tab switches after
        /// 100 ms and the focus follows after 200 ms, so the tab content has been loaded before
        /// Focus is called.
        /// </summary>
        private void SetzeFocus(int tabIndex, TextBox textBox)
        {
            System.Threading.Tasks.Task.Delay(100).ContinueWith(_ =>
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    tabControl.SelectedIndex = tabIndex;
                }));
            });

            System.Threading.Tasks.Task.Delay(200).ContinueWith(_ =>
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    textBox.Focus();
                }));
            });
        }
    }
}
