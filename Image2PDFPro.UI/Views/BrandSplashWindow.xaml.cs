/*
 * Code-behind for a splash window that only loads its XAML-defined content.
 */
using System.Windows;

namespace Image2PDFPro.UI.Views;

public partial class BrandSplashWindow : Window
{
    public BrandSplashWindow()
    {
        InitializeComponent();
    }
}
