/*
 * Signs in as soon as the window opens, using a license manager with a one-item list. On success
 * it saves the authorization to the registry, and either way it then closes the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Cyvelio.Licensing;

namespace test_duke_3_5
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window
  {

    DukeLicenseManager liman = null;
    public MainWindow()
    {
      InitializeComponent();
      liman = new DukeLicenseManager(new List<string>() { "" });
      login();     
    }

    private async void login()
    {     
      // Browser sign-in exceptions propagate out of this async void method rather than to the
      // constructor.
      await liman.Authorize();
      if (await liman.IsAuthorized())
      {
        LoginStatus.Content = "Login successfull";
        liman.StoreAuthorization();
      }
      else
      {
        LoginStatus.Content = "Login failed";
      }
      this.Close();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
      this.Close();
    }
  }

}
