/*
 * Edits the user's C# snippet that adjusts each exported article, and saves it only if it
 * compiles. The constructor loads the stored snippet into the text box. On OK, the snippet is
 * wrapped in a public Script class with a BearbeiteArtikel method and a Log helper, then compiled
 * with the CS-Script CodeDom evaluator. On compile errors it lists them with line numbers relative
 * to the snippet, switches to the script tab, focuses the editor and keeps the dialog open;
 * otherwise it stores the text in Settings and closes.
 */
using System;
using System.CodeDom.Compiler;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CSScriptLibrary;
using Check24Connector.C24Settings;
using System.Windows.Shapes;

namespace Check24Connector.HauptDialog
{
    public partial class Script 
    {
        //______________________________________________________________________________________________________________

        public Script()
        {
            // These values pick the manual and help page for this dialog; the tab handler sets the
            // same page again.
            Handbuch = "admin";
            HilfeDatei = "einstellungen-artikel-export-skript";
            InitializeComponent();
            InitDialog();
            Loaded += (sender, e) => { script_artikel.Focus(); };
        }

        //______________________________________________________________________________________________________________

        void InitDialog()
        {
            script_artikel.Text = Settings.ScriptCheck24ExportArtikelFeed;
        }

        //______________________________________________________________________________________________________________
        // Button [OK] wurde gedrückt

        void Button_Click(object sender, RoutedEventArgs e)
        {
            // Für Skript-Cheks
            CSScript.EvaluatorConfig.Engine = EvaluatorEngine.CodeDom;

            // LoadCode only compiles the wrapped snippet and never runs it. A compile failure is
            // caught below, with the error list read from ex.Data["Errors"].
            try
            {
                // Überprüfen ob das Skript wieder kompilieren lässt
                // Der Fehler bei der Runtime wird nicht abgefangen!
                CSScript.Evaluator.LoadCode(@"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public Check24Connector.Models.Check24Artikel BearbeiteArtikel(int zaehler, " +
                                       @" y42Tools.Models.Std.Artikel y42Artikel, Check24Connector.Models.Check24Artikel check24Artikel)
                {
" + script_artikel.Text + @"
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
            catch (csscript.CompilerException ex)
            {
                // Es wird angenommen, dass das Skript beim letzen Testlauf ok war.
                // Bestätigung der Änderung verweigern, da hier ein Fehler gefunden wurde.

                Task.Delay(100).ContinueWith(_ =>
                {
                    // Auf die Seite für das Artikelskript wechseln
                    Dispatcher.Invoke(new Action(() => { tabControl.SelectedIndex = 0; }));
                });

                // The delays order the UI steps: the tab switch comes at 100 ms, then focus at 200
                // ms, after the tab has changed. The continuations run off the UI thread, so both
                // go through Dispatcher.Invoke.
                Task.Delay(200).ContinueWith(_ =>
                {
                    // Cursor in das Skript setzen
                    Dispatcher.Invoke(new Action(() => { script_artikel.Focus();}));
                });

                // Fehlerauswertung

                var errCol = (CompilerErrorCollection)ex.Data["Errors"];
                var error = "";
                foreach (CompilerError err in errCol)
                {
                    var et = err.ErrorText;
                    // Full type names from the wrapper are shortened to the names the user writes,
                    // e.g. y42Tools.Models.Std.Artikel becomes Y42Artikel.
                    et = et.Replace("Check24Connector.Models.Check24Artikel", "Check24Artikel");
                    et = et.Replace("y42Tools.Models.Std.Artikel", "Y42Artikel");

                    error += "Zeile: " + (err.Line - 7) + " Spalte: " + err.Column + " Fehler: " + 
                             err.ErrorNumber + "\n" + et + "\n\n";
                }

                MessageBox.Show("In Ihrem ExportSkript wurde mindestens ein Fehler gefunden:\n\n" + error, 
                  "Skript-Fehler gefunden", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                // Returning here keeps the dialog open and leaves the stored script as it was.
                return;
            }

            // This line is reached only after a successful compile, so only a snippet that
            // compiled is stored.
            Settings.ScriptCheck24ExportArtikelFeed = script_artikel.Text;

            Close();
        }

        //______________________________________________________________________________________________________________
        // Button [Abbrechen] wurde gedrückt

        void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        //______________________________________________________________________________________________________________

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Every tab change sets the help page back to the script page, whichever tab is
            // selected.
            HilfeDatei = "einstellungen-artikel-export-skript";
        }
    }
}
