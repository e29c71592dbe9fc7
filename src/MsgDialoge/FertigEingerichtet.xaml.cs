/*
 * Message window whose only button closes it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Check24Connector.MsgDialoge
{
  /// <summary>
  /// Interaction logic for FertigEingerichtet.xaml
  /// </summary>
  public partial class FertigEingerichtet : Window
  {
    public FertigEingerichtet()
    {
      InitializeComponent();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }
  }
}
