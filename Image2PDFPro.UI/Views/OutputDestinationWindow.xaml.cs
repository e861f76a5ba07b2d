using System.IO;
using System.Windows;

namespace Image2PDFPro.UI.Views;

public partial class OutputDestinationWindow : Window
{
    public OutputDestinationWindow(string defaultFolder, string suggestedName)
    {
        InitializeComponent();
        FolderBox.Text = defaultFolder;
        NameBox.Text = suggestedName;
        // Focus waits for Loaded, because an element that is not yet shown cannot take keyboard
        // focus.
        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>
    /// Set only by Ok after both checks pass, so it stays empty when the window is cancelled.
    /// </summary>
    public string OutputFolder { get; private set; } = string.Empty;

    /// <summary>
    /// The name without extension; each output format adds its own.
    /// </summary>
    public string OutputBaseName { get; private set; } = string.Empty;

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // The Windows Forms folder browser is used as WPF has no folder picker, as in the main
        // window's Add folder.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose the output folder",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
            SelectedPath = FolderBox.Text
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            FolderBox.Text = dialog.SelectedPath;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Both inputs are trimmed, so text made only of spaces counts as empty.
        var folder = FolderBox.Text.Trim();
        var name = NameBox.Text.Trim();
        if (folder.Length == 0)
        {
            MessageBox.Show(this, "Choose an output folder.", "Save output", MessageBoxButton.OK, MessageBoxImage.Information);
            FolderBox.Focus();
            return;
        }
        // "." and ".." hold no invalid character but name folders, so they are rejected on their
        // own.
        if (name.Length == 0 || name is "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            MessageBox.Show(this, "Enter a file name without any of these characters: \\ / : * ? \" < > |",
                "Save output", MessageBoxButton.OK, MessageBoxImage.Information);
            NameBox.Focus();
            return;
        }
        OutputFolder = folder;
        OutputBaseName = name;
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }
}
