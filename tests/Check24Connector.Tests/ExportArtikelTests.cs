/*
 * Drives the article export worker against the test database and the local FTP server from
 * tests/run, then checks the uploaded feed file on disk, the marketplace's matching table, the
 * module options and the messages to the 'ad' group. The constructor runs after DatenbankTest has
 * emptied the database, so each test builds the marketplace, three articles, their stock and their
 * prices afresh, and points the static Settings at the test server. Tests either wait for the
 * feed's Stand option to appear or count runs through the LetzterExport option. Runs go one after
 * another because test parallelization is off for the assembly.
 */
using System;
using System.IO;
using System.Linq;
using Check24Connector.C24Settings;
using Check24Connector.Worker;
using Xunit;
using y42Tools;

namespace Check24Connector.Tests
{
    public class ExportArtikelTests : DatenbankTest
    {
        /// <summary>
        /// Sets the two fields the feed needs beyond the article data; Zeile expects exactly these
        /// values, '1-3 Tage' and '0.00'.
        /// </summary>
        const string SKRIPT = "check24Artikel.Lieferzeit = \"1-3 Tage\";\ncheck24Artikel.Versandkosten = 0;";
        /// <summary>
        /// Local folder that the test FTP server serves, so the uploaded feed can be read as a
        /// file; if C24_TEST_FTP_DIR is unset, Path.Combine throws and the class cannot be
        /// initialised.
        /// </summary>
        static readonly string Feed = Path.Combine(Environment.GetEnvironmentVariable("C24_TEST_FTP_DIR"), "feeds", "c24", "check24.csv");
        readonly long marktplatzId;
        /// <summary>
        /// Ids of A1, A2 and A3 in that order; Zeile indexes into this array.
        /// </summary>
        readonly long[] artikel;

