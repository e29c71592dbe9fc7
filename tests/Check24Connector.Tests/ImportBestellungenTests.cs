/*
 * Runs the order import worker against order files placed in the outbound folder of the local FTP
 * server. It then checks the orders and items saved in std.bestellungen and std.bestellpositionen,
 * the files left on the server, the messages sent and the import options. The constructor points
 * the static CHECK24 FTP settings at that server and empties the outbound folder, after
 * DatenbankTest has emptied the database. Tests either wait for the BestellungenImport.Stand
 * option or count runs through ImportBestellungen.LetzterImport.
 */
using System;
using System.IO;
using Check24Connector.C24Settings;
using Check24Connector.Worker;
using Xunit;

namespace Check24Connector.Tests
{
    public class ImportBestellungenTests : DatenbankTest
    {
        /// <summary>
        /// Folder on disk behind the server's outbound directory; a missing C24_TEST_FTP_DIR makes
        /// Path.Combine throw while the class initialises.
        /// </summary>
        static readonly string Outbound = Path.Combine(Environment.GetEnvironmentVariable("C24_TEST_FTP_DIR"), "outbound");

        /// <summary>Der FTP-Server aus tests/run steht für den FTP-Server von CHECK24.</summary>
        public ImportBestellungenTests()
        {
            Settings.Check24FTPHost = "127.0.0.1";
            Settings.Check24FTPPort = Convert.ToInt32(Environment.GetEnvironmentVariable("C24_TEST_FTP_PORT"));
            Settings.Check24FTPUserName = Environment.GetEnvironmentVariable("C24_TEST_FTP_USER");
            Settings.Check24FTPPwd = Environment.GetEnvironmentVariable("C24_TEST_FTP_PWD");
            // 1 is Protokoll_FTP, plain FTP.
            Settings.Check24FTPTyp = 1;
            // Recreated empty so that files from an earlier test are not imported again.
            if (Directory.Exists(Outbound))
                Directory.Delete(Outbound, true);
            Directory.CreateDirectory(Outbound);
        }

