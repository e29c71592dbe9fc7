/*
 * Window that ends the module when it is closed any other way than through its button. The button
 * sets a flag first, so Window_Closed lets the module continue.
 */
using System.Windows;
using System.Windows.Controls;
using Check24Connector.C24Tools;

namespace Check24Connector.MsgDialoge
{
  /// <summary>
  /// Interaction logic for ZweiterConnectorGefunden.xaml
  /// </summary>
  public partial class ZweiterConnectorGefunden : Window
  {
    /// <summary>
    /// Set only by the button, so it stays false when the window is closed through the title bar.
    /// </summary>
    private bool ok = false;
    public ZweiterConnectorGefunden()
    {
      InitializeComponent();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
      ok = true;
      Close();
    }

    private void Window_Closed(object sender, System.EventArgs e)
    {
      if (ok == false)
      {
        ModulHandling.BeendeModul();
      }
    }
  }
}
