// Stand-in for the data functions of the ERP host's library y42Tools: options, temp data,
// groups, messages, stored-credential encoding, stocks, prices and MD5, working for real on the
// PostgreSQL database that y42.sql describes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Npgsql;
using y42Tools.Models.Std;

namespace y42Tools
{
    public static class DB
    {
        /// <summary>From the environment variable Y42_DB, else the database y42 on localhost.</summary>
        public static string ConnectionString =>
            Environment.GetEnvironmentVariable("Y42_DB") ?? "Host=localhost;Port=5432;Username=postgres;Database=y42";

        internal static NpgsqlConnection Verbindung() => new NpgsqlConnection(ConnectionString);
    }

    /// <summary>Options for all users and computers, by key and parameter.</summary>
    public static class Option
    {
        public static string LeseOption(string schluessel, string standard) => LeseOption(schluessel, "", standard);

        public static string LeseOption(string schluessel, string parameter, string standard)
        {
            using (var conn = DB.Verbindung())
                return conn.QueryFirstOrDefault<string>(
                    "select wert from y42.optionen where schluessel = @schluessel and parameter = @parameter and id_benutzer = 0 and id_computer = 0",
                    new { schluessel, parameter }) ?? standard;
        }

        public static void SchreibeOption(string schluessel, string wert) => SchreibeOption(schluessel, "", wert);

        public static void SchreibeOption(string schluessel, string parameter, string wert)
        {
            using (var conn = DB.Verbindung())
                conn.Execute("insert into y42.optionen (schluessel, parameter, wert) values (@schluessel, @parameter, @wert) " +
                             "on conflict (schluessel, parameter, id_benutzer, id_computer) do update set wert = excluded.wert",
                    new { schluessel, parameter = parameter ?? "", wert });
        }

        public static void LoescheOption(string schluessel, string parameter)
        {
            using (var conn = DB.Verbindung())
                conn.Execute("delete from y42.optionen where schluessel = @schluessel and parameter = @parameter and id_benutzer = 0 and id_computer = 0",
                    new { schluessel, parameter = parameter ?? "" });
        }
    }

    /// <summary>Values that expire after the given number of minutes.</summary>
    public static class TempDaten
    {
        public static string LeseDaten(string schluessel, string standard) => LeseDaten(schluessel, 0, 0, "", standard);

        public static string LeseDaten(string schluessel, int idBenutzer, int idComputer, string parameter, string standard)
        {
            using (var conn = DB.Verbindung())
                return conn.QueryFirstOrDefault<string>(
                    "select wert from y42.tempdaten where schluessel = @schluessel and parameter = @parameter and id_benutzer = @idBenutzer " +
                    "and id_computer = @idComputer and gueltig_bis > y42.utc_now()",
                    new { schluessel, parameter, idBenutzer, idComputer }) ?? standard;
        }

        public static void SchreibeDaten(string schluessel, string wert, int minuten) => SchreibeDaten(schluessel, 0, 0, "", wert, minuten);

        public static void SchreibeDaten(string schluessel, int idBenutzer, int idComputer, string parameter, string wert, int minuten)
        {
            using (var conn = DB.Verbindung())
                conn.Execute("insert into y42.tempdaten (schluessel, parameter, id_benutzer, id_computer, wert, gueltig_bis) " +
                             "values (@schluessel, @parameter, @idBenutzer, @idComputer, @wert, y42.utc_now() + make_interval(mins => @minuten)) " +
                             "on conflict (schluessel, parameter, id_benutzer, id_computer) do update set wert = excluded.wert, gueltig_bis = excluded.gueltig_bis",
                    new { schluessel, parameter, idBenutzer, idComputer, wert, minuten });
        }
    }

    /// <summary>A user group, by its short name or its id; an unknown one has an empty Name.</summary>
    public class Gruppe
    {
        public int Id { get; private set; }
        public string Name { get; private set; } = "";

        public Gruppe(string kurzname) : this("kurzname = @wert", kurzname) { }

        public Gruppe(int id) : this("id = @wert", id) { }

        Gruppe(string bedingung, object wert)
        {
            using (var conn = DB.Verbindung())
            {
                var g = conn.QueryFirstOrDefault<(int id, string name)>("select id, name from y42.gruppen where " + bedingung, new { wert });
                Id = g.id;
                Name = g.name ?? "";
            }
        }
    }

    public static class Nachricht
    {
        public static void SendeNachrichtAnGruppe(int? idBenutzer, string absender, string gruppe, string betreff, string text) =>
            SendeNachrichtAnGruppe(idBenutzer, absender, new Gruppe(gruppe).Id, betreff, text);

        public static void SendeNachrichtAnGruppe(int? idBenutzer, string absender, int idGruppe, string betreff, string text)
        {
            using (var conn = DB.Verbindung())
                conn.Execute("insert into y42.nachrichten (id_gruppe, absender, betreff, text) values (@idGruppe, @absender, @betreff, @text)",
                    new { idGruppe, absender, betreff, text });
        }
    }

    /// <summary>Reversible encoding of stored credentials, bound to the current Windows user.</summary>
    public static class VerschluesselungBenutzer
    {
        public static string Codiere(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>Throws on input that it cannot decode.</summary>
        public static string Decodiere(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));
        }
    }

    public static class Tools
    {
        public static string CreateMD5(string text)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("X2")));
        }

        /// <summary>Stock of each article in the warehouse, by article id.</summary>
        public static SortedDictionary<long, decimal> HoleLagerBestaende(long idLager)
        {
            using (var conn = DB.Verbindung())
                return new SortedDictionary<long, decimal>(conn.Query<(long idArtikel, decimal bestand)>("select id_artikel, bestand from std.lagerbestaende where id_lager = @idLager", new { idLager })
                    .ToDictionary(r => r.idArtikel, r => r.bestand));
        }

        /// <summary>Prices of the price list by article id, then by from-quantity.</summary>
        public static SortedDictionary<long, SortedDictionary<decimal, ArtikelPreis>> HolePreise(long idPreisliste)
        {
            var preise = new SortedDictionary<long, SortedDictionary<decimal, ArtikelPreis>>();
            using (var conn = DB.Verbindung())
            {
                foreach (var p in conn.GetList<ArtikelPreis>(new { IdPreisliste = idPreisliste }))
                {
                    if (!preise.ContainsKey(p.IdArtikel))
                        preise[p.IdArtikel] = new SortedDictionary<decimal, ArtikelPreis>();
                    preise[p.IdArtikel][p.AbMenge] = p;
                }
            }
            return preise;
        }
    }
}
