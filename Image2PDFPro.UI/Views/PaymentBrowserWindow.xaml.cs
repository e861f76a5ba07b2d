using System;
using System.Windows;

namespace Image2PDFPro.UI.Views;

/// <summary>
/// Shows the checkout page only. The subscription window verifies the address before opening it,
/// polls the server for the result and closes this window; closing it here stops that polling.
/// </summary>
public partial class PaymentBrowserWindow : Window
{
    public PaymentBrowserWindow(string checkoutUrl)
    {
        InitializeComponent();
        Browser.Source = new Uri(checkoutUrl);
        // The embedded browser holds a native control, released with the window.
        Closed += (_, _) => Browser.Dispose();
    }
}
