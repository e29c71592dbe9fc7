using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Threading;
using Dapper;
using Npgsql;
using Check24Connector.C24Settings;
using Xunit;
using y42Tools;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Check24Connector.Tests
{
    /// <summary>Each test starts on an empty database (tests/run loads y42.sql into it).</summary>
    public abstract class DatenbankTest
    {
        protected DatenbankTest()
        {
            Sql("do $$ declare t text; begin " +
                "for t in select schemaname || '.' || tablename from pg_tables where schemaname = 'mpm' loop execute 'drop table ' || t; end loop; end $$;" +
                "truncate y42.optionen, y42.tempdaten, y42.nachrichten, std.artikel, std.lager, std.preislisten, std.marktplaetze, std.bestellungen cascade");
        }

        protected static int Sql(string sql, object parameter = null)
        {
            using (var conn = new NpgsqlConnection(DB.ConnectionString))
                return conn.Execute(sql, parameter);
        }

        protected static T Wert<T>(string sql, object parameter = null)
        {
            using (var conn = new NpgsqlConnection(DB.ConnectionString))
                return conn.ExecuteScalar<T>(sql, parameter);
        }

        protected static string Opt(string name) => Option.LeseOption(Settings.ModulKennungOptionen + name, null);

        protected static long Nachrichten(string text) => Wert<long>(
            "select count(*) from y42.nachrichten n join y42.gruppen g on g.id = n.id_gruppe where g.kurzname = 'ad' and n.text like @text", new { text = "%" + text + "%" });

        /// <summary>Runs until the worker has run as often as asked, seen by its last-run option changing.</summary>
        protected static bool Laeufe(Func<object> erzeugeWorker, string letzterLauf, int anzahl)
        {
            var gesehen = new HashSet<string> { Opt(letzterLauf) };
            return LasseLaufen(erzeugeWorker, () => gesehen.Add(Opt(letzterLauf)) && gesehen.Count > anzahl, 20 * anzahl);
        }

        /// <summary>
        /// Creates the worker on a thread of its own with German culture, as App.OnStartup sets it,
        /// and runs that thread's dispatcher until the condition holds or the time is up. The
        /// thread ends afterwards, so the worker's timer never ticks again, and a run that is under
        /// way is waited for.
        /// </summary>
        protected static bool LasseLaufen(Func<object> erzeugeWorker, Func<bool> bedingung, int sekunden = 40)
        {
            bool erfuellt = false;
            var thread = new Thread(() =>
            {
                CultureInfo info = new CultureInfo("de-DE");
                Thread.CurrentThread.CurrentCulture = info;
                Thread.CurrentThread.CurrentUICulture = info;
                CultureInfo.DefaultThreadCurrentCulture = info;
                CultureInfo.DefaultThreadCurrentUICulture = info;
                erzeugeWorker();
                var frame = new DispatcherFrame();
                var ende = DateTime.UtcNow.AddSeconds(sekunden);
                var pruefer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                pruefer.Tick += (s, e) =>
                {
                    erfuellt = bedingung();
                    if (erfuellt || DateTime.UtcNow > ende)
                        frame.Continue = false;
                };
                pruefer.Start();
                Dispatcher.PushFrame(frame);
                pruefer.Stop();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            lock (C24Tools.Semaphore.WorkerExportArtikel)
                lock (C24Tools.Semaphore.WorkerImportBestellungen)
                    return erfuellt;
        }
    }
}
