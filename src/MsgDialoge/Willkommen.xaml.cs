/*
 * Welcome window that MainWindow.InitialisiereApp shows modally before each settings pass. Its
 * button only closes it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Check24Connector.MsgDialoge
{
  /// <summary>
  /// Interaction logic for Willkommen.xaml
  /// </summary>
  public partial class Willkommen : Window
  {
    public Willkommen()
    {
      InitializeComponent();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }
  }
}
