/*
 * Polls the "outbound" folder on the server named in Settings.Check24FTPHost and stores the
 * openTRANS order files from it in std.bestellungen and std.bestellpositionen. A DispatcherTimer
 * ticks every five seconds and starts a BackgroundWorker if it is idle. The worker takes a shared
 * lock and returns unless Settings.TimerImportBestellungen seconds have passed since the import
 * time kept in the options. It then opens a session and passes each downloaded XML file to
 * SpeichereBestellung. A file is removed from the server once it is saved or found already stored.
 * Problems gather in LogMsg through Log and go out as one message from SendeLogWennNotwendig, and
 * the import counters grow by the number of new orders.
 */
using Check24Connector.C24Settings;
using Dapper;
using Npgsql;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using System.Xml.Linq;
using y42Tools;

namespace Check24Connector.Worker
{
    public class ImportBestellungen
    {
        // CHECK24 legt jede Bestellung als openTRANS-ORDER-Datei in diesem Verzeichnis ab.
        const string VERZEICHNIS = "outbound";

        readonly DispatcherTimer timerWorker = new DispatcherTimer();
        BackgroundWorker Worker { get; set; } = new BackgroundWorker();
        /// <summary>
        /// Error lines of the current run, one per line. Log appends to it, and
        /// SendeLogWennNotwendig sends it and then empties it.
        /// </summary>
        string LogMsg { get; set; } = "";

        /// <summary>
        /// Resets .BestellungenImport.Start to 0, so it counts orders imported since this instance
        /// was built, while .BestellungenImport.Gesamt keeps growing across restarts. The timer
        /// belongs to the dispatcher of the constructing thread and only ticks while that
        /// dispatcher is running.
        /// </summary>
        public ImportBestellungen()
        {
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".BestellungenImport.Start", "0");
            timerWorker.Tick += DispatcherTimer_Tick;
            timerWorker.Interval = new TimeSpan(0, 0, 5); // Alle 5 Sekunden soll ein Vergleich erfolgen.
            timerWorker.Start();

            Worker.DoWork += Worker_DoWork;
        }

