/*
 * Hidden main window that runs module startup and then stays in the background. The constructor
 * connects to the host system and sets up logging from a per-installation registry level. It then
 * blocks a second instance, checks for updates and the licence, migrates old option keys and
 * forces initial setup. Finally it starts a one-second timer, plus the export and import workers
 * unless the licence is read-only. Failed checks call ModulHandling.BeendeModul.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Check24Connector.C24Tools;
using Check24Connector.HauptDialog;
using Check24Connector.MsgDialoge;
using Check24Connector.Worker;
using Microsoft.Win32;
using Npgsql;
using y42Tools;


namespace Check24Connector
{
  public partial class MainWindow : Window
  {
    private readonly Mutex mutex;
    /// <summary>
    /// Reused while visible, and created again after the dialog has been closed.
    /// </summary>
    private Dialog einstellungenDlg;

    public DateTime StartZeit { get; } = DateTime.UtcNow;

    public MainWindow()
    {
      // Hiding before InitializeComponent keeps the main window from appearing.
      Hide();

      InitializeComponent();

      if (Torronex42.VerbindeMitSystem() == false)
        ModulHandling.BeendeModul();

      // The registry subkey is named by the MD5 of the install directory, so each installation
      // path has its own debug level.
      string modulkennung = y42Tools.Tools.CreateMD5(AppDomain.CurrentDomain.BaseDirectory);
      object debugLevel = Registry.GetValue("HKEY_CURRENT_USER\\Software\\JalneTor\\torronex42\\Module\\" + modulkennung, "DebugLevel", null);

      // On first run the level "Exception" is written, so it exists in the registry and can be
      // edited there later.
      if (debugLevel == null)
      {
        Registry.SetValue("HKEY_CURRENT_USER\\Software\\JalneTor\\torronex42\\Module\\" + modulkennung, "DebugLevel", "Exception");
        debugLevel = "Exception";
      }

      // The first call sets the log directory from the data path, machine name and module name,
      // plus a suffix from the current Unix time in milliseconds. The calls in the switch pass
      // only a severity.
      SimpleLog.SetLogFile(Path.Combine(Datenverzeichnis.Pfad, "Log", System.Environment.MachineName, "Check24Connector"), null, "_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(), null, null, null, null, false, null, null);
      // Matching is case-insensitive. Any value other than info, warning or error falls to
      // Exception severity.
      switch (debugLevel.ToString().ToLower())
      {
        case "info":
          {
            SimpleLog.SetLogFile(null, null, null, null, null, SimpleLog.Severity.Info, null, false, null, null);
            break;
          }
        case "warning":
          {
            SimpleLog.SetLogFile(null, null, null, null, null, SimpleLog.Severity.Warning, null, false, null, null);
            break;
          }
        case "error":
          {
            SimpleLog.SetLogFile(null, null, null, null, null, SimpleLog.Severity.Error, null, false, null, null);
            break;
          }
        default:
          {
            SimpleLog.SetLogFile(null, null, null, null, null, SimpleLog.Severity.Exception, null, false, null, null);
            break;
          }
      }

      SimpleLog.Info("Loging aktiviert: level=" + debugLevel);

      App app = (App)Application.Current;
      app.DispatcherUnhandledException += app.OnDispatcherUnhandledException;

      if (Torronex42.HandleSetup() is true)
        ModulHandling.BeendeModul();

      // The mutex name is the MD5 of the executable path. In the first process the mutex is
      // created owned, so WaitOne(0) succeeds recursively and ReleaseMutex drops only that extra
      // count. This process therefore keeps owning the mutex. In a second process the wait fails
      // and the module ends.
      string modulcodeBasis = y42Tools.Tools.CreateMD5(new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath);
      mutex = new Mutex(true, modulcodeBasis);
      if (!mutex.WaitOne(TimeSpan.Zero, true))
      {
        ModulHandling.BeendeModul();
      }
      else
      {
        mutex.ReleaseMutex();
      }


      SimpleLog.Info("Überprüfe auf Updates");
      if (Update.ModulBenoetigtUpdate())
      {
        MessageBoxResult messageBoxResult = MessageBox.Show("Das torronex42-System auf Ihrem Computer ist veraltet.\n\nSoll es aktualisiert werden?", "System veraltet", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
        // Answering No ends the module. Otherwise the update is started and the module ends as
        // well.
        if (messageBoxResult == MessageBoxResult.No)
        {
          ModulHandling.BeendeModul();
        }
        Update.StarteComputerUpdate();
        ModulHandling.BeendeModul();
      }

      Lizenz.TesteLizenz(C24Settings.Settings.ModulName, "AY4CX");

      // Migration must run before InitialisiereApp, so that IstInitialisiert reads the moved Init
      // key.
      HandleAlteOptionen();

      InitialisiereApp();

      if (Torronex42.IstConnectorUser() is false)
        ModulHandling.BeendeModul();

      ModulHandling.InitialisiereModul();

      DispatcherTimer dispatcherTimer = new DispatcherTimer();
      dispatcherTimer.Tick += DispatcherCheckAktion_Tick;
      // The tick runs on the UI thread once per second.
      dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
      dispatcherTimer.Start();

      if (!Lizenz.ReadOnlyModus)
      {
        C24Tools.Tools.ShopConnectorMarktplatz();

        new ExportArtikel();
        new ImportBestellungen();
      }
    }

    private void OeffneEinstellungsfenster(object Sender, EventArgs e)
    {
      OeffneEinstellungen();
    }

    /// <summary>
    /// With fuerSettings the dialog opens modally on the settings tab and blocks until it is
    /// closed. Otherwise it is shown modeless.
    /// </summary>
    private void OeffneEinstellungen(bool fuerSettings = false)
    {
      if (einstellungenDlg is null || einstellungenDlg.IsVisible == false)
      {
        einstellungenDlg = new Dialog(StartZeit);
      }
      else
      {
        if (einstellungenDlg.WindowState == WindowState.Minimized)
          einstellungenDlg.WindowState = WindowState.Normal;
      }

      einstellungenDlg.UpdateStatistik(true);

      if (fuerSettings)
      {
        einstellungenDlg.tabControl.SelectedItem = einstellungenDlg.tab_Einstellungen;
        einstellungenDlg.ShowDialog();
      }
      else
        einstellungenDlg.Show();

      einstellungenDlg.Focus();
    }

    private void InitialisiereApp()
    {
      // Repeats the welcome and settings dialogs until settings mark the module initialised. A
      // user who is not an administrator ends the module.
      while (C24Settings.Settings.IstInitialisiert is false)
      {
        Willkommen willkommen = new Willkommen();
        willkommen.ShowDialog();

        if (AktBenutzer.IstAdmin is false)
        {
          MessageBox.Show("Leider haben Sie NICHT DAS RECHT, die Einstellungen vorzunehmen.\n\nBitte setzen Sie sich mit Ihrem torronex42-Administrator in Verbindung.", "Administrator benötigt.", MessageBoxButton.OK, MessageBoxImage.Hand);
          ModulHandling.BeendeModul();
        }

        OeffneEinstellungen(true);
      }
    }

    private void DispatcherCheckAktion_Tick(object sender, EventArgs e)
    {
      // Another process can request the setup dialog through a temp entry keyed by user, computer
      // and executable path. Writing an empty value back consumes the request, so it fires only
      // once.
      string aktion = TempDaten.LeseDaten("Modul.StarteAktion", AktBenutzer.Id, AktComputer.Id, new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath, "");
      if (aktion == "setup")
      {
        TempDaten.SchreibeDaten("Modul.StarteAktion", AktBenutzer.Id, AktComputer.Id, new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath, "", 1);
        OeffneEinstellungen();
      }

      if (Torronex42.TesteSystemAufShutdown())
      {
        // The module ends only when both worker locks can be taken without waiting, so a running
        // export or import is not cut off. Otherwise the next tick tries again.
        if (Monitor.TryEnter(C24Tools.Semaphore.WorkerExportArtikel))
        {
          try
          {
            if (Monitor.TryEnter(C24Tools.Semaphore.WorkerImportBestellungen))
            {
              try
              {
                ModulHandling.BeendeModul();
              }
              finally
              {
                Monitor.Exit(C24Tools.Semaphore.WorkerImportBestellungen);
              }
            }
          }
          finally
          {
            Monitor.Exit(C24Tools.Semaphore.WorkerExportArtikel);
          }
        }
      }
    }
    private void HandleAlteOptionen()
    {
      // Unscoped legacy options are migrated only when the legacy Init key exists.
      if (Option.LeseOption("CHECK24Connector.Init", null) is null)
        return;

      using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString))
      {
        conn.Open();

        // Only global rows, where user and computer are both 0, are read.
        using (NpgsqlCommand cmd = new NpgsqlCommand("select schluessel, parameter, wert from y42.optionen where schluessel LIKE 'CHECK24Connector.%' and id_benutzer = 0 and id_computer = 0", conn))
        {
          using (NpgsqlDataReader rdr = cmd.ExecuteReader())
          {
            while (rdr.Read())
            {
              string schluessel = rdr["schluessel"].ToString();
              // Each key gets the module identifier inserted after the prefix, so prefix.X becomes
              // prefix.Kennung.X. The old row is then deleted.
              Option.SchreibeOption(schluessel.Replace("CHECK24Connector.", "CHECK24Connector." + AktModul.Kennung + "."), rdr["parameter"].ToString(), rdr["wert"].ToString());
              Option.LoescheOption(schluessel, rdr["parameter"].ToString());
            }
          }
        }

        // Convert.ToInt32 requires Kennung to be numeric. The four updates retag records whose
        // import_kennung matches the legacy identifier, ignoring case.
        string sqlPreislisten = "update std.preislisten set import_kennung = 'CHECK24Connector." + Convert.ToInt32(AktModul.Kennung) + "' where import_kennung ILIKE 'check24Connector'";
        using (NpgsqlCommand cmd = new NpgsqlCommand(sqlPreislisten, conn))
        {
          cmd.ExecuteNonQuery();
        }

        string sqlBestellungen = "update std.bestellungen set import_kennung = 'CHECK24Connector." + Convert.ToInt32(AktModul.Kennung) + "' where import_kennung ILIKE 'check24Connector'";
        using (NpgsqlCommand cmd = new NpgsqlCommand(sqlBestellungen, conn))
        {
          cmd.ExecuteNonQuery();
        }

        string sqlMarktplaetze = "update std.marktplaetze set import_kennung = 'CHECK24Connector." + Convert.ToInt32(AktModul.Kennung) + "' where import_kennung ILIKE 'check24Connector'";
        using (NpgsqlCommand cmd = new NpgsqlCommand(sqlMarktplaetze, conn))
        {
          cmd.ExecuteNonQuery();
        }

        string sqlLager = "update std.lager  set import_kennung = 'CHECK24Connector." + Convert.ToInt32(AktModul.Kennung) + "' where import_kennung ILIKE 'check24Connector'";
        using (NpgsqlCommand cmd = new NpgsqlCommand(sqlLager, conn))
        {
          cmd.ExecuteNonQuery();
        }

      }

    }
  }
}