        /// <summary>Drei Artikel mit Bestand im Lager des Master-Marktplatzes, der dritte ohne Preis; der Händler-Server ist der FTP-Server aus tests/run.</summary>
        public ExportArtikelTests()
        {
            // Creates the marketplace with its warehouse and price list on the emptied database
            // (MarktplatzTests covers this).
            var marktplatz = C24Tools.Tools.ShopConnectorMarktplatz();
            marktplatzId = marktplatz.Id;
            artikel = new[] { "A1", "A2", "A3" }.Select(nr => Wert<long>(
                "insert into std.artikel (artikelnummer, gtin, bezeichnung, zusatz) values (@nr, '400' || @nr, 'Artikel ' || @nr, 'Zusatz ' || @nr) returning id", new { nr })).ToArray();
            // Stock 7, 0 and 2: A2 stays in the feed with stock 0.00, while A3, despite its stock
            // of 2, is left out because it has no price.
            foreach (var (id, bestand) in artikel.Zip(new[] { 7m, 0m, 2m }, (id, b) => (id, b)))
                Sql("insert into std.lagerbestaende (id_lager, id_artikel, bestand) values (@lager, @id, @bestand)", new { lager = marktplatz.LagerId, id, bestand });
            // Only A1 (12.5) and A2 (3) get a price, from quantity 1, in the marketplace's price
            // list; A3 has none.
            Sql("insert into std.artikelpreise (id_preisliste, id_artikel, ab_menge, preis) values (@p, @a1, 1, 12.5), (@p, @a2, 1, 3)",
                new { p = marktplatz.PreislisteId, a1 = artikel[0], a2 = artikel[1] });

            Settings.HaendlerFTPHost = "127.0.0.1";
            // Convert.ToInt32 of a missing variable gives 0, not an exception.
            Settings.HaendlerFTPPort = Convert.ToInt32(Environment.GetEnvironmentVariable("C24_TEST_FTP_PORT"));
            Settings.HaendlerFTPUserName = Environment.GetEnvironmentVariable("C24_TEST_FTP_USER");
            Settings.HaendlerFTPPwd = Environment.GetEnvironmentVariable("C24_TEST_FTP_PWD");
            // 1 is Protokoll_FTP in FTPSicherheitsProtokoll, plain FTP.
            Settings.HaendlerFTPTyp = 1;
            // Given with backslashes; SettingsTests shows the setting turning this into
            // '/feeds/c24'.
            Settings.HaendlerVerzeichnis = "feeds\\c24";
            Settings.HaendlerFeedName = "check24.csv";
            Settings.ScriptCheck24ExportArtikelFeed = SKRIPT;
            // Deletes the folder two levels above the file (DIR/feeds/c24/check24.csv gives
            // DIR/feeds), so no earlier feed or folder survives, and the export must create the
            // remote folders itself.
            if (Directory.Exists(Path.GetDirectoryName(Path.GetDirectoryName(Feed))))
                Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(Feed)), true);
        }

        /// <summary>
        /// Expected tab-separated feed row for article i; for example, Zeile(0, "12.50", "7.00")
        /// gives the id of A1, then A1, 400A1, Artikel A1, Zusatz A1, 12.50, 7.00, 1-3 Tage and
        /// 0.00. The decimals must use dots even though the worker runs under de-DE.
        /// </summary>
        string Zeile(int i, string preis, string bestand) =>
            artikel[i] + "\tA" + (i + 1) + "\t400A" + (i + 1) + "\tArtikel A" + (i + 1) + "\tZusatz A" + (i + 1) + "\t" + preis + "\t" + bestand + "\t1-3 Tage\t0.00";

        /// <summary>
        /// True once ExportArtikel has written anzahl new values into its LetzterExport option,
        /// allowing 20 seconds per run; false if fewer runs happen in that time.
        /// </summary>
        static bool Laeufe(int anzahl) => Laeufe(() => new ExportArtikel(), ".ExportArtikel.LetzterExport", anzahl);

        [Fact]
        public void ExportiertFeedAufDenHaendlerServer()
        {
            // Nur das letzte Verzeichnis fehlt auf dem Server
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetDirectoryName(Feed)));
            // Waits at most 40 seconds until the feed's Stand option is set; the asserts below
            // expect the file to be on the server by then.
            Assert.True(LasseLaufen(() => new ExportArtikel(), () => Opt(".ExportArtikelFeed.Stand") != null));

            // The file holds the header and the rows of A1 and A2, joined by '\n' with no trailing
            // line break, since the split must give exactly three parts. A3 has no price and is
            // missing.
            Assert.Equal(new[] { "Id\tArtikelNummer\tGTIN\tBezeichnung\tBeschreibung\tPreis\tBestand\tLieferzeit\tVersandkosten", Zeile(0, "12.50", "7.00"), Zeile(1, "3.00", "0.00") },
                File.ReadAllText(Feed).Split('\n'));
            // All three articles get a matching row, A3 included although it is not in the feed.
            // The table name carries the marketplace id padded to five digits, so id 7 gives
            // marktplaetze_matching_00007.
            Assert.Equal(3L, Wert<long>("select count(*) from mpm.marktplaetze_matching_" + marktplatzId.ToString("00000") + " where id_marktplatz = @marktplatzId", new { marktplatzId }));
            // No row may be stored under the negated marketplace id.
            Assert.Equal(0L, Wert<long>("select count(*) from mpm.marktplaetze_matching_" + marktplatzId.ToString("00000") + " where id_marktplatz = -@marktplatzId", new { marktplatzId }));
            // Expected values: two articles in the feed, the Gesamt and Start counters at 1 each
            // after this one feed, and an empty export queue.
            Assert.Equal(new[] { "2", "1", "1", "0" },
                new[] { Opt(".ExportArtikelFeed.ArtikelAnz"), Opt(".ExportArtikelFeed.Gesamt"), Opt(".ExportArtikelFeed.Start"), Opt(".ArtikelExport.Queue.Anz") });
        }

        [Fact]
        public void TabsUndZeilenumbruecheImTextVerschiebenKeineSpalten()
        {
            // Puts a tab into the name and a CRLF into the extra text.
            Sql("update std.artikel set bezeichnung = @bezeichnung, zusatz = @zusatz where id = @id", new { id = artikel[0], bezeichnung = "Artikel\tA1", zusatz = "Zusatz\r\nA1" });

            Assert.True(LasseLaufen(() => new ExportArtikel(), () => Opt(".ExportArtikelFeed.Stand") != null));
            // The row must equal the unchanged one, so the tab and the line break must each come
            // out as a single space. Left as they are, they would add a column and split the row.
            Assert.Contains(Zeile(0, "12.50", "7.00"), File.ReadAllText(Feed).Split('\n'));
        }

        [Fact]
        public void FehlerhaftesSkriptSendetNichtsUndMeldetEinmal()
        {
            // A script with a syntax error. The short interval lets two runs fit within Laeufe's
            // time limit.
            Settings.ScriptCheck24ExportArtikelFeed = "check24Artikel.Lieferzeit = ;";
            Settings.TimerExportArtikel = 1;

            // The test waits for two runs, so the single message below shows that the error is
            // reported once, not once per run.
            Assert.True(Laeufe(2));
            // Nothing is uploaded while the script is broken.
            Assert.False(File.Exists(Feed));
            Assert.Equal(1L, Nachrichten("Skript ist fehlerhaft"));
        }

        [Fact]
        public void ArtikelOhneLieferzeitFehltImFeedUndZaehltFehler()
        {
            // Sets the delivery time only for A1, but the shipping cost for every article.
            Settings.ScriptCheck24ExportArtikelFeed = "if (y42Artikel.Artikelnummer == \"A1\") {\n" + SKRIPT + "\n}\ncheck24Artikel.Versandkosten = 0;";
            Settings.TimerExportArtikel = 1;

            Assert.True(Laeufe(2));
            // Only the header and A1 remain: A2 lacks a delivery time and A3 a price.
            Assert.Equal(2, File.ReadAllText(Feed).Split('\n').Length);
            // A2's error count rises by one per run, so it is 2 after two runs.
            Assert.Equal(2, Wert<int>("select fehler_anz from mpm.marktplaetze_matching_" + marktplatzId.ToString("00000") + " where yanis42_id = @id", new { id = artikel[1] }));
            // The message about the missing delivery time is still sent only once.
            Assert.Equal(1L, Nachrichten("keine Lieferzeit"));
        }

        [Fact]
        public void ExportiertNurNachAblaufDesIntervallsUndNurBeiAenderungen()
        {
            // A last-export time long past, in the German date format the worker reads under
            // de-DE; writing it makes the interval count as expired.
            const string FRUEHER = "01.01.2000 00:00:00";
            // Long enough that no second run falls due while a test step waits.
            Settings.TimerExportArtikel = 3600;
            Assert.True(Laeufe(1));
            // Removed so that each later step shows, by whether the file exists, whether a feed
            // was sent.
            File.Delete(Feed);

            // Nach dem Intervall, ohne Änderung: kein Feed
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ExportArtikel.LetzterExport", FRUEHER);
            // A run takes place but sends nothing, because no article has changed since the first
            // feed.
            Assert.True(Laeufe(1));
            Assert.False(File.Exists(Feed));

            // Innerhalb des Intervalls passiert nichts, auch wenn sich ein Artikel geändert hat
            Sql("update std.artikel set stand_daten = stand_daten + interval '1 minute' where id = @id", new { id = artikel[0] });
            // The last-export option was just renewed, so no run falls due within the interval,
            // and Laeufe returns false after its 20 seconds.
            Assert.False(Laeufe(1));
            Assert.False(File.Exists(Feed));

            // Nach dem Intervall wird der geänderte Artikel wieder übertragen
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ExportArtikel.LetzterExport", FRUEHER);
            // With the interval expired again, the article changed above is sent in a new feed.
            Assert.True(Laeufe(1));
            Assert.True(File.Exists(Feed));
            // The Gesamt counter, 1 after the first feed, now also counts the second.
            Assert.Equal("2", Opt(".ExportArtikelFeed.Gesamt"));

            // Ein gelöschter Artikel verliert seine Matching-Zeile
            Sql("delete from std.artikel where id = @id", new { id = artikel[1] });
            // Expires the interval once more, so the next run handles the deleted article.
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ExportArtikel.LetzterExport", FRUEHER);
            Assert.True(Laeufe(1));
            // The deleted article's matching row is gone.
            Assert.Equal(0L, Wert<long>("select count(*) from mpm.marktplaetze_matching_" + marktplatzId.ToString("00000") + " where yanis42_id = @id", new { id = artikel[1] }));
        }
    }
}
