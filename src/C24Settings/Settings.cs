/*
 * Exposes module configuration as static properties stored in the Option key/value store. Every
 * key is scoped by the current module identifier, so separate installations keep separate values.
 * FTP users, passwords, hosts and ports for two endpoints are passed through
 * VerschluesselungBenutzer when written and read. Types, feed paths, script, recipient group and
 * timer intervals are stored as plain strings. Numeric getters catch conversion failures and
 * return a default.
 */
using System;
using y42Tools;

namespace Check24Connector.C24Settings
{
  static class Settings
  {
    public static string ModulName => "torronex42 Connector für CHECK24";
    public static string MenueEintrag => "CHECK24";
    /// <summary>
    /// Every key below starts with this prefix. MainWindow.HandleAlteOptionen moves keys that were
    /// stored without the module identifier into this form.
    /// </summary>
    public static string ModulKennungOptionen => "CHECK24Connector." + AktModul.Kennung;

    public static bool IstInitialisiert
    {
      // Only the exact stored string "1" counts as initialised. A missing option reads as "0".
      get => Option.LeseOption($"{ModulKennungOptionen}.Init", "", "0") == "1";
      set
      {
        string wert = (value) ? "1" : "0";
        Option.SchreibeOption($"{ModulKennungOptionen}.Init", "", wert);
      }
    }
    public static string Check24FTPUserName
    {
      // The stored value is written through Codiere and read back through Decodiere, so the raw
      // option never holds the name as typed.
      get => VerschluesselungBenutzer.Decodiere(Option.LeseOption($"{ModulKennungOptionen}.Auth.check24", "user", ""));
      set => Option.SchreibeOption($"{ModulKennungOptionen}.Auth.check24", "user", VerschluesselungBenutzer.Codiere(value));
    }
    public static string Check24FTPPwd
    {
      get => VerschluesselungBenutzer.Decodiere(Option.LeseOption($"{ModulKennungOptionen}.Auth.check24", "pwd", ""));
      set => Option.SchreibeOption($"{ModulKennungOptionen}.Auth.check24", "pwd", VerschluesselungBenutzer.Codiere(value));
    }
    public static string Check24FTPHost
    {
      get
      {
        try
        {
          // If reading or decoding throws, the catch returns the built-in host instead.
          return VerschluesselungBenutzer.Decodiere(Option.LeseOption($"{ModulKennungOptionen}.Auth.check24", "host", "partnerftp.testsieger.de"));
        }
        catch
        {
          return "partnerftp.testsieger.de";
        }
      }
      set => Option.SchreibeOption($"{ModulKennungOptionen}.Auth.check24", "host", VerschluesselungBenutzer.Codiere(value));
    }
    public static long Check24FTPPort
    {
      get
      {
        try
        {
          // The value is parsed as a 32-bit int. Any failure while reading, decoding or parsing
          // returns the default port 44021.
          return Convert.ToInt32(VerschluesselungBenutzer.Decodiere(Option.LeseOption($"{ModulKennungOptionen}.Auth.check24", "port", "44021")));
        }
        catch
        {
          return 44021;
        }
      }
      set => Option.SchreibeOption($"{ModulKennungOptionen}.Auth.check24", "port", VerschluesselungBenutzer.Codiere(value.ToString()));
    }
    public static int Check24FTPTyp
    {
      get
      {
        int n;
        // The type is stored without encoding, unlike the user, password, host and port.
        string wert = Option.LeseOption($"{ModulKennungOptionen}.Auth.check24", "typ", "0");
        try
        {
          n = Convert.ToInt32(wert);
        }
        catch
        {
          n = 0;
        }
        return n;
      }
      set => Option.SchreibeOption($"{ModulKennungOptionen}.Auth.check24", "typ", value.ToString());
    }
    public static string HaendlerFTPUserName
    {
      get => VerschluesselungBenutzer.Decodiere(Option.LeseOption($"{ModulKennungOptionen}.Auth.haendler", "user", ""));
      set => Option.SchreibeOption($"{ModulKennungOptionen}.Auth.haendler", "user", VerschluesselungBenutzer.Codiere(value));
    }
    public static string HaendlerFTPPwd
    {
      get => VerschluesselungBenutzer.Decodiere(Option.LeseOption($"{ModulKennungOptionen}.Auth.haendler", "pwd", ""));
      set => Option.SchreibeOption($"{ModulKennungOptionen}.Auth.haendler", "pwd", VerschluesselungBenutzer.Codiere(value));
    }
    public static string HaendlerFTPHost
    {
      get => VerschluesselungBenutzer.Decodiere(Option.LeseOption($"{ModulKennungOptionen}.Auth.haendler", "host", ""));
      set => Option.SchreibeOption($"{ModulKennungOptionen}.Auth.haendler", "host", VerschluesselungBenutzer.Codiere(value));
    }
    public static long HaendlerFTPPort
    {
      get
      {
        try
        {
          // The default here is empty, so an unset port fails to parse and the getter returns 0.
          return Convert.ToInt32(VerschluesselungBenutzer.Decodiere(Option.LeseOption($"{ModulKennungOptionen}.Auth.haendler", "port", "")));
        }
        catch
        {
          return 0;
        }
      }
      set => Option.SchreibeOption($"{ModulKennungOptionen}.Auth.haendler", "port", VerschluesselungBenutzer.Codiere(value.ToString()));
    }
    public static int HaendlerFTPTyp
    {
      get
      {
        int n;
        string wert = Option.LeseOption($"{ModulKennungOptionen}.Auth.haendler", "typ", "0");
        try
        {
          n = Convert.ToInt32(wert);
        }
        catch
        {
          n = 0;
        }
        return n;
      }
      set => Option.SchreibeOption($"{ModulKennungOptionen}.Auth.haendler", "typ", value.ToString());
    }
    public static string HaendlerVerzeichnis
    {
      get
      {
        string v = Option.LeseOption($"{ModulKennungOptionen}.Feed.haendler", "verzeichnis", "");
        // Normalises the path to forward slashes rooted at "/". For example, a stored "feeds\out"
        // becomes "/feeds/out", and an empty value becomes "/". The setter stores the raw value.
        v = v.Replace("\\", "/");
        if (!v.StartsWith("/"))
          v = "/" + v;
        return v;
      }
      set => Option.SchreibeOption($"{ModulKennungOptionen}.Feed.haendler", "verzeichnis", value);
    }
    public static string HaendlerFeedName
    {
      get => Option.LeseOption($"{ModulKennungOptionen}.Feed.haendler", "name", "check24.csv");
      set => Option.SchreibeOption($"{ModulKennungOptionen}.Feed.haendler", "name", value);
    }
    public static string ScriptCheck24ExportArtikelFeed
    {
      get
      {
        return Option.LeseOption($"{ModulKennungOptionen}.Export.Skripte", "feed", "");
      }
      set
      {
        Option.SchreibeOption($"{ModulKennungOptionen}.Export.Skripte", "feed", value);
      }
    }
    public static int EmpfaengerBenachrichtigungen
    {
      get
      {
        int value;
        // The "ad" group is the fallback recipient.
        Gruppe gAD = new Gruppe("ad");
        string wert = Option.LeseOption($"{ModulKennungOptionen}.Empfaenger", "benachrichtigungen", "-1");
        try
        {
          value = Convert.ToInt32(wert);
          // If the group looked up by the stored id has a blank name, the "ad" group's id is used
          // instead. A value that cannot be parsed also falls back to that id.
          if (String.IsNullOrWhiteSpace(new Gruppe(value).Name))
          {
            value = gAD.Id;
          }
        }
        catch
        {
          value = gAD.Id;
        }
        return value;
      }
      set => Option.SchreibeOption($"{ModulKennungOptionen}.Empfaenger", "benachrichtigungen", value.ToString());
    }
    public static int TimerExportArtikel
    {
      get
      {
        int value;
        // If the interval is missing or cannot be parsed, the default 300 is returned. The getter
        // does not clamp stored values.
        string wert = Option.LeseOption($"{ModulKennungOptionen}.Timer.ExportArtikel", "300");
        try
        {
          value = Convert.ToInt32(wert);
        }
        catch
        {
          value = 300;
        }
        return value;
      }
      set
      {
        // Values below 1 are stored as 1, so 0 or -5 are both saved as 1.
        if (value < 1)
          value = 1;
        Option.SchreibeOption($"{ModulKennungOptionen}.Timer.ExportArtikel", value.ToString());
      }
    }
    public static int TimerImportBestellungen
    {
      get
      {
        int value;
        string wert = Option.LeseOption($"{ModulKennungOptionen}.Timer.ImportBestellungen", "300");
        try
        {
          value = Convert.ToInt32(wert);
        }
        catch
        {
          value = 300;
        }
        return value;
      }
      set
      {
        // Uses the same lower bound of 1 as the export timer.
        if (value < 1)
          value = 1;
        Option.SchreibeOption($"{ModulKennungOptionen}.Timer.ImportBestellungen", value.ToString());
      }
    }
  }
}
