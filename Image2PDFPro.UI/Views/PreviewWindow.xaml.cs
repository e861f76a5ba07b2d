using System;
using System.Windows;
using Image2PDFPro.Core.Services;
using Image2PDFPro.UI.ViewModels;

namespace Image2PDFPro.UI.Views;

public partial class PreviewWindow : Window
{
    /// <summary>
    /// Longest side of the preview in pixels; larger images are shrunk to it, smaller ones keep
    /// their size.
    /// </summary>
    private const int PreviewSize = 1600;

    public PreviewWindow(ImageItemViewModel item)
    {
        InitializeComponent();
        Title = $"Preview — {item.FileName}";
        NameText.Text = item.FileName;
        // The thumbnail service applies EXIF orientation and the item's rotation, so the preview
        // is turned as the export turns it.
        Loaded += async (_, _) =>
        {
            try
            {
                var bytes = await new ThumbnailService().CreateAsync(item.FilePath, item.RotationDegrees, PreviewSize, PreviewSize);
                PreviewImage.Source = ImageItemViewModel.ToBitmap(bytes);
                PreviewMessage.Visibility = Visibility.Collapsed;
            }
            catch (Exception)
            {
                PreviewMessage.Text = "The image could not be loaded. It may have been moved, deleted or damaged.";
            }
        };
    }
}
