// Stand-in for the ERP host's models (y42Tools.Models.Std) on the tables of y42.sql.
using System;
using Dapper;

namespace y42Tools.Models.Std
{
    [Table("std.marktplaetze")]
    public class Marktplatz
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Bemerkung { get; set; }
        [Column("import_kennung")] public string ImportKennung { get; set; }
        [Column("import_id")] public string ImportId { get; set; }
        [Column("id_lager")] public long LagerId { get; set; }
        [Column("id_preisliste")] public long PreislisteId { get; set; }
        [Column("lager_bezeichnung")] public string LagerBezeichnung { get; set; }
        [Column("preisliste_bezeichnung")] public string PreislisteBezeichnung { get; set; }
    }

    [Table("std.lager")]
    public class Lager
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Bemerkung { get; set; }
        [Column("import_kennung")] public string ImportKennung { get; set; }
        [Column("import_id")] public string ImportId { get; set; }
        [Column("hat_automatik")] public int HatAutomatik { get; set; }
        public string Script { get; set; }
    }

    [Table("std.preislisten")]
    public class Preisliste
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Bemerkung { get; set; }
        [Column("import_kennung")] public string ImportKennung { get; set; }
        [Column("import_id")] public string ImportId { get; set; }
        [Column("hat_automatik")] public int HatAutomatik { get; set; }
        public string Script { get; set; }
    }

    [Table("std.artikel")]
    public class Artikel
    {
        public long Id { get; set; }
        public string Artikelnummer { get; set; }
        public string Gtin { get; set; }
        public string Bezeichnung { get; set; }
        public string Zusatz { get; set; }
        [Column("stand_daten")] public DateTime StandDaten { get; set; }
    }

    [Table("std.artikelpreise")]
    public class ArtikelPreis
    {
        public long Id { get; set; }
        [Column("id_preisliste")] public long IdPreisliste { get; set; }
        [Column("id_artikel")] public long IdArtikel { get; set; }
        [Column("ab_menge")] public decimal AbMenge { get; set; }
        public decimal Preis { get; set; }
    }

    /// <summary>A row of mpm.marktplaetze_matching_NNNNN; the caller's table name resolver adds the number.</summary>
    [Table("mpm.marktplaetze_matching")]
    public class MarktplatzMatching
    {
        public long Id { get; set; }
        [Column("id_marktplatz")] public long IdMarktplatz { get; set; }
        [Column("yanis42_typ")] public string Yanis42Typ { get; set; }
        [Column("yanis42_id")] public long Yanis42Id { get; set; }
        [Column("yanis42_stand")] public DateTime? Yanis42Stand { get; set; }
        [Column("marktplatz_id")] public string MarktplatzId { get; set; }
        [Column("im_marktplatz")] public int ImMarktplatz { get; set; }
        [Column("zusatzinfo_1")] public string ZusatzInfo1 { get; set; }
        [Column("zusatzinfo_2")] public string ZusatzInfo2 { get; set; }
        [Column("fehler_anz")] public int FehlerAnz { get; set; }
        [Column("fehler_am")] public DateTime? FehlerAm { get; set; }
    }
}
