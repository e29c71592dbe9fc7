/*
 * Builds a tab-separated product feed from the article, stock and price data and uploads it to the
 * merchant's FTP or SFTP server. A 5-second timer starts a background worker, which runs under a
 * shared lock and is throttled by a stored timestamp of the last export. When articles are out of
 * sync or due for deletion, the worker takes these steps in order: it compiles the user's
 * per-article script, copies the marketplace's matching rows under the negated marketplace id, and
 * builds one feed line per article. Each article's result is recorded in that copy. Only after a
 * successful upload is the copy swapped in for the live rows in one transaction. Problems are
 * collected in LogMsg and mailed once at the end of each run.
 */
using CSScriptLibrary;
using Check24Connector.C24Settings;
using Check24Connector.C24Tools;
using Check24Connector.Models;
using Npgsql;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Dapper;
using y42Tools;
using y42Tools.Models.Std;
using System.IO;
using System.Text.RegularExpressions;

namespace Check24Connector.Worker
{
    public class ExportArtikel
    {
        /// <summary>
        /// Once an article's matching row reaches this many errors, the unsynced count leaves it
        /// out until its last error is at least GESPERRT_FUER minutes old.
        /// </summary>
        const int MAX_FEHLER = 5;
        /// <summary>
        /// Lockout in minutes, used in the SQL as interval '-59 minutes'. For example, with
        /// fehler_anz 5 and fehler_am at 10:00 UTC, the article counts again from 10:59.
        /// </summary>
        const int GESPERRT_FUER = 59;

        /// <summary>
        /// Holds the object compiled from the user script, called per article through dynamic
        /// dispatch. It is replaced on every run that has work to do.
        /// </summary>
        dynamic ScriptExportFeed { get; set; }

        /// <summary>
        /// The timer only starts the BackgroundWorker. All database and FTP work runs on the worker
        /// thread, not on the dispatcher thread.
        /// </summary>
        readonly DispatcherTimer timerWorker = new DispatcherTimer();
        BackgroundWorker Worker { get; set; } = new BackgroundWorker();
        /// <summary>
        /// Used for the COUNT queries, the temp table, the article list and the final commands. It
        /// is opened and closed once per worker run.
        /// </summary>
        readonly NpgsqlConnection connectionMain = new NpgsqlConnection(DB.ConnectionString);
        /// <summary>
        /// Used for all reads and writes of the negated-id copy rows and for the cleanup delete. It
        /// is opened and closed together with connectionMain.
        /// </summary>
        readonly NpgsqlConnection connectionTools = new NpgsqlConnection(DB.ConnectionString);
        /// <summary>
        /// Collects error texts for one run. SendeLogWennNotwendig mails and clears it.
        /// </summary>
        string LogMsg { get; set; } = "";

        public ExportArtikel()
        {

            // Resets the run counter that Worker_DoWork increments, so ExportArtikelFeed.Start
            // counts the runs since this instance was created.
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ExportArtikelFeed.Start", "0");
            timerWorker.Tick += DispatcherTimer_Tick;
            timerWorker.Interval = new TimeSpan(0, 0, 5); // Alle 5 Sekunden soll ein Vergleich erfolgen.
            timerWorker.Start();

            Worker.DoWork += Worker_DoWork;
        }

        void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // If a run is still in progress, the tick is dropped and the next tick retries.
            if (!Worker.IsBusy)
                Worker.RunWorkerAsync();
        }

