/*
 * Modal prompt for a preset logo file that cannot be found, which reports the user's choice
 * through Choice together with DialogResult.
 */
using System.Windows;

namespace Image2PDFPro.UI.Views;

public partial class MissingTagAssetWindow
{
    public MissingTagAssetWindow(string presetName, Image2PDFPro.Core.Models.TagLogoSlot slot)
    {
        InitializeComponent();
        var logoName = slot == Image2PDFPro.Core.Models.TagLogoSlot.Secondary ? "Logo 2" : "Logo 1";
        DetailsText.Text = $"The saved {logoName} for \"{presetName}\" cannot be found.";
    }

    /// <summary>
    /// Meaningful only when DialogResult is true; closing without a button leaves the enum's
    /// default value.
    /// </summary>
    public MissingTagAssetChoice Choice { get; private set; }

    private void Locate_Click(object sender, RoutedEventArgs e)
    {
        Choice = MissingTagAssetChoice.LocateFile;
        DialogResult = true;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        Choice = MissingTagAssetChoice.RemoveAsset;
        DialogResult = true;
    }
}