        /// <summary>
        /// Runs on the dispatcher thread. The IsBusy check keeps RunWorkerAsync from throwing
        /// InvalidOperationException while the previous run is still going, so a slow run just
        /// makes later ticks do nothing.
        /// </summary>
        void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (!Worker.IsBusy)
                Worker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on a thread-pool thread. TryEnter does not wait: if the shared lock object is held
        /// elsewhere, this run does nothing and a later tick tries again.
        /// </summary>
        void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Cross-Thread-Schutz (die anderen Worker dürfen nicht parallel laufen) 
            if (Monitor.TryEnter(C24Tools.Semaphore.WorkerImportBestellungen))
            {
                // The outer finally releases the lock on every path out of the run, including the
                // early returns below.
                try
                {
                    try // Import Bestellungen im Abstand von TimerImportBestellungen - also nicht zu häufig, auch bei vielen Neustarts der Software
                    {
                        // The last import time is written with DateTime.ToString() in the current
                        // culture and read back with DateTime.Parse in that culture. Example: with
                        // TimerImportBestellungen = 300 and a stored 10:00:00, every tick before
                        // 10:05:00 UTC returns here. The new time is stored before the import
                        // starts, so a run that fails later still waits the full interval.
                        if (DateTime.Parse(Option.LeseOption(Settings.ModulKennungOptionen + ".ImportBestellungen.LetzterImport", "31-12-1970 00:00:00")).AddSeconds(Settings.TimerImportBestellungen) > DateTime.UtcNow) return;
                        Option.SchreibeOption(Settings.ModulKennungOptionen + ".ImportBestellungen.LetzterImport", DateTime.UtcNow.ToString());
                    }
                    catch
                    {
                        // Any exception while reading, parsing or writing the stored time ends the
                        // run without a message and without touching LogMsg.
                        return;
                    }

                    SimpleLog.Info("Starte ImportBestellungen Worker_DoWork", true);

                    // Only skipped when both user name and password are blank. One filled field is
                    // enough to attempt a connection.
                    if (string.IsNullOrWhiteSpace(Settings.Check24FTPUserName) &&
                        string.IsNullOrWhiteSpace(Settings.Check24FTPPwd))
                        return;

                    // Stopping the timer ends polling in this instance, since nothing here starts
                    // it again.
                    if (Torronex42.TesteSystemAufShutdown())
                    {
                        timerWorker.Stop();
                        return;
                    }

                    try
                    {
                        // The using block disposes the session on every way out, including the
                        // return after a failed connection.
                        using (WinSCP.Session session = new WinSCP.Session())
                        {
                            try
                            {
                                var sessionOptions = C24Tools.Tools.SessionOptionen(Settings.Check24FTPHost, Settings.Check24FTPPort, Settings.Check24FTPUserName, Settings.Check24FTPPwd, Settings.Check24FTPTyp);

                                // Connect
                                session.Open(sessionOptions);
                            }
                            catch
                            {
                                // The TempDaten flag written below, with 60 as its lifetime
                                // argument, keeps this warning from being sent on every run while
                                // the connection keeps failing. The run returns either way without
                                // adding to LogMsg.
                                if (TempDaten.LeseDaten(Settings.ModulKennungOptionen + ".ImportBestellungen.Fehler.FTPConnectionFehlerhaft", "0") == "0")
                                {
                                    // Goes to the group "ad", not to
                                    // Settings.EmpfaengerBenachrichtigungen like the other
                                    // problems.
                                    Nachricht.SendeNachrichtAnGruppe(null,
                                        "Connector für Check24",
                                        "ad",
                                        "Problem beim Abholen der Check24 Bestellungen aufgetreten",
                                        "Mit den von Ihnen eingegebenen Daten konnte leider keine Verbindung mit dem FTP-Server von CHECK24 aufgebaut werden.\nBitte gehen Sie in die Einstellungen des Connectors und bearbeiten Sie sie dort (CHECK24 FTP-Zugang).\n\nBitte kümmern Sie sich zeitnah um dieses Problem, da der Connector für Check24 aktuell NICHT in der Lage ist, Bestellungen von Ihrem CHECK24 Account abzuholen.");
                                    TempDaten.SchreibeDaten(Settings.ModulKennungOptionen + ".ImportBestellungen.Fehler.FTPConnectionFehlerhaft", "1", 60);
                                }

                                return;
                            }

                            // Read once per run and stored with every order of the run.
                            long idMarktplatz = C24Tools.Tools.ShopConnectorMarktplatz().Id;
                            int anzahlBestellungen = 0;
                            // Only plain files whose names end in ".xml", in any letter case.
                            // Sub-folders and other files stay on the server untouched.
                            foreach (var datei in session.ListDirectory(VERZEICHNIS).Files.Where(f => !f.IsDirectory && f.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
                            {
                                // A new GUID per file gives each download its own temp name, so
                                // leftovers from earlier runs cannot be picked up.
                                string filename = Path.GetTempPath() + "y42_check24_Connector_" + Guid.NewGuid() + ".xml";
                                try
                                {
                                    // Check() turns a failed transfer into an exception, so the
                                    // catch below logs it under the file name and the file stays
                                    // on the server for the next run.
                                    session.GetFiles(VERZEICHNIS + "/" + datei.Name, filename).Check();
                                    // false means the order was already stored: it is not counted,
                                    // but it is still removed below. An exception while parsing or
                                    // saving skips the removal, so the file is tried again next
                                    // run.
                                    if (SpeichereBestellung(XDocument.Load(filename), idMarktplatz))
                                        anzahlBestellungen += 1;

                                    // Gespeicherte (oder schon vorhandene) Bestellungen vom Server entfernen
                                    session.RemoveFile(VERZEICHNIS + "/" + datei.Name);
                                }
                                catch (Exception ex)
                                {
                                    // Die Datei bleibt auf dem Server, die anderen Dateien werden weiter bearbeitet
                                    Log(datei.Name + ": " + ex.Message);
                                }
                                // File.Delete does not throw for a path that was never created, so
                                // a failed download still goes on to the next file.
                                File.Delete(filename);
                            }

                            // Gesamt-Zähler, für Allgemeine Hinweise ... 
                            var gesamt = Convert.ToInt32(Option.LeseOption(Settings.ModulKennungOptionen + ".BestellungenImport.Gesamt", "0"));
                            Option.SchreibeOption(Settings.ModulKennungOptionen + ".BestellungenImport.Gesamt", (gesamt + anzahlBestellungen).ToString());

                            var start = Convert.ToInt32(Option.LeseOption(Settings.ModulKennungOptionen + ".BestellungenImport.Start", "0"));
                            Option.SchreibeOption(Settings.ModulKennungOptionen + ".BestellungenImport.Start", (start + anzahlBestellungen).ToString());

                            // Stand is only written after the listing completed, and it uses a
                            // fixed pattern, unlike LetzterImport, which uses the culture's
                            // default format.
                            Option.SchreibeOption(Settings.ModulKennungOptionen + ".BestellungenImport.Stand", DateTime.UtcNow.ToString("dd.MM.yyyy HH:mm:ss"));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors outside the per-file loop, such as listing or counter failures,
                        // end the run and are reported together with any per-file lines.
                        Log(ex.Message);
                    }
                    finally
                    {
                        // Runs on every exit from the session block, including the return after a
                        // failed connection. The early returns above this try never reach it.
                        SendeLogWennNotwendig();
                    }
                }
                finally
                {
                    Monitor.Exit(C24Tools.Semaphore.WorkerImportBestellungen); // Worker ist nun fertig, nun soll ein zweiter Thread gestartet werden dürfen
                }
            }
        }

        /// <summary>
        /// Speichert eine openTRANS-Bestellung mit ihren Positionen in einer Transaktion.
        /// Die Elemente werden nach ihrem lokalen Namen gelesen, so dass openTRANS-Version und Namespace keine Rolle spielen.
        /// </summary>
        /// <returns>false, wenn die Bestellung schon vorhanden war</returns>
        bool SpeichereBestellung(XDocument bestellung, long idMarktplatz)
        {
            // Finds the first element with that local name anywhere below the container in
            // document order and returns its trimmed text, or "" when there is none. On the whole
            // document, "ORDER_ID" therefore means the first ORDER_ID found.
            string Wert(XContainer element, string name) => element.Descendants().FirstOrDefault(d => d.Name.LocalName == name)?.Value.Trim() ?? "";
            // Parses with invariant culture, so "2.50" gives 2.50. A comma decimal or a missing
            // element ("") throws FormatException, which stops the order before anything is
            // committed.
            decimal Zahl(XContainer element, string name) => decimal.Parse(Wert(element, name), CultureInfo.InvariantCulture);

            string orderId = Wert(bestellung, "ORDER_ID");
            if (string.IsNullOrWhiteSpace(orderId))
                throw new Exception("Die Bestellung hat keine ORDER_ID.");

            // The delivery address is the first PARTY whose first PARTY_ROLE, once trimmed, is
            // exactly "delivery" (case-sensitive).
            var lieferung = bestellung.Descendants().FirstOrDefault(d => d.Name.LocalName == "PARTY" && Wert(d, "PARTY_ROLE") == "delivery")
                            ?? throw new Exception("Die Bestellung " + orderId + " hat keine Lieferadresse.");
            // Without a REMARKS element of type "shippingfee", the shipping cost is stored as 0.
            var versandkosten = bestellung.Descendants().FirstOrDefault(d => d.Name.LocalName == "REMARKS" && (string)d.Attribute("type") == "shippingfee");
            string land = Wert(lieferung, "COUNTRY_CODED");

            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();
                // The duplicate check, the order and its positions share one transaction, so a
                // failing position leaves no partly stored order. The return false below disposes
                // the transaction without a commit, which rolls it back.
                using (var transaction = conn.BeginTransaction())
                {
                    // An order is present when one with the same module key (import_kennung) and
                    // ORDER_ID (import_id) is already stored.
                    if (conn.ExecuteScalar<long>("select count(*) from std.bestellungen where import_kennung = @kennung and import_id = @orderId",
                            new { kennung = Settings.ModulKennungOptionen, orderId }, transaction) > 0)
                        return false;

                    // "returning id" hands back the new order id, which every position row then
                    // refers to. ORDER_DATE is parsed with invariant culture. COUNTRY_CODED is
                    // used when present, and COUNTRY only when it is empty.
                    long idBestellung = conn.ExecuteScalar<long>(
                        "insert into std.bestellungen (id_marktplatz, import_kennung, import_id, bestelldatum, name, name2, strasse, plz, ort, land, email, versandkosten) " +
                        "values (@idMarktplatz, @kennung, @orderId, @datum, @name, @name2, @strasse, @plz, @ort, @land, @email, @versandkosten) returning id",
                        new
                        {
                            idMarktplatz,
                            kennung = Settings.ModulKennungOptionen,
                            orderId,
                            datum = DateTime.Parse(Wert(bestellung, "ORDER_DATE"), CultureInfo.InvariantCulture),
                            name = Wert(lieferung, "NAME"),
                            name2 = Wert(lieferung, "NAME2"),
                            strasse = Wert(lieferung, "STREET"),
                            plz = Wert(lieferung, "ZIP"),
                            ort = Wert(lieferung, "CITY"),
                            land = land != "" ? land : Wert(lieferung, "COUNTRY"),
                            email = Wert(lieferung, "EMAIL"),
                            versandkosten = versandkosten == null ? 0m : decimal.Parse(versandkosten.Value.Trim(), CultureInfo.InvariantCulture)
                        }, transaction);

                    // Every ORDER_ITEM anywhere in the document becomes one row. An order without
                    // items is stored with no positions.
                    foreach (var position in bestellung.Descendants().Where(d => d.Name.LocalName == "ORDER_ITEM"))
                    {
                        // id_artikel is the smallest std.artikel id with that article number, or
                        // null when none matches. An unknown SUPPLIER_PID is still stored with its
                        // number and text.
                        conn.Execute(
                            "insert into std.bestellpositionen (id_bestellung, import_id, id_artikel, artikelnummer, text, menge, preis) " +
                            "values (@idBestellung, @positionId, (select min(id) from std.artikel where artikelnummer = @artikelnummer), @artikelnummer, @text, @menge, @preis)",
                            new
                            {
                                idBestellung,
                                positionId = Wert(position, "LINE_ITEM_ID"),
                                artikelnummer = Wert(position, "SUPPLIER_PID"),
                                text = Wert(position, "DESCRIPTION_SHORT"),
                                menge = Zahl(position, "QUANTITY"),
                                preis = Zahl(position, "PRICE_AMOUNT")
                            }, transaction);
                    }

                    // Only reached after every position was inserted. The true returned below then
                    // marks a newly stored order.
                    transaction.Commit();
                }
            }
            return true;
        }

        /// <summary>
        /// Blank text is dropped. Each entry ends in a newline, so the message lists one problem
        /// per line.
        /// </summary>
        void Log(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
                LogMsg += text + "\n";
        }

        /// <summary>
        /// Sends nothing when no line was logged. If sending throws, LogMsg is not reset, and its
        /// lines go out again with the next run's report.
        /// </summary>
        void SendeLogWennNotwendig()
        {
            if (!string.IsNullOrWhiteSpace(LogMsg))
            {
                Nachricht.SendeNachrichtAnGruppe(
                    null,
                    "Connector für Check24",
                    Settings.EmpfaengerBenachrichtigungen,
                    "Problem beim Import der Bestellungen aufgetreten",
                    "Beim Versuch, die Bestellungen von CHECK24 zu importieren, sind folgende Probleme aufgetreten:\n\n" + LogMsg);
                lock (LogMsg)
                {
                    LogMsg = "";
                }
            }
        }
    }
}
