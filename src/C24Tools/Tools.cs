/*
 * Provides two helpers for the CHECK24 connector. One loads or creates the master marketplace in
 * PostgreSQL through Dapper, together with its warehouse and price list, all found by the module's
 * import key and the import id "master". It writes the marketplace back only when something
 * changed. The other builds WinSCP session options from stored server settings and picks the
 * protocol from an integer type.
 */
namespace Check24Connector.C24Tools
{
    using Dapper;
    using Npgsql;
    using NumericUpDownLib;
    using System.Linq;
    using System.Xml.Serialization;
    using y42Tools;
    using y42Tools.Models.Std;
    using static y42Tools.Tools;

    internal static class Tools
    {
        /// <summary>
        /// Gibt den Y42 Shop-Connector-Marktplatz zurück.
        /// Legt einen neuen Marktplatz falls ein alter gelöscht wurde.
        /// WICHTIG: Das aktualisieren von Marktplatz-Referenzen berücksichtigen!
        /// </summary>
        public static Marktplatz ShopConnectorMarktplatz()
        {
            using (var conn = new NpgsqlConnection(DB.ConnectionString))
            {
                // Collects whether any step below changed the marketplace, so that it is inserted
                // or updated once at the end.
                var speichern = false;

                /*
                 * den Master-Marktplatz des Shop-Connectors holen, oder neu anlegen
                 */
                var marktplatz = conn.GetList<Marktplatz>(new { ImportKennung = C24Settings.Settings.ModulKennungOptionen, ImportId = "master" }).FirstOrDefault();
                // A missing record yields a new object with Id 0, which the save step at the end
                // inserts.
                if (marktplatz == null)
                {
                    speichern = true;
                    marktplatz = new Marktplatz
                    {
                        ImportKennung = C24Settings.Settings.ModulKennungOptionen,
                        ImportId = "master",
                        Name = "CHECK24",
                        Bemerkung = "Dieser Marktplatz wurde vom Connector für CHECK24 angelegt. Die Artikel dieses Marktplatzes werden mit CHECK24 synchronisiert. Sie dürfen diesen Marktplatz frei bearbeiten. Sollten Sie ihn löschen, wird er automatisch wieder neu angelegt.",
                    };
                }
                // A blank price-list label resets both labels, so LagerBezeichnung is overwritten
                // even if it was already set.
                if (string.IsNullOrWhiteSpace(marktplatz.PreislisteBezeichnung))
                {
                    speichern = true;
                    marktplatz.PreislisteBezeichnung = "Preisliste";
                    marktplatz.LagerBezeichnung = "Lager";
                }

                /*
                 * Den Lager-Master-Eintrag holen und gegebenenfalls ein neues Lager anlegen.
                 */
                if (conn.Get<Lager>(marktplatz.LagerId) == null)
                {
                    // When the referenced warehouse is gone, an existing master warehouse is
                    // reused before a new one is created, so repeated calls do not add duplicates.
                    var l = conn.GetList<Lager>(new { ImportKennung = C24Settings.Settings.ModulKennungOptionen, ImportId = "master" }).FirstOrDefault();
                    if (l == null)
                    {
                        l = new Lager
                        {
                            ImportKennung = C24Settings.Settings.ModulKennungOptionen,
                            ImportId = "master",
                            HatAutomatik = 1,
                            Script = "",
                            Name = "Lager für CHECK24",
                            Bemerkung = "Dieses Lager wurde vom Connector für CHECK24 angelegt. Sie dürfen dieses Lager frei bearbeiten. Sie dürfen ebenfalls den dazugehörigen Marktplatz frei bearbeien und ihm ein anderes Lager zuordnen.",
                        };
                        // The warehouse is inserted first so that its generated key can be stored
                        // on the marketplace before the marketplace is saved.
                        marktplatz.LagerId = conn.Insert(l).Value;
                        speichern = true;
                    }
                    else
                    {
                        // Only the reference changes here, but that still makes the marketplace
                        // need saving.
                        marktplatz.LagerId = l.Id;
                        speichern = true;
                    }
                }
                
                /*
                 * Den Master-Preisliste-Eintrag holen und gegebenenfall ein neue Preisliste anlegen.
                 */               
                if (conn.Get<Preisliste>(marktplatz.PreislisteId) == null)
                {
                    // Same lookup order as for the warehouse: the referenced price list, then the
                    // master price list, then a new one.
                    var preisliste = conn.GetList<Preisliste>(new { ImportKennung = C24Settings.Settings.ModulKennungOptionen, ImportId = "master" }).FirstOrDefault();
                    if (preisliste == null)
                    {                        
                        // The default script sets preis and referenzPreis to null.
                        preisliste = new Preisliste
                        {
                            ImportKennung = C24Settings.Settings.ModulKennungOptionen,
                            ImportId = "master",
                            HatAutomatik = 1,
                            Script = "preis = null;\nreferenzPreis = null;",
                            Name ="Preisliste für CHECK24",
                            Bemerkung = "Diese Preisliste wurde vom Connector für CHECK24 angelegt. Sie dürfen diese Preisliste frei bearbeiten. Sie dürfen ebenfalls den dazugehörigen Marktplatz frei bearbeien und ihm eine andere Preisliste zuordnen.",
                        };                        
                        marktplatz.PreislisteId = conn.Insert(preisliste).Value;
                        speichern = true;
                    }
                    else
                    {
                        marktplatz.PreislisteId = preisliste.Id;
                        speichern = true;
                    }
                }

                // Saving happens after the warehouse and price list ids are known, so the stored
                // marketplace points at records that exist.
                if (speichern)
                {
                    // Id 0 means the marketplace was created in this call; otherwise it is an
                    // existing row that is updated.
                    if (marktplatz.Id == 0)
                    {
                        marktplatz.Id = conn.Insert(marktplatz).Value;
                    }
                    else
                    {
                        conn.Update(marktplatz);
                    }
                }
                // The marketplace is returned with current ids whether or not anything was saved.
                return marktplatz;
            }
        }
        
