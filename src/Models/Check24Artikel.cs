namespace Check24Connector.Models
{
    /// <summary>
    /// Eine Zeile des Artikel-Feeds für CHECK24. Public, da das Export-Skript des Benutzers sie bearbeitet.
    /// </summary>
    public class Check24Artikel
    {
        public string Id { get; set; }
        public string ArtikelNummer { get; set; }
        public string GTIN { get; set; }
        public string Bezeichnung { get; set; }
        public string Beschreibung { get; set; }
        public string Lieferzeit { get; set; }
        public decimal Preis { get; set; }
        public decimal Bestand { get; set; }
        public decimal? Versandkosten { get; set; }
    }
}
