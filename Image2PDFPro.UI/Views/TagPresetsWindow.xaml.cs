using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Image2PDFPro.Core.Models;
using Image2PDFPro.Core.Tags;
using Microsoft.Win32;

namespace Image2PDFPro.UI.Views;

public partial class TagPresetsWindow : Window
{
    /// <summary>
    /// The same .zip filter serves both import and export, so both dialogs offer the same file
    /// type.
    /// </summary>
    private const string PackageFilter = "Tag packages|*.zip|All files|*.*";
    private readonly TagPresetService _store;

    public TagPresetsWindow(TagPresetService store)
    {
        InitializeComponent();
        _store = store;
        Reload();
    }

    /// <summary>
    /// Presets show by name, as TagPreset.ToString returns it; the selection is kept by Id.
    /// </summary>
    private void Reload(string? selectId = null)
    {
        var presets = _store.LoadAll();
        PresetList.ItemsSource = presets;
        foreach (var preset in presets)
        {
            if (preset.Id == selectId)
                PresetList.SelectedItem = preset;
        }
    }

    /// <summary>
    /// Shows a message and gives null when nothing is selected, so each action needs only one early
    /// return.
    /// </summary>
    private TagPreset? Selected()
    {
        if (PresetList.SelectedItem is TagPreset preset) return preset;
        MessageBox.Show(this, "Select a tag preset first.", "Tag presets", MessageBoxButton.OK, MessageBoxImage.Information);
        return null;
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        var preset = new TagPreset();
        // The list reloads only when the editor closes with true; it then selects the new preset
        // by the Id it was created with.
        if (new TagEditorWindow(_store, preset) { Owner = this }.ShowDialog() == true)
            Reload(preset.Id);
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } preset) return;
        // The editor works on a copy, so a cancelled edit leaves the listed preset unchanged.
        var copy = preset.Clone();
        if (new TagEditorWindow(_store, copy) { Owner = this }.ShowDialog() == true)
            Reload(copy.Id);
    }

    private async void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } preset) return;
        // The duplicate is selected by the Id that the store returns, not by the source preset's
        // Id.
        await RunAsync("Unable to duplicate tag", async () => Reload((await _store.DuplicateAsync(preset)).Id));
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } preset) return;
        // No is the default button, so pressing Enter does not delete.
        if (MessageBox.Show(this, $"Delete the tag preset \"{preset.Name}\"? This cannot be undone.", "Delete tag",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        await RunAsync("Unable to delete tag", async () =>
        {
            await _store.DeleteAsync(preset);
            // Reloading without an Id leaves nothing selected, because the deleted preset is gone.
            Reload();
        });
    }

    private async void RemoveMissingLogo_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } preset) return;
        // A slot counts as missing when the preset names a logo whose file no longer exists.
        var primaryMissing = !string.IsNullOrWhiteSpace(preset.LogoFileName) && !File.Exists(preset.LogoPath);
        var secondaryMissing = !string.IsNullOrWhiteSpace(preset.SecondaryLogoFileName) && !File.Exists(preset.SecondaryLogoPath);
        if (!primaryMissing && !secondaryMissing)
        {
            MessageBox.Show(this, $"No logo of \"{preset.Name}\" is missing.", "Tag presets", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await RunAsync("Unable to update tag", async () =>
        {
            // Only a missing slot is cleared, so a logo whose file still exists stays.
            if (primaryMissing) await _store.RemoveLogoAsync(preset);
            if (secondaryMissing) await _store.RemoveSecondaryLogoAsync(preset);
            Reload(preset.Id);
        });
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = PackageFilter, Title = "Import tag package" };
        if (dialog.ShowDialog(this) != true) return;
        await RunAsync("Unable to import tags", async () =>
        {
            var result = await _store.ImportAsync(dialog.FileName);
            // The list reloads before the summary opens, so the imported presets are already
            // listed behind it.
            Reload();
            MessageBox.Show(this,
                $"Imported: {result.ImportedCount}\nUpdated: {result.UpdatedCount}\nRenamed to avoid a name clash: {result.RenamedCount}",
                "Tag package imported", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = PackageFilter, Title = "Export all tag presets", FileName = "Tag presets.zip" };
        if (dialog.ShowDialog(this) != true) return;
        await RunAsync("Unable to export tags", async () =>
        {
            var count = await _store.ExportAllAsync(dialog.FileName);
            // Only a count of exactly 1 takes "preset"; 0 gives "0 tag presets exported."
            MessageBox.Show(this, $"{count} tag {(count == 1 ? "preset" : "presets")} exported.",
                "Tag package exported", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Shows a failed store call as a message instead of letting it escape an async void handler;
    /// the window is disabled meanwhile so a second action cannot overlap it.
    /// </summary>
    private async Task RunAsync(string title, Func<Task> action)
    {
        // The finally block re-enables the window even when the action throws.
        IsEnabled = false;
        try
        {
            await action();
        }
        catch (TagAssetMissingException ex)
        {
            // Any slot other than Secondary is reported as Logo 1.
            var slot = ex.Slot == TagLogoSlot.Secondary ? "Logo 2" : "Logo 1";
            MessageBox.Show(this, $"{slot} of \"{ex.Preset.Name}\" cannot be found. Edit the preset or use Remove missing logo, then try again.",
                title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsEnabled = true;
        }
    }
}
