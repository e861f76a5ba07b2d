/*
 * Edits a tag preset in a WPF dialog. The constructor copies the preset's values into the controls
 * while `_initializing` is set. Each later edit restarts a 220 ms debounce timer. When the timer
 * fires, `SyncPreset` reads the controls back into the same `_preset` instance, clamping numbers
 * and normalizing colors, and then the renderer draws a preview image. Logo browse and remove
 * handlers change `_preset` directly and keep pending paths. `Save_Click` syncs once more, rejects
 * an empty or duplicate name, and passes the preset and pending paths to the service.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Image2PDFPro.Core.Models;
using Image2PDFPro.Core.Tags;
using Image2PDFPro.UI.ViewModels;
using Microsoft.Win32;

namespace Image2PDFPro.UI.Views;

public partial class TagEditorWindow : Window
{
    /// <summary>
    /// Supplies every stored preset for the duplicate-name check and performs the final save.
    /// </summary>
    private readonly TagPresetService _service;
    /// <summary>
    /// Edited in place: every preview refresh runs `SyncPreset`, so this instance holds the current
    /// control values before Save is pressed.
    /// </summary>
    private readonly TagPreset _preset;
    private readonly TagOverlayRenderer _renderer = new();
    /// <summary>
    /// Debounce timer: every change restarts it, so a preview is rendered only after input pauses
    /// for the full interval.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _previewTimer;
    /// <summary>
    /// Holds a logo file chosen in this session. It is null until Browse succeeds and is cleared by
    /// Remove. `SyncPreset` reapplies it and it is handed to `SaveAsync`.
    /// </summary>
    private string? _pendingLogoPath;
    private string? _pendingSecondaryLogoPath;
    /// <summary>
    /// Belongs to the most recent preview render. Each refresh cancels and replaces it, so only the
    /// newest render keeps a live token.
    /// </summary>
    private CancellationTokenSource? _previewCancellation;
    /// <summary>
    /// Stays true while the constructor fills the controls, so change events raised by
    /// `LoadControls` do not schedule a preview.
    /// </summary>
    private bool _initializing = true;

    public TagEditorWindow(TagPresetService service, TagPreset preset)
    {
        InitializeComponent();
        _service = service;
        _preset = preset;
        _previewTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(220)
        };
        // The timer repeats by default, so stopping it first makes each burst of edits produce
        // exactly one render.
        _previewTimer.Tick += async (_, _) =>
        {
            _previewTimer.Stop();
            await RefreshPreviewAsync();
        };
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        // Must run before the swatches are installed, because `InstallColorSwatch` paints each
        // chip from its box's text at install time.
        LoadControls();
        foreach (var colorBox in new[] { BorderColorBox, BorderAccentColorBox, BorderTextColorBox, TextColorBox, DividerColorBox })
        {
            InstallColorSwatch(colorBox);
        }
        _initializing = false;
        // The first preview comes from `Loaded` rather than the timer, since change events were
        // suppressed during construction.
        Loaded += async (_, _) => await RefreshPreviewAsync();
    }

    private void LoadControls()
    {
        // The checkbox shows as checked only when the flag is set and a logo file name or path
        // exists. For example, `SecondaryLogoEnabled` true with both values blank leaves it
        // unchecked.
        SecondaryLogoCheck.IsChecked = _preset.SecondaryLogoEnabled &&
            (!string.IsNullOrWhiteSpace(_preset.SecondaryLogoFileName) || !string.IsNullOrWhiteSpace(_preset.SecondaryLogoPath));
        TextEnabledCheck.IsChecked = _preset.TextEnabled &&
            (!string.IsNullOrWhiteSpace(_preset.MainText) || !string.IsNullOrWhiteSpace(_preset.SecondaryText));
        // Item sources are assigned before any `SelectedItem`, so each selection below can match
        // an item already in the list.
        LogoPositionBox.ItemsSource = Enum.GetValues<TagPosition>();
        SecondaryLogoPositionBox.ItemsSource = Enum.GetValues<TagPosition>();
        TextPositionBox.ItemsSource = Enum.GetValues<TagPosition>();
        AlignmentBox.ItemsSource = Enum.GetValues<TagTextAlignment>();
        BorderStyleBox.ItemsSource = TagBorderCatalog.Choices;
        BorderTextPositionBox.ItemsSource = TagBorderCatalog.TextPositions;
        FontFamilyBox.ItemsSource = TagFontCatalog.Choices;

        NameBox.Text = _preset.Name;
        EnabledCheck.IsChecked = _preset.OverallEnabled;
        // A null path shows placeholder text. `SyncPreset` never reads `LogoPathBox`, so the
        // placeholder can't turn into a path.
        LogoPathBox.Text = _preset.LogoPath ?? "No logo selected";
        LogoPositionBox.SelectedItem = _preset.LogoPosition;
        // Numbers are shown with at most two decimals; see `Number`.
        LogoWidthBox.Text = Number(_preset.LogoWidthPercent);
        LogoHeightBox.Text = Number(_preset.LogoMaxHeightPercent);
        SafeMarginBox.Text = Number(_preset.SafeMarginPercent);
        LeftMarginBox.Text = Number(_preset.LeftMarginPercent);
        TopMarginBox.Text = Number(_preset.TopMarginPercent);
        SecondaryLogoPathBox.Text = _preset.SecondaryLogoPath ?? "No second logo selected";
        SecondaryLogoPositionBox.SelectedItem = _preset.SecondaryLogoPosition;
        SecondaryLogoWidthBox.Text = Number(_preset.SecondaryLogoWidthPercent);
        SecondaryLogoHeightBox.Text = Number(_preset.SecondaryLogoMaxHeightPercent);
        SecondaryLogoLeftMarginBox.Text = Number(_preset.SecondaryLogoLeftMarginPercent);
        SecondaryLogoTopMarginBox.Text = Number(_preset.SecondaryLogoTopMarginPercent);
        ShowBorderCheck.IsChecked = _preset.ShowBorder;
        // Selection needs the catalog's own choice object, so the stored style is looked up with
        // `Find` rather than assigned directly.
        BorderStyleBox.SelectedItem = TagBorderCatalog.Find(_preset.BorderStyle);
        BorderThicknessBox.Text = Number(_preset.BorderThickness);
        BorderInsetBox.Text = Number(_preset.BorderInsetPercent);
        BorderColorBox.Text = _preset.BorderColor;
        BorderAccentColorBox.Text = _preset.BorderAccentColor;
        BorderTextBox.Text = _preset.BorderText;
        BorderTextPositionBox.SelectedItem = TagBorderCatalog.Find(_preset.BorderTextPosition);
        BorderTextFontSizeBox.Text = Number(_preset.BorderTextFontSize);
        BorderTextColorBox.Text = _preset.BorderTextColor;
        BorderTextBoldCheck.IsChecked = _preset.BorderTextBold;
        DividerCheck.IsChecked = _preset.ShowDividerLine;
        DividerPositionBox.Text = Number(_preset.DividerPositionPercent);
        DividerThicknessBox.Text = Number(_preset.DividerThickness);
        DividerMarginBox.Text = Number(_preset.DividerMarginPercent);
        DividerColorBox.Text = _preset.DividerColor;
        MainTextBox.Text = _preset.MainText;
        SecondaryTextBox.Text = _preset.SecondaryText;
        FontSizeBox.Text = Number(_preset.FontSize);
        SecondaryFontSizeBox.Text = Number(_preset.SecondaryFontSize);
        FontFamilyBox.SelectedItem = TagFontCatalog.Find(_preset.FontFamilyId);
        BoldCheck.IsChecked = _preset.Bold;
        AlignmentBox.SelectedItem = _preset.TextAlignment;
        TextPositionBox.SelectedItem = _preset.TextPosition;
        TextColorBox.Text = _preset.TextColor;
    }

    /// <summary>
    /// Writes every control back into `_preset`. Text numbers go through `Read` with a fallback and
    /// range, colors through `NormalizeColor`, and a combo box with nothing usable selected gets a
    /// fixed default.
    /// </summary>
    private void SyncPreset()
    {
        _preset.SecondaryLogoEnabled = SecondaryLogoCheck.IsChecked == true;
        _preset.TextEnabled = TextEnabledCheck.IsChecked == true;
        _preset.Name = NameBox.Text.Trim();
        _preset.OverallEnabled = EnabledCheck.IsChecked == true;
        _preset.LogoPosition = LogoPositionBox.SelectedItem is TagPosition position ? position : TagPosition.TopLeft;
        // Worked case: "95" is clamped to 80, "abc" falls back to 18, and "0" becomes 1.
        _preset.LogoWidthPercent = Read(LogoWidthBox, 18, 1, 80);
        _preset.LogoMaxHeightPercent = Read(LogoHeightBox, 18, 1, 80);
        _preset.SafeMarginPercent = Read(SafeMarginBox, 2.5, 0, 40);
        _preset.LeftMarginPercent = Read(LeftMarginBox, 1, 0, 30);
        _preset.TopMarginPercent = Read(TopMarginBox, 1, 0, 30);
        _preset.SecondaryLogoPosition = SecondaryLogoPositionBox.SelectedItem is TagPosition secondaryPosition
            ? secondaryPosition
            : TagPosition.BottomRight;
        _preset.SecondaryLogoWidthPercent = Read(SecondaryLogoWidthBox, 18, 1, 80);
        _preset.SecondaryLogoMaxHeightPercent = Read(SecondaryLogoHeightBox, 18, 1, 80);
        _preset.SecondaryLogoLeftMarginPercent = Read(SecondaryLogoLeftMarginBox, 1, 0, 30);
        _preset.SecondaryLogoTopMarginPercent = Read(SecondaryLogoTopMarginBox, 1, 0, 30);
        _preset.ShowBorder = ShowBorderCheck.IsChecked == true;
        _preset.BorderStyle = BorderStyleBox.SelectedItem is TagBorderChoice borderStyle ? borderStyle.Style : TagBorderStyle.ClassicSingle;
        _preset.BorderThickness = Read(BorderThicknessBox, 3, 0.5, 20);
        _preset.BorderInsetPercent = Read(BorderInsetBox, 3.5, 1, 20);
        _preset.BorderColor = NormalizeColor(BorderColorBox.Text);
        _preset.BorderAccentColor = NormalizeColor(BorderAccentColorBox.Text);
        _preset.BorderText = BorderTextBox.Text;
        _preset.BorderTextPosition = BorderTextPositionBox.SelectedItem is TagBorderTextPositionChoice borderTextPosition
            ? borderTextPosition.Position
            : TagBorderTextPosition.BottomHorizontal;
        _preset.BorderTextFontSize = Read(BorderTextFontSizeBox, 18, 7, 120);
        _preset.BorderTextColor = NormalizeColor(BorderTextColorBox.Text);
        _preset.BorderTextBold = BorderTextBoldCheck.IsChecked == true;
        _preset.ShowDividerLine = DividerCheck.IsChecked == true;
        _preset.DividerPositionPercent = Read(DividerPositionBox, 78, 5, 95);
        _preset.DividerThickness = Read(DividerThicknessBox, 2, 0.5, 20);
        _preset.DividerMarginPercent = Read(DividerMarginBox, 5, 0, 40);
        _preset.DividerColor = NormalizeColor(DividerColorBox.Text);
        _preset.MainText = MainTextBox.Text;
        _preset.SecondaryText = SecondaryTextBox.Text;
        _preset.FontSize = Read(FontSizeBox, 34, 8, 200);
        _preset.SecondaryFontSize = Read(SecondaryFontSizeBox, 22.5, 7, 200);
        _preset.FontFamilyId = FontFamilyBox.SelectedItem is TagFontChoice font ? font.Id : TagFontCatalog.DefaultFontId;
        _preset.Bold = BoldCheck.IsChecked == true;
        _preset.TextAlignment = AlignmentBox.SelectedItem is TagTextAlignment alignment ? alignment : TagTextAlignment.Left;
        _preset.TextPosition = TextPositionBox.SelectedItem is TagPosition textPosition ? textPosition : TagPosition.TopLeft;
        _preset.TextColor = NormalizeColor(TextColorBox.Text);
        // A pending path only overwrites when present. After Remove, pending is null and
        // `_preset.LogoPath` was already cleared, so the logo stays removed.
        if (!string.IsNullOrWhiteSpace(_pendingLogoPath)) _preset.LogoPath = _pendingLogoPath;
        if (!string.IsNullOrWhiteSpace(_pendingSecondaryLogoPath)) _preset.SecondaryLogoPath = _pendingSecondaryLogoPath;
    }

    /// <summary>
    /// Stop followed by Start restarts the countdown. Three keystrokes 100 ms apart yield one
    /// render, 220 ms after the last one.
    /// </summary>
    private void Editor_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    private async Task RefreshPreviewAsync()
    {
        // Syncing first makes the preview reflect the controls as they are at the moment the timer
        // fires.
        SyncPreset();
        // Signals the previous render's token before it is replaced. The empty cancellation catch
        // below leaves the message alone when a superseded render is abandoned.
        _previewCancellation?.Cancel();
        _previewCancellation?.Dispose();
        _previewCancellation = new CancellationTokenSource();
        try
        {
            PreviewMessage.Text = "Rendering preview…";
            PreviewMessage.Visibility = Visibility.Visible;
            PreviewStatus.Text = "Updating…";
            var preview = _preset.Clone();
            var imageBytes = await _renderer.RenderPreviewAsync(preview, _previewCancellation.Token);
            PreviewImage.Source = ImageItemViewModel.ToBitmap(imageBytes);
            PreviewMessage.Visibility = Visibility.Collapsed;
            PreviewStatus.Text = "Live preview";
        }
        catch (OperationCanceledException)
        {
        }
        catch (TagAssetMissingException ex)
        {
            // The exception's slot picks the label, so a missing secondary asset reads "Logo 2"
            // and anything else reads "Logo 1".
            var slot = ex.Slot == TagLogoSlot.Secondary ? "Logo 2" : "Logo 1";
            PreviewMessage.Text = $"{slot} asset is missing. Choose a logo or remove the asset.";
            PreviewMessage.Visibility = Visibility.Visible;
            PreviewStatus.Text = $"Missing {slot}";
        }
        catch
        {
            PreviewMessage.Text = "Preview could not be rendered. Check the selected values.";
            PreviewMessage.Visibility = Visibility.Visible;
            PreviewStatus.Text = "Preview unavailable";
        }
    }

    /// <summary>
    /// Picks a PNG or JPEG. On confirmation it records the path as pending and also sets it on
    /// `_preset` straight away, so the next preview uses the new file before saving.
    /// </summary>
    private void BrowseLogo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Logo images|*.png;*.jpg;*.jpeg",
            Title = "Choose primary tag logo"
        };
        if (dialog.ShowDialog(this) == true)
        {
            _pendingLogoPath = dialog.FileName;
            _preset.LogoPath = dialog.FileName;
            // Only the file name part is stored here; the full path stays in `LogoPath`.
            _preset.LogoFileName = System.IO.Path.GetFileName(dialog.FileName);
            LogoPathBox.Text = dialog.FileName;
            // Changing `LogoPathBox.Text` here is not relied on to trigger a refresh, so the
            // preview is scheduled directly.
            _previewTimer.Stop();
            _previewTimer.Start();
        }
    }

    /// <summary>
    /// Clears the pending path along with the preset fields; otherwise `SyncPreset` would restore
    /// the old pending path on the next refresh.
    /// </summary>
    private void RemoveLogo_Click(object sender, RoutedEventArgs e)
    {
        _pendingLogoPath = null;
        _preset.LogoFileName = null;
        _preset.LogoPath = null;
        LogoPathBox.Text = "No logo selected";
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    /// <summary>
    /// Mirrors `BrowseLogo_Click` for the second logo slot.
    /// </summary>
    private void BrowseSecondaryLogo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Logo images|*.png;*.jpg;*.jpeg",
            Title = "Choose optional second tag logo"
        };
        if (dialog.ShowDialog(this) == true)
        {
            _pendingSecondaryLogoPath = dialog.FileName;
            _preset.SecondaryLogoPath = dialog.FileName;
            _preset.SecondaryLogoFileName = System.IO.Path.GetFileName(dialog.FileName);
            SecondaryLogoPathBox.Text = dialog.FileName;
            _previewTimer.Stop();
            _previewTimer.Start();
        }
    }

    /// <summary>
    /// Mirrors `RemoveLogo_Click` for the second logo slot.
    /// </summary>
    private void RemoveSecondaryLogo_Click(object sender, RoutedEventArgs e)
    {
        _pendingSecondaryLogoPath = null;
        _preset.SecondaryLogoFileName = null;
        _preset.SecondaryLogoPath = null;
        SecondaryLogoPathBox.Text = "No second logo selected";
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    private void ChooseBorderColor_Click(object sender, RoutedEventArgs e) => ChooseColor(BorderColorBox);
    private void ChooseBorderAccentColor_Click(object sender, RoutedEventArgs e) => ChooseColor(BorderAccentColorBox);
    private void ChooseBorderTextColor_Click(object sender, RoutedEventArgs e) => ChooseColor(BorderTextColorBox);
    private void ChooseTextColor_Click(object sender, RoutedEventArgs e) => ChooseColor(TextColorBox);
    private void ChooseDividerColor_Click(object sender, RoutedEventArgs e) => ChooseColor(DividerColorBox);

    /// <summary>
    /// The picker opens seeded with the box's current text. Writing the chosen color into
    /// `target.Text` raises `TextChanged`, which repaints the chip installed by
    /// `InstallColorSwatch`.
    /// </summary>
    private void ChooseColor(TextBox target)
    {
        var dialog = new TagColorPickerWindow(target.Text) { Owner = this };
        if (dialog.ShowDialog() == true)
            target.Text = dialog.SelectedColor;
    }

    /// <summary>
    /// Requires the box's parent to be a `Grid`; the cast throws otherwise. It collapses every
    /// child of that grid, the box included, and adds a button spanning two columns. The hidden box
    /// stays in the tree, so `SyncPreset` still reads its `Text`.
    /// </summary>
    private void InstallColorSwatch(TextBox box)
    {
        var grid = (Grid)box.Parent;
        foreach (UIElement child in grid.Children)
            child.Visibility = Visibility.Collapsed;

        var chip = new Border
        {
            Width = 28,
            Height = 20,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 10, 0)
        };
        chip.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        void UpdateChip()
        {
            // Text the converter can't parse shows a white chip, the same color `NormalizeColor`
            // falls back to for a wrong length.
            try { chip.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(box.Text)); }
            catch { chip.Background = Brushes.White; }
        }
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(chip);
        content.Children.Add(new TextBlock { Text = "Choose color", VerticalAlignment = VerticalAlignment.Center });
        var pickerButton = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 6, 10, 6)
        };
        Grid.SetColumnSpan(pickerButton, 2);
        pickerButton.Click += (_, _) => ChooseColor(box);
        box.TextChanged += (_, _) => UpdateChip();
        grid.Children.Add(pickerButton);
        UpdateChip();
    }

    /// <summary>
    /// Sync runs first so the name checks and the save use the current control values.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        SyncPreset();
        if (string.IsNullOrWhiteSpace(_preset.Name))
        {
            MessageBox.Show(this, "Enter a preset name.", "Tag name", MessageBoxButton.OK, MessageBoxImage.Information);
            NameBox.Focus();
            return;
        }

        // A name clashes only with a different preset Id, compared ignoring case under the current
        // culture, so renaming "Promo" to "promo" on the same preset is allowed.
        if (_service.LoadAll().Any(p => p.Id != _preset.Id && p.Name.Equals(_preset.Name, StringComparison.CurrentCultureIgnoreCase)))
        {
            MessageBox.Show(this, "A tag preset with this name already exists.", "Tag name", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Setting `DialogResult` closes the window and returns true to the caller of
            // `ShowDialog`. Only the two exception types listed are caught and shown; the window
            // then stays open.
            await _service.SaveAsync(_preset, _pendingLogoPath, _pendingSecondaryLogoPath, CancellationToken.None);
            DialogResult = true;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException)
        {
            MessageBox.Show(this, ex.Message, "Unable to save tag", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops a pending debounce tick, which would otherwise use the disposed source, and cancels
        // a render that may still be running after the window has closed.
        _previewTimer.Stop();
        _previewCancellation?.Cancel();
        _previewCancellation?.Dispose();
        base.OnClosed(e);
    }

    private static double Read(TextBox box, double fallback, double min, double max)
    {
        // Parsing uses the current culture. NaN or infinity also takes the fallback. Otherwise the
        // value is clamped, so "-3" with a range of 0 to 30 gives 0.
        if (!double.TryParse(box.Text, out var value) || !double.IsFinite(value)) return fallback;
        return Math.Clamp(value, min, max);
    }

    /// <summary>
    /// 18 shows as "18", 2.5 as "2.5", and 3.456 rounds to "3.46".
    /// </summary>
    private static string Number(double value) => value.ToString("0.##");

    /// <summary>
    /// Trims the text and adds a missing '#', then checks only the length. "ff0000" becomes
    /// "#ff0000", "#80FF0000" is kept, and "#abc" becomes "#FFFFFF".
    /// </summary>
    private static string NormalizeColor(string value)
    {
        value = value.Trim();
        if (!value.StartsWith('#')) value = "#" + value;
        return value.Length is 7 or 9 ? value : "#FFFFFF";
    }
}
