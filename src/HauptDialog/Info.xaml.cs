/*
 * Shows status figures as formatted label text: the number of managed articles, counters and a
 * timestamp for the order import, and the same for the article feed export. Every value is read
 * from stored options under the ModulKennungOptionen prefix, and nothing is computed here.
 * UpdateGui reads them once when the control is built, then again on each 30-second tick of a
 * DispatcherTimer that runs only while the control is loaded.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using static y42Tools.Option;
using static Check24Connector.C24Settings.Settings;

namespace Check24Connector.HauptDialog
{
    public partial class Info : UserControl
    {
        //___________________________________________________________________________________________
        //___________________________________________________________________________________________
        //___________________________________________________________________________________________
        //___________________________________________________________________________________________

        public Info()
        {
            InitializeComponent();

            // In the designer the constructor stops after InitializeComponent, so no options are
            // read and no timer is started there.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                // Code welcher angezeigt wird wenn man den Dialog im Designer sieht
                return;
            }

            UpdateGui();
            // DispatcherTimer raises Tick on the UI thread, so UpdateGui can set label content
            // directly without going through the Dispatcher.
            DispatcherTimer InfoTimer = new DispatcherTimer();
            InfoTimer.Tick += DispatcherUpdateInfo_Tick;
            InfoTimer.Interval = new TimeSpan(0, 0, 30); // Alle 30 Sekunden updaten
            InfoTimer.Start();
            // Only while the control is shown: stopped when it is unloaded (tab change, dialog
            // closed), started again when it is loaded.
            Loaded += (sender, e) => InfoTimer.Start();
            // The lambdas capture the local timer and are the only way to reach it once the
            // constructor returns.
            Unloaded += (sender, e) => InfoTimer.Stop();
        }

        //___________________________________________________________________________________________

        // Alle Infos frisch aus der Datenbank holen und anzeigen

        private void DispatcherUpdateInfo_Tick(object sender, EventArgs e)
        {
            // Each tick rereads every value, so changes saved elsewhere show up within about 30
            // seconds while the control is visible.
            UpdateGui();
        }

        //___________________________________________________________________________________________

        void UpdateGui()
        {
            ZeigeVerwalteteDatensaetze();
            ZeigeImports();
            ZeigeExports();
        }

        //___________________________________________________________________________________________

        void ZeigeVerwalteteDatensaetze()
        {
            // A missing option falls back to "0". The stored text must be a whole number for
            // Convert.ToInt64. N0 prints it without decimals, using the current culture's group
            // separator, e.g. 12345 as 12.345 in German culture.
            artikel_anz.Content = Convert.ToInt64(
                LeseOption(ModulKennungOptionen + ".ExportArtikelFeed.ArtikelAnz", "0")).ToString("N0");
        }

        //___________________________________________________________________________________________

        void ZeigeImports()
        {
            imp_b_g.Content = Convert.ToInt64(
                LeseOption(ModulKennungOptionen + ".BestellungenImport.Gesamt", "0")).ToString("N0");
            imp_b_s.Content = Convert.ToInt64(
                LeseOption(ModulKennungOptionen + ".BestellungenImport.Start", "0")).ToString("N0");
            // "---" is both the fallback when no import time is stored and the text shown in that
            // case. Only other values are parsed as a date.
            var wert = LeseOption(ModulKennungOptionen + ".BestellungenImport.Stand", "---");
            if (wert != "---")
            {
                var cet = DateTime.Parse(wert);
                // ToLocalTime treats a value parsed without zone information as UTC. The format
                // puts day.month.year on the first line and hours:minutes:seconds on the second.
                wert = cet.ToLocalTime().ToString("dd.MM.yyyy\nHH:mm:ss");
            }
            imp_b_z.Content = wert;

        }

        //___________________________________________________________________________________________

        void ZeigeExports()
        {
            // This follows the same pattern as the import figures, using the total and start
            // counters of the article feed export.
            exp_a_g.Content = Convert.ToInt64(
                LeseOption(ModulKennungOptionen + ".ExportArtikelFeed.Gesamt", "0")).ToString("N0");
            exp_a_s.Content = Convert.ToInt64(
                LeseOption(ModulKennungOptionen + ".ExportArtikelFeed.Start", "0")).ToString("N0");
            var wert = LeseOption(ModulKennungOptionen + ".ExportArtikelFeed.Stand", "---");
            if (wert != "---")
            {
                var cet = DateTime.Parse(wert);
                // The export timestamp is converted the same way as the import one, with "---"
                // again passed through unchanged.
                wert = cet.ToLocalTime().ToString("dd.MM.yyyy\nHH:mm:ss");
            }
            exp_a_z.Content = wert;

        }


        //___________________________________________________________________________________________
        //___________________________________________________________________________________________
        //___________________________________________________________________________________________
    }
}