        /// <summary>
        /// Writes an openTrans 2.1 ORDER named after orderId into the outbound folder. The invoice
        /// party has only a name and the delivery party a full address with a country code. The
        /// shipping fee of 4.95 sits in a remarks element, and there are two items: A1 (2 at 12.50)
        /// and X9 (1 at 3.10).
        /// </summary>
        static void LegeBestellungAb(string orderId) => File.WriteAllText(Path.Combine(Outbound, orderId + ".xml"), $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<ORDER xmlns=""http://www.opentrans.org/XMLSchema/2.1"" version=""2.1"" type=""standard"">
  <ORDER_HEADER>
    <ORDER_INFO>
      <ORDER_ID>{orderId}</ORDER_ID>
      <ORDER_DATE>2026-12-01T10:15:00</ORDER_DATE>
      <PARTIES>
        <PARTY><PARTY_ROLE>invoice</PARTY_ROLE><ADDRESS><NAME>Rechnung</NAME></ADDRESS></PARTY>
        <PARTY><PARTY_ROLE>delivery</PARTY_ROLE><ADDRESS><NAME>Erika</NAME><NAME2>Mustermann</NAME2><STREET>Hauptstr. 1</STREET><ZIP>10115</ZIP><CITY>Berlin</CITY><COUNTRY>Deutschland</COUNTRY><COUNTRY_CODED>DE</COUNTRY_CODED><EMAIL>erika@example.org</EMAIL></ADDRESS></PARTY>
      </PARTIES>
      <REMARKS type=""shippingfee"">4.95</REMARKS>
    </ORDER_INFO>
  </ORDER_HEADER>
  <ORDER_ITEM_LIST>
    <ORDER_ITEM><LINE_ITEM_ID>1</LINE_ITEM_ID><PRODUCT_ID><SUPPLIER_PID>A1</SUPPLIER_PID><DESCRIPTION_SHORT>Tasse</DESCRIPTION_SHORT></PRODUCT_ID><QUANTITY>2</QUANTITY><PRODUCT_PRICE_FIX><PRICE_AMOUNT>12.50</PRICE_AMOUNT></PRODUCT_PRICE_FIX></ORDER_ITEM>
    <ORDER_ITEM><LINE_ITEM_ID>2</LINE_ITEM_ID><PRODUCT_ID><SUPPLIER_PID>X9</SUPPLIER_PID><DESCRIPTION_SHORT>Unbekannt</DESCRIPTION_SHORT></PRODUCT_ID><QUANTITY>1</QUANTITY><PRODUCT_PRICE_FIX><PRICE_AMOUNT>3.10</PRICE_AMOUNT></PRODUCT_PRICE_FIX></ORDER_ITEM>
  </ORDER_ITEM_LIST>
</ORDER>");

        [Fact]
        public void ImportiertBestellungenVomCheck24Server()
        {
            // Only A1 exists as an article, so X9's items cannot be linked to one.
            long a1 = Wert<long>("insert into std.artikel (artikelnummer) values ('A1') returning id");
            LegeBestellungAb("C24-1");
            LegeBestellungAb("C24-2");
            // A truncated XML file that cannot be parsed.
            File.WriteAllText(Path.Combine(Outbound, "kaputt.xml"), "<ORDER><ORDER_ID>");

            // Waits until the import sets its Stand option.
            Assert.True(LasseLaufen(() => new ImportBestellungen(), () => Opt(".BestellungenImport.Stand") != null));

            // Both orders are stored, each once, under the module's import key and the
            // marketplace. Name, postcode, e-mail and shipping fee come from the delivery party,
            // the country from COUNTRY_CODED rather than COUNTRY, and the order date from the
            // file.
            Assert.Equal(2L, Wert<long>("select count(*) from std.bestellungen where import_kennung = @k and import_id in ('C24-1', 'C24-2') and id_marktplatz = @mp " +
                "and name = 'Erika' and name2 = 'Mustermann' and plz = '10115' and land = 'DE' and email = 'erika@example.org' and versandkosten = 4.95 and bestelldatum = '2026-12-01 10:15'",
                new { k = Settings.ModulKennungOptionen, mp = C24Tools.Tools.ShopConnectorMarktplatz().Id }));
            // One A1 item per order, linked to the article, with its text taken from
            // DESCRIPTION_SHORT.
            Assert.Equal(2L, Wert<long>("select count(*) from std.bestellpositionen where id_artikel = @a1 and artikelnummer = 'A1' and text = 'Tasse' and menge = 2 and preis = 12.5", new { a1 }));
            // X9 items are stored too, with no article id.
            Assert.Equal(2L, Wert<long>("select count(*) from std.bestellpositionen where id_artikel is null and artikelnummer = 'X9' and menge = 1 and preis = 3.1"));
            // Imported files are removed from the server; the unreadable one stays.
            Assert.Equal(new[] { Path.Combine(Outbound, "kaputt.xml") }, Directory.GetFiles(Outbound));
            // One message naming the unreadable file goes to the configured recipient group.
            Assert.Equal(1L, Wert<long>("select count(*) from y42.nachrichten where id_gruppe = @g and text like '%kaputt.xml%'", new { g = Settings.EmpfaengerBenachrichtigungen }));
            // Gesamt and Start both stand at 2 after this run with two orders.
            Assert.Equal(new[] { "2", "2" }, new[] { Opt(".BestellungenImport.Gesamt"), Opt(".BestellungenImport.Start") });
        }

        [Fact]
        public void VorhandeneBestellungWirdNichtZweimalGespeichert()
        {
            // An order with the same import key and id as the file already exists.
            Sql("insert into std.bestellungen (import_kennung, import_id) values (@k, 'C24-1')", new { k = Settings.ModulKennungOptionen });
            LegeBestellungAb("C24-1");

            Assert.True(LasseLaufen(() => new ImportBestellungen(), () => Opt(".BestellungenImport.Stand") != null));

            // Still one row: the order from the file is not saved again.
            Assert.Equal(1L, Wert<long>("select count(*) from std.bestellungen"));
            // The file is removed from the server even so.
            Assert.Empty(Directory.GetFiles(Outbound));
            // The counter stays at 0 because no order was added.
            Assert.Equal("0", Opt(".BestellungenImport.Gesamt"));
        }

        [Fact]
        public void FalschesPasswortMeldetEinmal()
        {
            // A password the server refuses. The short interval lets two runs fit within Laeufe's
            // limit.
            Settings.Check24FTPPwd = "falsch";
            Settings.TimerImportBestellungen = 1;

            // The test waits for two runs, so the single message below shows that the failed login
            // is reported once.
            Assert.True(Laeufe(() => new ImportBestellungen(), ".ImportBestellungen.LetzterImport", 2));
            Assert.Equal(1L, Nachrichten("keine Verbindung mit dem FTP-Server von CHECK24"));
        }
    }
}