        /// <summary>
        /// Verbindungsdaten für WinSCP aus den gespeicherten Einstellungen eines Servers.
        /// Typ: Protokoll_FTP, Protokoll_FTPES oder Protokoll_SFTP aus FTPTools.FTPSicherheitsProtokoll; jeder andere Typ wirft eine Exception.
        /// </summary>
        public static WinSCP.SessionOptions SessionOptionen(string host, long port, string benutzer, string passwort, int typ)
        {
            // Convert.ToInt32 throws an OverflowException for ports outside the int range, and
            // each session gives up after 15 seconds.
            var sessionOptions = new WinSCP.SessionOptions
            {
                HostName = host,
                PortNumber = System.Convert.ToInt32(port),
                UserName = benutzer,
                Password = passwort,
                Timeout = System.TimeSpan.FromSeconds(15)
            };

            // typ is compared with the enum values cast to int, so the stored setting must hold
            // exactly those numbers.
            switch (typ)
            {
                case (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_FTP:
                    sessionOptions.Protocol = WinSCP.Protocol.Ftp;
                    sessionOptions.FtpSecure = WinSCP.FtpSecure.None;
                    break;
                case (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_FTPES:
                    sessionOptions.Protocol = WinSCP.Protocol.Ftp;
                    sessionOptions.FtpSecure = WinSCP.FtpSecure.Explicit;
                    break;
                case (int)FTPTools.FTPSicherheitsProtokoll.Protokoll_SFTP:
                    sessionOptions.Protocol = WinSCP.Protocol.Sftp;
                    sessionOptions.GiveUpSecurityAndAcceptAnySshHostKey = true;
                    break;
                default:
                    // Any other value ends here with a plain Exception that has no message.
                    throw new System.Exception();
            }
            return sessionOptions;
        }
    }
}