        /// <summary>
        /// Does nothing when another thread holds the shared WorkerExportArtikel lock, because
        /// TryEnter does not wait. The timer simply tries again on a later tick.
        /// </summary>
        void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Cross-Thread-Schutz (die anderen Worker dürfen nicht parallel laufen) 
            if (Monitor.TryEnter(C24Tools.Semaphore.WorkerExportArtikel))
            {
                try
                {
                    try // Export Artikel im Abstand von TimerExportArtikel - also nicht zu häufig, auch bei vielen Neustarts der Software
                    {
                        // Skips the run until TimerExportArtikel seconds have passed since the
                        // stored time. The default date lets the first run through. Example:
                        // stored 10:00 with 3600 seconds means the run is skipped until 11:00. The
                        // new time is written before any work, so a failed run also waits a full
                        // interval.
                        if (DateTime.Parse(Option.LeseOption(Settings.ModulKennungOptionen + ".ExportArtikel.LetzterExport", "31-12-1970 00:00:00")).AddSeconds(Settings.TimerExportArtikel) > DateTime.UtcNow) return;
                        Option.SchreibeOption(Settings.ModulKennungOptionen + ".ExportArtikel.LetzterExport", DateTime.UtcNow.ToString());
                    }
                    catch
                    {
                        // A stored value that DateTime.Parse cannot read ends the run here, and
                        // the timestamp is not rewritten.
                        return;
                    }

                    SimpleLog.Info("Starte Worker_DoWork", true);

                    // Returns only when host, user name and password are all blank. If any one of
                    // them is set, the export goes ahead.
                    if (string.IsNullOrWhiteSpace(Settings.HaendlerFTPHost) &&
                        string.IsNullOrWhiteSpace(Settings.HaendlerFTPUserName) &&
                        string.IsNullOrWhiteSpace(Settings.HaendlerFTPPwd))
                        return;

                    // Stopping the timer ends all later runs of this instance. The finally blocks
                    // still close the connections and release the lock.
                    if (Torronex42.TesteSystemAufShutdown())
                    {
                        timerWorker.Stop();
                        return;
                    }

                    try
                    {
                        connectionMain.Open();
                        connectionTools.Open();

                        string pfad = Path.GetTempPath();
                        string name = "y42_check24_Connector_";
                        // A new GUID per run keeps temp files of different runs apart. The file is
                        // deleted after the upload or when connecting fails.
                        string filename = pfad + name + Guid.NewGuid() + ".art";

                        Marktplatz marktplatz = C24Tools.Tools.ShopConnectorMarktplatz();
                        // Points SimpleCRUD's table names at this marketplace before any GetList,
                        // Insert or Update call on MarktplatzMatching.
                        SimpleCRUD.SetTableNameResolver(new SimpleCrudResolver(marktplatz.Id));

                        // The marketplace id is zero-padded to five digits. For example, id 12
                        // gives mpm.marktplaetze_matching_00012.
                        string tablenameMatching = "mpm.marktplaetze_matching_" + marktplatz.Id.ToString("00000");
                        string tablenameTemp = "mpm.marktplaetze_temp_" + marktplatz.Id.ToString("00000");

                        // Fills the temp table with this marketplace's article matchings and flags
                        // which of them still exist. The delete count below depends on it.
                        SetzeTempTabelle(marktplatz, tablenameTemp, tablenameMatching);


                        // Artikel bestimmen, die unsynchron sind... (bei denen der Stand in yanis42 <> Stand im Marktplatz
                        int anzahlArtikelUnsynchron;
                        // Counts articles whose matching row is missing or has a different
                        // stand_daten. Among those, rows with MAX_FEHLER or more errors count only
                        // when the GESPERRT_FUER lockout has passed.
                        using (var command = new NpgsqlCommand("SELECT COUNT(*) from std.artikel a LEFT JOIN " + tablenameMatching +
                                                               " m " +
                                                               " ON (m.id_marktplatz = @idm) AND (m.yanis42_typ = 'artikel') AND (m.yanis42_id = a.id) " +
                                                               "WHERE ((m.yanis42_stand IS NULL) OR (m.yanis42_stand != a.stand_daten)) AND " +
                                                               "      ((m.fehler_anz IS NULL) OR (m.fehler_anz < " + MAX_FEHLER +
                                                               ") OR (m.fehler_am <= (y42.utc_now() + interval '-" + GESPERRT_FUER + " minutes'))) ",
                            connectionMain))
                        {

                            command.Parameters.AddWithValue("@idm", marktplatz.Id);
                            anzahlArtikelUnsynchron = Convert.ToInt32(command.ExecuteScalar());
                        }
                        SimpleLog.Info("Artikel, deren neuester Stand NICHT im CHECK24 Marktplatz ist: " + anzahlArtikelUnsynchron, true);

                        // artikel die nicht mehr existieren, löschen...

                        int anzahlArtikelZuLoeschen;
                        // Counts matching rows that are still flagged as in the marketplace but
                        // whose article is gone from std.artikel, using the temp table's
                        // artikel_existiert flag.
                        using (var command = new NpgsqlCommand("SELECT COUNT(*) from " + tablenameMatching +
                                                               " m, " + tablenameTemp + " t " +
                                                               "where (m.id = t.id_matching) and " +
                                                               "      (t.artikel_existiert = 0) and " +
                                                               "      (m.id_marktplatz = @id_marktplatz) and " +
                                                               "      (m.yanis42_typ = 'artikel') AND (m.im_marktplatz = 1)", connectionMain))
                        {
                            command.Parameters.AddWithValue("@id_marktplatz", marktplatz.Id);
                            anzahlArtikelZuLoeschen = Convert.ToInt32(command.ExecuteScalar());
                        }
                        SimpleLog.Info("Artikel, die gelöscht wurden: " + anzahlArtikelZuLoeschen, true);

                        int anzahlArtikel = anzahlArtikelUnsynchron + anzahlArtikelZuLoeschen;
                        // Publishes the queue size. It is reset to 0 at the end of a run that
                        // processes the queue.
                        Option.SchreibeOption(Settings.ModulKennungOptionen + ".ArtikelExport.Queue.Anz", anzahlArtikel.ToString());
                        SimpleLog.Info("Artikel in Queue: " + anzahlArtikel, true); // gelöscht + unsynchron

                        // Nothing is built or uploaded when nothing is unsynced or due for
                        // deletion. In that case the run only leaves its timestamp behind.
                        if (anzahlArtikel > 0 )
                        {
                            // Einmal evaluieren - danach Methode aufrufen ...
                            #region ScriptExportFeed

                            CSScriptLibrary.CSScript.EvaluatorConfig.Engine = CSScriptLibrary.EvaluatorEngine.CodeDom;
                            try
                            {
                                // The stored script text becomes the body of
                                // Script.BearbeiteArtikel, between the method header and return
                                // check24Artikel. The script can change check24Artikel through
                                // zaehler, y42Artikel and the article object itself. Any compile
                                // error lands in the catch below.
                                ScriptExportFeed = CSScript.Evaluator.LoadCode(@"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public Check24Connector.Models.Check24Artikel BearbeiteArtikel(int zaehler,  y42Tools.Models.Std.Artikel y42Artikel, Check24Connector.Models.Check24Artikel check24Artikel)
                {
" + Settings.ScriptCheck24ExportArtikelFeed + @"
                    return check24Artikel;
                }
                
                public string LogMsg {get;set;}
                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }
            }");
                                      
                            }
                            catch
                            {

                                // The TempDaten flag, written with 60, limits this message to one
                                // per flag lifetime instead of one every run.
                                if (TempDaten.LeseDaten(Settings.ModulKennungOptionen + ".ExportFeed.Fehler.ScriptFehlerhaft", "0") == "0")
                                {
                                    Nachricht.SendeNachrichtAnGruppe(null,
                                        "Connector für Check24",
                                        "ad",
                                        "Problem beim Bearbeiten der Check24 Artikel aufgetreten",
                                        "Das dazugehörige Skript ist fehlerhaft.\nBitte gehen Sie in die Einstellungen des Connectors und bearbeiten Sie es dort.\n\nBitte kümmern Sie sich zeitnah um dieses Problem, da der Connector für Check24 aktuell NICHT in der Lage ist, Artikel mit Ihrem CHECK24 Account zu synchronisieren.");
                                    TempDaten.SchreibeDaten(Settings.ModulKennungOptionen + ".ExportFeed.Fehler.ScriptFehlerhaft", "1", 60);
                                }


                                // Leaves before any matching rows are touched. The outer finally
                                // still closes connections and sends the log.
                                return;
                            }

                            #endregion


                            // Work copy: all matching rows are duplicated under the negated
                            // marketplace id, and each article's result is written there.
                            // Leftovers from an earlier aborted run are deleted first. The live
                            // rows only change after a successful upload.
                            long idKopie = -marktplatz.Id;
                            LoescheMatchingKopie(marktplatz, idKopie);

                            using (var command = new NpgsqlCommand(
                                "insert into " + tablenameMatching + " (id_marktplatz, yanis42_typ, yanis42_id, yanis42_stand, marktplatz_id, im_marktplatz, zusatzinfo_1, zusatzinfo_2, fehler_anz, fehler_am) " +
                                " select " + idKopie + ",yanis42_typ, yanis42_id, yanis42_stand, marktplatz_id, im_marktplatz, zusatzinfo_1, zusatzinfo_2, fehler_anz, fehler_am " +
                                " from " + tablenameMatching + " where id_marktplatz = @id_marktplatz", connectionTools))
                            {
                                command.Parameters.AddWithValue("@id_marktplatz", marktplatz.Id);
                                command.ExecuteNonQuery();
                            }


                            // The header has nine columns, and each line from BearbeiteArtikel has
                            // the same nine fields in the same order.
                            string feedInhalt = "Id\tArtikelNummer\tGTIN\tBezeichnung\tBeschreibung\tPreis\tBestand\tLieferzeit\tVersandkosten";
                            int zaehler = 0;
                            int anzahlArtikelFeed = 0;
                            SimpleLog.Info("Erstelle Artikel-datei", true);
                            // Every article is processed, not only the unsynced ones, so the
                            // uploaded file is always a full feed.
                            IEnumerable<Artikel> artikel = SimpleCRUD.GetList<Artikel>(connectionMain);
                            var bestaende = y42Tools.Tools.HoleLagerBestaende(marktplatz.LagerId);
                            var preise = y42Tools.Tools.HolePreise(marktplatz.PreislisteId);

                            foreach (Artikel y42Artikel in artikel)
                            {
                                SimpleLog.Info("Bearbeite Artikel mit id: " + y42Artikel.Id, true);

                                // zaehler is checked before it is incremented, so the throttle
                                // runs before the 1st, 31st, 61st article and so on.
                                if (zaehler % 30 == 0)
                                {
                                    SimpleLog.Info("Bearbeite Artikel -BeachteCPULeistung anfang", true);
                                    Torronex42.BeachteCPULeistung(1);
                                    SimpleLog.Info("Bearbeite Artikel -BeachteCPULeistung ende", true);
                                }

                                if (Torronex42.TesteSystemAufShutdown())
                                {
                                    timerWorker.Stop();
                                    return;
                                }
                                zaehler += 1;

                                SimpleLog.Info("Erstelle Artikel-datei-start", true);
                                // Returns an empty string when the article is skipped or fails,
                                // and it always updates that article's copy row.
                                string artikelFeedStr = BearbeiteArtikel(zaehler, marktplatz, y42Artikel, ref bestaende, ref preise);
                                SimpleLog.Info("Erstelle Artikel-datei-ende", true);
                                if (!string.IsNullOrWhiteSpace(artikelFeedStr))
                                {
                                    SimpleLog.Info("Neue Artikel-Zeile berechnet: " + artikelFeedStr, true);
                                    feedInhalt += "\n" + artikelFeedStr;
                                    anzahlArtikelFeed += 1;
                                }
                            }

                            SimpleLog.Info("Schreibe Artikel-datei " + filename, true);
                            try
                            {
                                // The feed uses "\n" line endings, and the file is written with
                                // File.WriteAllText's default encoding.
                                File.WriteAllText(filename, feedInhalt);
                                SimpleLog.Info("Beginne Upload", true);
                                // Upload ...

                                using (WinSCP.Session session = new WinSCP.Session())
                                {
                                    try
                                    {
                                        var sessionOptions = C24Tools.Tools.SessionOptionen(Settings.HaendlerFTPHost, Settings.HaendlerFTPPort, Settings.HaendlerFTPUserName, Settings.HaendlerFTPPwd, Settings.HaendlerFTPTyp);

                                        // Connect
                                        session.Open(sessionOptions);

                                    }
                                    catch
                                    {
                                        // Same once-per-flag-lifetime rule as for the script
                                        // error, with its own flag.
                                        if (TempDaten.LeseDaten(Settings.ModulKennungOptionen + ".ExportFeed.Fehler.FTPConnectionFehlerhaft", "0") == "0")
                                        {
                                            Nachricht.SendeNachrichtAnGruppe(null,
                                                "Connector für Check24",
                                                "ad",
                                                "Problem beim Übertragen der Check24 Artikel aufgetreten",
                                                "Mit den von Ihnen eingegebenen Daten konnte leider keine Verbindung mit Ihrem Händler-Server aufgebaut werden.\nBitte gehen Sie in die Einstellungen des Connectors und bearbeiten Sie sie dort (Verbindung zum Händler-Server).\n\nBitte kümmern Sie sich zeitnah um dieses Problem, da der Connector für Check24 aktuell NICHT in der Lage ist, Artikel mit Ihrem CHECK24 Account zu synchronisieren.");
                                            TempDaten.SchreibeDaten(Settings.ModulKennungOptionen + ".ExportFeed.Fehler.FTPConnectionFehlerhaft", "1", 60);
                                        }

                                        // The copy rows stay behind here. The next run's
                                        // LoescheMatchingKopie removes them.
                                        File.Delete(filename);
                                        return;
                                    }

                                    // Upload files
                                    // Use forward slashes only

                                    if (!session.FileExists(Settings.HaendlerVerzeichnis))
                                    {
                                        // Creates the folder path one level at a time. For
                                        // example, "/feeds/c24" checks and creates "/feeds", then
                                        // "/feeds/c24". Empty parts from leading or double slashes
                                        // are skipped.
                                        var pfade = Settings.HaendlerVerzeichnis.Split('/');
                                        string aufbau = "";
                                        foreach (var p in pfade)
                                        {
                                            if (!string.IsNullOrEmpty(p))
                                            {
                                                aufbau += "/" + p;
                                                if (!session.FileExists(aufbau))
                                                    session.CreateDirectory(aufbau);
                                            }
                                        }
                                    }

                                    var transferOptions = new WinSCP.TransferOptions();
                                    transferOptions.TransferMode = WinSCP.TransferMode.Binary;

                                    // Check() throws when the transfer failed. The outer catch
                                    // then logs it, so the matching swap below never runs.
                                    session.PutFiles(filename, Settings.HaendlerVerzeichnis + "/" + Settings.HaendlerFeedName, false, transferOptions).Check();

                                }
                                SimpleLog.Info("Beende Upload", true);

                                // Alle Änderungen und eine etwaige Kopie in die Hauptdatei kopieren.
                                using (NpgsqlConnection myConnection = new NpgsqlConnection(DB.ConnectionString))
                                {
                                    myConnection.Open();
                                    // Swaps the copy in: the live rows are deleted and the copy
                                    // rows are renumbered to the real marketplace id. The
                                    // transaction keeps both steps together.
                                    NpgsqlTransaction transaction = myConnection.BeginTransaction();

                                    using (var command = new NpgsqlCommand("DELETE from " + tablenameMatching + " where (id_marktplatz = @id_marktplatz)", myConnection, transaction))
                                    {
                                        command.Parameters.AddWithValue("@id_marktplatz", marktplatz.Id);
                                        command.ExecuteNonQuery();
                                    }

                                    using (var command = new NpgsqlCommand("UPDATE " + tablenameMatching + " set id_marktplatz = @id_marktplatz where id_marktplatz = @id_kopie",
                                        myConnection, transaction))
                                    {
                                        command.Parameters.AddWithValue("@id_marktplatz", marktplatz.Id);
                                        command.Parameters.AddWithValue("@id_kopie", -marktplatz.Id);
                                        command.ExecuteNonQuery();
                                    }
                                    try
                                    {
                                        transaction.Commit();
                                    }
                                    catch
                                    {
                                        // On a failed commit the live rows and the copy stay as
                                        // they were, and the cleanup below still runs.
                                        transaction.Rollback();
                                    }
                                }

                                // Matching-Tabelle aufräumen...
                                SetzeTempTabelle(marktplatz, tablenameTemp, tablenameMatching);
                                // The temp table is rebuilt first because the swapped-in rows have
                                // new ids. Only matchings whose article no longer exists in
                                // std.artikel are removed.
                                using (var command = new NpgsqlCommand("DELETE from " + tablenameMatching + " where  id in (select id_matching from " + tablenameTemp + " where  (artikel_existiert = 0))", connectionTools))
                                {
                                    command.ExecuteNonQuery();
                                }

                                // Anzahl geExporteter Artikel in die Optionen schreiben .ExportArtikelFeed.ArtikelAnz
                                Option.SchreibeOption(Settings.ModulKennungOptionen + ".ExportArtikelFeed.ArtikelAnz", anzahlArtikelFeed.ToString());
                            }
                            catch (Exception ex)
                            {
                                // Upload, swap or cleanup errors are mailed at the end of the run
                                // but do not stop the counters below.
                                Log(ex.Message);
                            }

                            // Runs after both success and a caught failure, so no feed file stays
                            // in the temp folder.
                            File.Delete(filename);


                            // Gesamt-Zähler, für Allgemeine Hinweise ... 
                            var gesamt = Convert.ToInt32(Option.LeseOption(Settings.ModulKennungOptionen + ".ExportArtikelFeed.Gesamt", "0"));
                            // Counts every run that reached feed building, including runs whose
                            // upload failed.
                            gesamt += 1;
                            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ExportArtikelFeed.Gesamt", gesamt.ToString());

                            // Zähle Läufe des Worker für ArtikelFeed
                            var start = Convert.ToInt32(Option.LeseOption(Settings.ModulKennungOptionen + ".ExportArtikelFeed.Start", "0"));
                            start += 1;
                            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ExportArtikelFeed.Start", start.ToString());

                            // Stores the end time of the run in UTC with a fixed day-month-year
                            // format.
                            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ExportArtikelFeed.Stand", DateTime.UtcNow.ToString("dd.MM.yyyy HH:mm:ss"));

                            // Clears the queue size set at the start, even if the upload failed.
                            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ArtikelExport.Queue.Anz", "0");

                        }
                        // Reached after a finished export and when there was nothing to do. Both
                        // paths still pass through the finally blocks.
                        return;


                    }
                    catch (Exception ex)
                    {
                        // Catches errors from opening connections, the COUNT queries, the article
                        // loop and the copy. A failed run stops here with the error logged.
                        Log(ex.Message);
                        return;
                    }
                    finally
                    {
                        // Closing both connections here lets the next run open them again.
                        connectionMain.Close();
                        connectionTools.Close();

                        SendeLogWennNotwendig();
                    }
                }
                finally
                {
                    Monitor.Exit(C24Tools.Semaphore.WorkerExportArtikel); // Worker ist nun fertig, nun soll ein zweiter Thread gestartet werden dürfen
                }
            }
        }

        /// <summary>
        /// Rebuilds the temp table for one marketplace in three steps: clear it, copy every article
        /// matching with artikel_existiert 0, then set 1 for those whose article still exists. The
        /// same command object is reused, so its parameters must be cleared before the last step.
        /// </summary>
        void SetzeTempTabelle(Marktplatz marktplatz, string tablenameTemp, string tablenameMatching)
        {
            using (var command = new NpgsqlCommand("", connectionMain))
            {
                command.CommandText = "delete from " + tablenameTemp;
                command.ExecuteNonQuery();

                command.CommandText = "insert into " + tablenameTemp +
                                      " (id_matching, yanis42_id, artikel_existiert) " +
                                      "select id, yanis42_id, 0 from " + tablenameMatching +
                                      " where (id_marktplatz = @idm) AND (yanis42_typ = 'artikel') ;";
                command.Parameters.AddWithValue("@idm", marktplatz.Id);
                command.ExecuteNonQuery();

                // Rows whose yanis42_id is not in std.artikel stay 0 and count as deleted
                // articles.
                command.CommandText = "update " + tablenameTemp + " set artikel_existiert = 1 where yanis42_id in (select id from std.artikel)";
                command.Parameters.Clear();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes the work copy rows for idKopie. They are left behind when a run ends before the
        /// swap.
        /// </summary>
        void LoescheMatchingKopie(Marktplatz marktplatz, long idKopie)
        {
            string tablenameMatching = "mpm.marktplaetze_matching_" + marktplatz.Id.ToString("00000");
            using (var command = new NpgsqlCommand("DELETE from " + tablenameMatching + " where (id_marktplatz = @id_kopie)", connectionTools))
            {
                command.Parameters.AddWithValue("@id_kopie", idKopie);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Der Artikel wird geholt, bearbeitet und fertig in eine Zeile für den Feed formatiert
        /// </summary>
        /// <param name="zaehler"></param>
        /// <param name="marktplatz"></param>
        /// <param name="artikel"></param>
        /// <param name="bestaende"></param>
        /// <param name="preise"></param>
        /// <returns></returns>
        string BearbeiteArtikel(int zaehler, Marktplatz marktplatz, Artikel artikel, ref SortedDictionary<long, decimal> bestaende, ref SortedDictionary<long, SortedDictionary<decimal, ArtikelPreis>> preise)
        {
            string artikelFeedStrRueckgabe;
            try
            {
                // Reads the article's row from the work copy, not from the live rows.
                MarktplatzMatching matching =
                    SimpleCRUD.GetList<MarktplatzMatching>(connectionTools,
                                                            "where id_marktplatz = @id_kopie and yanis42_typ = 'artikel' and yanis42_id = @yanis42_id",
                                                            new { id_kopie = -marktplatz.Id, yanis42_id = artikel.Id }).FirstOrDefault();
                if (matching == null)
                {
                    // A missing row gets a stand of 1990-01-01 and im_marktplatz 0. Its id is
                    // needed only so a later error path can read ZusatzInfo and FehlerAnz from it.
                    matching = new MarktplatzMatching
                    {
                        IdMarktplatz = -marktplatz.Id,
                        Yanis42Typ = "artikel",
                        Yanis42Id = artikel.Id,
                        Yanis42Stand = new DateTime(1990, 01, 01),
                        MarktplatzId = "",
                        ImMarktplatz = 0
                    };
                    matching.Id = Convert.ToInt64(SimpleCRUD.Insert(connectionTools, matching));
                }

                // An article without a stock entry is left out of the feed. Its row still records
                // the current stand with im_marktplatz 0, so it is no longer counted as unsynced.
                if (!bestaende.ContainsKey(artikel.Id))
                {
                    SchreibeMarktplatzMatching(marktplatz, "artikel", artikel.Id, "", 0, artikel.StandDaten);
                    return "";
                }
                var bestand = bestaende[artikel.Id];

                if (!preise.ContainsKey(artikel.Id) || preise[artikel.Id].Count < 1)
                {
                    SchreibeMarktplatzMatching(marktplatz, "artikel", artikel.Id, "", 0, artikel.StandDaten);
                    return "";
                }
                // The price dictionary is sorted by its decimal key, so First() takes the entry
                // with the lowest key.
                var artPreis = preise[artikel.Id].First().Value;

                var check24Artikel = new Check24Artikel()
                {
                    Id = artikel.Id.ToString(),
                    ArtikelNummer = artikel.Artikelnummer,
                    GTIN = artikel.Gtin,
                    Bezeichnung = artikel.Bezeichnung,
                    Beschreibung = artikel.Zusatz,
                    Preis = Convert.ToDecimal(artPreis.Preis),
                    Bestand = bestand,
                    Lieferzeit = "",
                    Versandkosten = null
                };

                // The script may rewrite any field. Lieferzeit starts empty and Versandkosten
                // starts null, so the script has to set both for the article to make it into the
                // feed.
                check24Artikel = ScriptExportFeed.BearbeiteArtikel(zaehler, artikel, check24Artikel);
                if (string.IsNullOrWhiteSpace(check24Artikel.Lieferzeit))
                {
                    if (TempDaten.LeseDaten(Settings.ModulKennungOptionen + ".ExportFeed.Fehler.ScriptFehlerhaft.Lieferzeit", "0") == "0")
                    {
                        Nachricht.SendeNachrichtAnGruppe(null,
                            "Connector für Check24",
                            "ad",
                            "Problem beim Bearbeiten der Check24 Artikel aufgetreten",
                            "Das dazugehörige Skript liefert für mindestens einen Artikel keine Lieferzeit (check24Artikel.Lieferzeit = null).\nBitte gehen Sie in die Einstellungen des Connectors und bearbeiten Sie es dort.\n\nBitte kümmern Sie sich zeitnah um dieses Problem, da der Connector für Check24 die fehlerhaften Artikel nicht in Ihren  CHECK24 Account zu übertragen kann.");
                        TempDaten.SchreibeDaten(Settings.ModulKennungOptionen + ".ExportFeed.Fehler.ScriptFehlerhaft.Lieferzeit", "1", 60);
                    }


                    // Keeps the old stand so the article stays unsynced, and records one more
                    // error with the current time. After MAX_FEHLER such errors, the lockout in
                    // the count query applies.
                    SchreibeMarktplatzMatching(marktplatz, 
                        "artikel", artikel.Id,
                        "", 
                        0,
                            matching.Yanis42Stand,
                            matching.FehlerAnz + 1,
                            DateTime.UtcNow,
                            matching.ZusatzInfo1,
                            matching.ZusatzInfo2);
                    return "";
                }

                // Both null and negative shipping costs are rejected. Zero is allowed.
                if (check24Artikel.Versandkosten == null || check24Artikel.Versandkosten < 0)
                {
                    if (TempDaten.LeseDaten(Settings.ModulKennungOptionen + ".ExportFeed.Fehler.ScriptFehlerhaft.Versandkosten", "0") == "0")
                    {
                        Nachricht.SendeNachrichtAnGruppe(null,
                            "Connector für Check24",
                            "ad",
                            "Problem beim Bearbeiten der Check24 Artikel aufgetreten",
                            "Das dazugehörige Skript liefert für mindestens einen Artikel keine Versandkosten (check24Artikel.Versandkosten = null oder \"\").\nBitte gehen Sie in die Einstellungen des Connectors und bearbeiten Sie es dort.\n\nBitte kümmern Sie sich zeitnah um dieses Problem, da der Connector für Check24 die fehlerhaften Artikel nicht in Ihren  CHECK24 Account zu übertragen kann.");
                        TempDaten.SchreibeDaten(Settings.ModulKennungOptionen + ".ExportFeed.Fehler.ScriptFehlerhaft.Versandkosten", "1", 60);
                    }

                    SchreibeMarktplatzMatching(marktplatz,
                        "artikel", artikel.Id,
                        "",
                        0,
                        matching.Yanis42Stand,
                        matching.FehlerAnz + 1,
                        DateTime.UtcNow,
                        matching.ZusatzInfo1,
                        matching.ZusatzInfo2);
                    return "";
                }

                // Text fields pass through FeedFeld, and numbers are formatted with two decimals
                // and a point. For example, Preis 12.5 becomes "12.50" and Bestand 3 becomes
                // "3.00".
                artikelFeedStrRueckgabe = FeedFeld(check24Artikel.Id) + "\t" +
                                          FeedFeld(check24Artikel.ArtikelNummer) + "\t" +
                                          FeedFeld(check24Artikel.GTIN) + "\t" +
                                          FeedFeld(check24Artikel.Bezeichnung) + "\t" +
                                          FeedFeld(check24Artikel.Beschreibung) + "\t" +
                                          check24Artikel.Preis.ToString("0.00", CultureInfo.InvariantCulture) + "\t" +
                                          check24Artikel.Bestand.ToString("0.00", CultureInfo.InvariantCulture) + "\t" +
                                          FeedFeld(check24Artikel.Lieferzeit) + "\t" +
                                          check24Artikel.Versandkosten.Value.ToString("0.00", CultureInfo.InvariantCulture);

                // On success the row stores the article number as the marketplace id,
                // im_marktplatz 1 and the current stand, and it resets both error fields.
                SchreibeMarktplatzMatching(marktplatz, "artikel", artikel.Id, artikel.Artikelnummer, 1, artikel.StandDaten, 0, null, matching.ZusatzInfo1, matching.ZusatzInfo2);
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by the script, skips the article. Its copy
                // row keeps whatever was written before the failure.
                Log(ex.Message);
                return "";
            }

            return artikelFeedStrRueckgabe;
        }

        /// <summary>
        /// Tabs und Zeilenumbrüche würden Spalten und Zeilen des Feeds verschieben, sie werden durch ein Leerzeichen ersetzt.
        /// </summary>
        static string FeedFeld(string text) => Regex.Replace(text ?? "", @"[\t\r\n]+", " ");

        /// <summary>
        /// Creates or updates this article's row in the work copy under the negated marketplace id.
        /// Null yanis42Stand and fehlerAm are stored as null, while null ZusatzInfo values are
        /// stored as empty strings.
        /// </summary>
        void SchreibeMarktplatzMatching(Marktplatz marktplatz, string y42Typ, long y42Id, string marktplatzId, int imMarktplatz, DateTime? yanis42Stand = null, int fehlerAnz = 0, DateTime? fehlerAm = null, string zusatzInfo1 = null, string zusatzInfo2 = null)
        {
            long idKopie = -marktplatz.Id;
            MarktplatzMatching matching =
                SimpleCRUD.GetList<MarktplatzMatching>(connectionTools,
                                                        "where id_marktplatz = @idk AND yanis42_typ = @typ AND yanis42_id = @y42id",
                                                        new { idk = idKopie, typ = y42Typ, y42id = y42Id }).FirstOrDefault();

            if (matching != null)
            {
                // Writes only when at least one field differs. A stored "" compared with a null
                // argument counts as a difference and is rewritten as "".
                if ((matching.MarktplatzId != marktplatzId)
                    ||
                    (matching.ImMarktplatz != imMarktplatz)
                    ||
                    (matching.Yanis42Stand != yanis42Stand)
                    || matching.ZusatzInfo1 != zusatzInfo1
                    || matching.ZusatzInfo2 != zusatzInfo2
                    || matching.FehlerAnz != fehlerAnz
                    || matching.FehlerAm != fehlerAm
                    )
                {
                    matching.MarktplatzId = marktplatzId;
                    matching.ImMarktplatz = imMarktplatz;
                    matching.Yanis42Stand = yanis42Stand;
                    matching.ZusatzInfo1 = zusatzInfo1 ?? "";
                    matching.ZusatzInfo2 = zusatzInfo2 ?? "";
                    matching.FehlerAnz = fehlerAnz;
                    matching.FehlerAm = fehlerAm;
                    SimpleCRUD.Update(connectionTools, matching);
                }
            }
            else
            {
                // Only reached when the copy has no row for this type and id, for example when it
                // was removed after BearbeiteArtikel inserted it.
                SimpleCRUD.Insert(connectionTools, new MarktplatzMatching
                {
                    IdMarktplatz = idKopie,
                    Yanis42Typ = y42Typ,
                    Yanis42Id = y42Id,
                    MarktplatzId = marktplatzId,
                    ImMarktplatz = imMarktplatz,
                    Yanis42Stand = yanis42Stand,
                    ZusatzInfo1 = zusatzInfo1 ?? "",
                    ZusatzInfo2 = zusatzInfo2 ?? "",
                    FehlerAnz = fehlerAnz,
                    FehlerAm = fehlerAm

                });
            }
        }

        /// <summary>
        /// Blank texts are ignored. Each entry ends with a single newline.
        /// </summary>
        void Log(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
                LogMsg += text + "\n";
        }

        /// <summary>
        /// Mails the collected texts to EmpfaengerBenachrichtigungen, then empties LogMsg for the
        /// next run. It is called once per run from the finally block.
        /// </summary>
        void SendeLogWennNotwendig()
        {
            if (!string.IsNullOrWhiteSpace(LogMsg))
            {
                Nachricht.SendeNachrichtAnGruppe(
                    null,
                    "Connector für Check24",
                    Settings.EmpfaengerBenachrichtigungen,
                    "Problem beim Export der Artikel-Daten aufgetreten",
                    "Beim Versuch, die Artikeldaten zu exportieren, sind folgende Probleme aufgetreten:\n\n" + LogMsg);
                lock (LogMsg)
                {
                    // Cleared only after the message call returns. If that call throws, the texts
                    // remain and are sent again with the next run's log.
                    LogMsg = "";
                }
            }
        }
    }
}
