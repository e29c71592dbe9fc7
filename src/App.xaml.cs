/*
 * Sets up the WPF application. The constructor records product, manual and version strings on
 * Hilfe and hooks unhandled dispatcher exceptions. Startup switches the current thread, all later
 * threads and every WPF element to German culture. Unhandled UI exceptions are logged and marked
 * handled, so the process keeps running instead of closing.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using Check24Connector.C24Tools;
using y42Tools;

namespace Check24Connector
{
  public partial class App : Application
  {
    public App()
    {
      Hilfe.Produkt = "torronex42/connector-check24";
      Hilfe.Handbuch = "admin";
      Hilfe.Version = "1.8.2";
      Dispatcher.UnhandledException += OnDispatcherUnhandledException;

    }

    protected override void OnStartup(StartupEventArgs e)
    {
      // German culture sets number and date formats, for example 1234.5 is shown as 1.234,5 and
      // dates are written day first.
      CultureInfo info = new CultureInfo("de-DE");
      Thread.CurrentThread.CurrentCulture = info;
      Thread.CurrentThread.CurrentUICulture = info;
      // The default cultures apply to threads created later, such as worker threads, which would
      // otherwise use the operating system culture.
      CultureInfo.DefaultThreadCurrentCulture = info;
      CultureInfo.DefaultThreadCurrentUICulture = info;
      // WPF bindings format values using the element Language property, not the thread culture.
      // Overriding the default metadata makes every FrameworkElement use de-DE.
      FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
      base.OnStartup(e);
    }

    public void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
      SimpleLog.Log(e.Exception, true, 0);
      // Setting Handled stops WPF from shutting the application down after the exception.
      e.Handled = true;
    }
  }
}
