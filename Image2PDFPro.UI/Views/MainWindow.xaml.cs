/*
 * Code-behind for the main window, which installs the view model's request delegates so that the
 * view model can ask for dialogs, file pickers and message boxes and this window answers them. A
 * dispatcher timer drives periodic license checks, and each tick that passes them also runs the
 * unattended update check. Loaded restores the last project and runs one update check. Outside
 * test mode it may then show a trial reminder, and only after all of that does it start the timer.
 * A sandbox test session, when present, replaces server license checks with its own expiry and
 * sets the title. Dialogs that can change the license stop the timer while they are open, and
 * closing the window cancels pending update fetches and saves the session.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using Image2PDFPro.Core.Licensing;
using Image2PDFPro.Core.Models;
using Image2PDFPro.Core.Services;
using Image2PDFPro.UI.ViewModels;
using Microsoft.Win32;
using DragEventArgs = System.Windows.DragEventArgs;
using DataFormats = System.Windows.DataFormats;

namespace Image2PDFPro.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set for the length of one update check so that a manual click and a timer-driven check
    /// cannot overlap.
    /// </summary>
    private bool _updateBusy;
    /// <summary>
    /// Cancelled when the window closes so that an in-flight fetch stops; the filtered catch below
    /// then swallows that cancellation without a message.
    /// </summary>
    private readonly CancellationTokenSource _updateLifetime = new();
    /// <summary>
    /// Button handler; a manual check also reports the up-to-date and failure results that the
    /// unattended check keeps quiet.
    /// </summary>
    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
        => await CheckUpdatesAsync(manual: true);

    private async Task CheckUpdatesAsync(bool manual)
    {
        // Skips the check while another check or a view-model job is running, or when the window
        // is disabled or hidden; `!manual && !IsActive` binds as one term, so only an automatic
        // check also needs the window to be active.
        if (_updateBusy || _viewModel.IsBusy || !IsEnabled || !IsVisible || !manual && !IsActive) return;

        var state = AppUpdateService.Load();
        // Automatic checks follow the saved schedule, while a manual click bypasses IsDue.
        if (!manual && !AppUpdateService.IsDue(state, DateTimeOffset.UtcNow))
            return;

        _updateBusy = true;
        UpdateButton.IsEnabled = false;
        // The attempt time is persisted before the network call, so it is recorded even when the
        // fetch then fails.
        state.Attempt = DateTimeOffset.UtcNow;
        AppUpdateService.Save(state);
        try
        {
            var latest = await AppUpdateService.FetchAsync(_updateLifetime.Token);
            var current = typeof(App).Assembly.GetName().Version
                ?? new Version(0, 0, 0, 0);
            // Success is saved only after the fetch has returned a version.
            state.Success = DateTimeOffset.UtcNow;
            AppUpdateService.Save(state);
            // Conditions may have changed during the await, so they are checked again before any
            // dialog appears.
            if (!IsVisible || !IsEnabled || _viewModel.IsBusy || !manual && !IsActive) return;
            if (latest > current)
            {
                // An automatic check prompts once per release: if the stored Notified string
                // already equals this version it stays quiet, while a manual check prompts again.
                if (!manual && state.Notified == latest.ToString()) return;
                // Notified is saved before the box is shown, so declining still suppresses later
                // automatic prompts for this version.
                state.Notified = latest.ToString();
                AppUpdateService.Save(state);
                var message = $"Upscale X {AppUpdateService.DisplayVersion(latest)} is available.\n"
                    + $"Installed: {AppUpdateService.DisplayVersion(current)}\n\n"
                    + "Open the official download page? Save your work and close the app before installing. "
                    + "Nothing will be downloaded or installed automatically.";
                // The default button is No, so pressing Enter does not open the browser.
                if (MessageBox.Show(this, message, "Update available",
                        MessageBoxButton.YesNo, MessageBoxImage.Information,
                        MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    // UseShellExecute passes the address to the system's default handler; this
                    // code only opens the page.
                    Process.Start(new ProcessStartInfo("https://downloads.example/upscalex#download")
                    {
                        UseShellExecute = true
                    });
                }
            }
            else if (manual)
            {
                // No newer release exists here (latest <= current), and the message tells a local
                // build that is ahead of the public one apart from an exact match.
                MessageBox.Show(this,
                    $"Installed: {AppUpdateService.DisplayVersion(current)}\n"
                    + $"Latest public release: {AppUpdateService.DisplayVersion(latest)}\n\n"
                    + (current > latest
                        ? "Your build is newer than the public release. No downgrade is offered."
                        : "You are up to date."),
                    "Upscale X updates", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (OperationCanceledException) when (_updateLifetime.IsCancellationRequested) { }
        catch
        {
            // Any other failure, including a cancellation not caused by closing, is shown only for
            // a visible manual check; automatic checks fail silently.
            if (manual && IsVisible)
            {
                MessageBox.Show(this,
                    "Could not check for updates. Check your internet connection and try again. "
                    + "Your installed app and license are unchanged.",
                    "Upscale X updates", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        finally
        {
            // Reset in finally so that the guard and the button recover on every path, including
            // the early returns inside try.
            _updateBusy = false;
            UpdateButton.IsEnabled = true;
        }
    }
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Shared by the timer, the export gate and the settings, subscription and activation dialogs;
    /// disposed on close.
    /// </summary>
    private readonly LicenseActivationService _licenseActivation;
    /// <summary>
    /// Periodic license check, stopped while license-affecting dialogs are open.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _licenseTimer;
    /// <summary>
    /// Recorded on mouse down so that MouseMove can start a reorder drag of this item once the
    /// pointer passes the system threshold.
    /// </summary>
    private Point _dragStart;
    private ImageItemViewModel? _draggedItem;
    /// <summary>
    /// Keeps ticks from overlapping, since an async tick may still be awaiting when the next one
    /// fires.
    /// </summary>
    private bool _licenseCheckBusy;
    /// <summary>
    /// Builds the view model, applies the saved theme, creates the licensing service and timer, and
    /// installs the delegates through which the view model requests UI.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _viewModel = new MainViewModel();
        DataContext = _viewModel;
        // The title shows the sandbox tier, email and paid-until date; RefreshSessionDisplay
        // builds the same text.
        var session = TestPlanSession.Current;
        if (session is not null)
            Title = $"TEST MODE — {session.Tier.ToUpperInvariant()} — {session.Email} — paid until {session.PaidUntil.LocalDateTime:d} (sandbox session: 1 hour)";
        App.ApplyTheme(_viewModel.Settings.Theme);
        _licenseActivation = new LicenseActivationService(App.LoadLicensingOptions());
        // Under the paid offline policy the license is checked every minute, otherwise hourly.
        _licenseTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = _licenseActivation.UsesPaidOfflinePolicy
                ? TimeSpan.FromMinutes(1)
                : TimeSpan.FromHours(1)
        };
        _licenseTimer.Tick += LicenseTimer_Tick;
        _viewModel.RequestAddImages = AddImagesAsync;
        _viewModel.RequestAddFolder = AddFolderAsync;
        _viewModel.RequestOutputDestination = ChooseOutputDestination;
        _viewModel.RequestPreview = item => new PreviewWindow(item) { Owner = this }.ShowDialog();
        _viewModel.RequestSettings = OpenSettings;
        _viewModel.RequestManageTags = OpenTags;
        // Export gate: a sandbox session decides by its Active flag, and without the paid offline
        // policy export is allowed. Otherwise a fresh startup check runs, and a denial opens the
        // activation flow before false is returned, so this export is refused even if activation
        // then succeeds.
        _viewModel.VerifyExportAccess = async () =>
        {
            var sandbox = TestPlanSession.Current;
            if (sandbox is not null)
                return sandbox.Active;
            if (!_licenseActivation.UsesPaidOfflinePolicy)
                return true;
            var decision = await _licenseActivation.CheckStartupAsync();
            if (!decision.IsAllowed)
                RequireLicense(decision);
            return decision.IsAllowed;
        };
        _viewModel.RequestResolveMissingTagAsset = ResolveMissingTagAssetAsync;
        // Informational box owned by this window, used for all plain messages from the view model.
        _viewModel.RequestMessage = (message, title) => MessageBox.Show(this, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        _viewModel.RequestExistingFileChoice = AskExistingFile;
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
        // The skip prompt is marshalled to the UI thread with Dispatcher.InvokeAsync, so the
        // caller can await the yes/no answer as a Task<bool> from any thread.
        _viewModel.RequestSkipFailure = failure => Dispatcher.InvokeAsync(() =>
            MessageBox.Show(this, failure.UserMessage + "\n\nSkip this image and continue?",
            "Unable to process image", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes).Task;
    }

    /// <summary>
    /// Multi-select picker filtered to supported image types; cancelling adds nothing.
    /// </summary>
    private async Task AddImagesAsync()
    {
        var dialog = new OpenFileDialog
        {
            Filter = SupportedImages.FileDialogFilter,
            Multiselect = true,
            Title = "Add images"
        };
        if (dialog.ShowDialog(this) == true)
            await _viewModel.AddFilesAsync(dialog.FileNames);
    }

    private async Task AddFolderAsync()
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose a folder containing images",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };
        // Cancelling the folder picker adds nothing.
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        // Any exception from enumerating or adding is reported with one generic message.
        try
        {
            await _viewModel.AddFilesAsync(SupportedImages.EnumerateFolder(
                dialog.SelectedPath, _viewModel.Settings.IncludeSubfolders));
        }
        catch (Exception)
        {
            MessageBox.Show(this, "The folder could not be read. Check its permissions and try again.",
                "Add folder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns null when the destination dialog is cancelled; the dialog starts from the default
    /// output folder and the suggested name.
    /// </summary>
    private OutputDestination? ChooseOutputDestination(string suggestedName)
    {
        var dialog = new OutputDestinationWindow(_viewModel.Settings.DefaultOutputFolder, suggestedName) { Owner = this };
        if (dialog.ShowDialog() != true) return null;
        return new OutputDestination(dialog.OutputFolder, dialog.OutputBaseName);
    }

    private ExistingFileChoice AskExistingFile(string path)
    {
        var result = MessageBox.Show(this, $"{Path.GetFileName(path)} already exists.\n\nYes — Replace\nNo — Create a new name\nCancel — Go back",
            "File already exists", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Yes maps to Replace and No to CreateNew, while Cancel or closing the box maps to Cancel.
        return result switch { MessageBoxResult.Yes => ExistingFileChoice.Replace, MessageBoxResult.No => ExistingFileChoice.CreateNew, _ => ExistingFileChoice.Cancel };
    }

    private void OpenTags()
    {
        new TagPresetsWindow(_viewModel.TagStore) { Owner = this }.ShowDialog();
        // Presets are reloaded whatever the dialog result, since the dialog was given the shared
        // TagStore.
        _viewModel.ReloadTagPresets();
    }

    /// <summary>
    /// Returns true only when the missing logo was removed or replaced and the presets were
    /// reloaded. Cancelling either dialog, or any store failure, returns false.
    /// </summary>
    private async Task<bool> ResolveMissingTagAssetAsync(TagPreset preset, TagLogoSlot slot)
    {
        var dialog = new MissingTagAssetWindow(preset.Name, slot) { Owner = this };
        if (dialog.ShowDialog() != true)
            return false;

        try
        {
            if (dialog.Choice == MissingTagAssetChoice.RemoveAsset)
            {
                // The slot chooses which logo is removed: Primary removes Logo 1, and anything
                // else removes Logo 2.
                if (slot == TagLogoSlot.Primary)
                    await _viewModel.TagStore.RemoveLogoAsync(preset);
                else
                    await _viewModel.TagStore.RemoveSecondaryLogoAsync(preset);
            }
            else
            {
                var picker = new OpenFileDialog
                {
                    Filter = "Logo images|*.png;*.jpg;*.jpeg",
                    Title = slot == TagLogoSlot.Secondary ? "Locate Logo 2" : "Locate Logo 1"
                };
                if (picker.ShowDialog(this) != true)
                    return false;
                if (slot == TagLogoSlot.Primary)
                    await _viewModel.TagStore.SaveAsync(preset, picker.FileName);
                else
                    await _viewModel.TagStore.SaveAsync(preset, sourceLogoPath: null, sourceSecondaryLogoPath: picker.FileName);
            }
            _viewModel.ReloadTagPresets();
            return true;
        }
        catch (Exception)
        {
            MessageBox.Show(this, "The tag asset could not be updated.", "Tag asset", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Opens the premium subscription window, but does nothing while busy, when the upgrade is
    /// hidden, or when the profile has no email. The timer is paused while the window is open, and
    /// finally refreshes the title and plan and restarts the timer.
    /// </summary>
    private void UpgradePremium_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsBusy || !_viewModel.ShowPremiumUpgrade)
            return;
        var profile = new LicenseProfileService().Load(TestPlanSession.Current);
        if (string.IsNullOrWhiteSpace(profile.Email))
            return;
        _licenseTimer.Stop();
        try
        {
            new SubscriptionWindow(
                profile.Email,
                _licenseActivation.Device.DeviceId,
                preferredPlan: "premium") { Owner = this }.ShowDialog();
        }
        finally
        {
            RefreshSessionDisplay();
            _licenseTimer.Start();
        }
    }

    /// <summary>
    /// Settings are saved only when the window returns true. A denial recorded by the window goes
    /// to RequireLicense, which handles the timer itself; otherwise the timer resumes.
    /// </summary>
    private void OpenSettings()
    {
        _licenseTimer.Stop();
        var window = new SettingsWindow(_viewModel.Settings, _licenseActivation)
        {
            Owner = this
        };
        if (window.ShowDialog() == true)
            _viewModel.SaveSettings();
        // Licensing can safely sign a paid user out while Settings is open.
        RefreshSessionDisplay();
        if (window.LastLicenseDecision is { IsAllowed: false } decision)
            RequireLicense(decision);
        else
            _licenseTimer.Start();
    }

    // Identity/session state changed while the window was open (plan or sign-out).
    internal void RefreshSessionDisplay()
    {
        // Without a sandbox session the title goes back to the fixed product title.
        var session = TestPlanSession.Current;
        if (session is not null)
            Title = $"TEST MODE — {session.Tier.ToUpperInvariant()} — {session.Email} — paid until {session.PaidUntil.LocalDateTime:d} (sandbox session: 1 hour)";
        else
            Title = "Upscale X — Example Works";
        // Re-evaluate plan entitlements so they are correct immediately, without a restart.
        _viewModel.RefreshPlanOptions();
    }

    /// <summary>
    /// The license timer starts only after the project restore, the update check and any trial
    /// reminder, so no tick fires during these steps.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.RestoreLastProjectAsync();
        await CheckUpdatesAsync(manual: false);
        if (TestPlanSession.Current is not null)
        {
            _licenseTimer.Start();
            return;
        }

        // DaysRemaining gives null when no reminder is due; a value shows the reminder, and a
        // renewal request opens the account subscription flow.
        var trialReminder = TrialReminderPolicy.DaysRemaining(
            new LicenseCacheService().Load(), DateTimeOffset.UtcNow);
        if (trialReminder is { } daysRemaining)
        {
            var reminder = new TrialReminderWindow(daysRemaining, false) { Owner = this };
            reminder.ShowDialog();
            if (reminder.RenewRequested)
                await SubscriptionWindow.OpenForAccountAsync(this, _licenseActivation);
        }
        _licenseTimer.Start();
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancels pending update work and stops the timer before saving, so no check starts during
        // shutdown.
        _updateLifetime.Cancel();
        _licenseTimer.Stop();
        _viewModel.SaveSession();
        _licenseActivation.Dispose();
        TestPlanSession.Clear();
    }

    /// <summary>
    /// Ticks are skipped while a previous tick is still running.
    /// </summary>
    private async void LicenseTimer_Tick(object? sender, EventArgs e)
    {
        if (_licenseCheckBusy)
            return;

        // In test mode no server check runs; an expired sandbox session shows a message and closes
        // the window.
        if (TestPlanSession.Current is { } session)
        {
            if (!session.Active)
            {
                MessageBox.Show(this, "Test session ended. Reopen and verify your subscription again.", "TEST MODE");
                Close();
            }
            return;
        }

        _licenseCheckBusy = true;
        try
        {
            // A denial opens the activation flow and ends this tick.
            var decision = await _licenseActivation.CheckStartupAsync();
            if (!decision.IsAllowed)
            {
                RequireLicense(decision);
                return;
            }

            // A saved paid licence is verified online when its policy says the check is due; an
            // unreachable server is ignored, as the saved licence runs on to its deadline.
            if (new LicenseCacheService().Load() is { } saved && PaidOfflinePolicy.Applies(saved) &&
                PaidOfflinePolicy.CheckDue(saved, DateTimeOffset.UtcNow))
            {
                // A network error or timeout leaves decision as the allowed startup result, so the
                // saved licence keeps working until its deadline.
                try { decision = await _licenseActivation.RefreshAsync(); }
                catch (HttpRequestException) { }
                catch (TaskCanceledException) { }
                if (!decision.IsAllowed)
                {
                    RequireLicense(decision);
                    return;
                }
            }

            // Runs only after the license checks pass; IsDue still limits how often it fetches.
            await CheckUpdatesAsync(manual: false);
        }
        finally
        {
            _licenseCheckBusy = false;
        }
    }

    /// <summary>
    /// Stops the timer and shows activation. Success refreshes the title and plan and resumes the
    /// timer; otherwise the decision's message is shown and the window closes.
    /// </summary>
    private void RequireLicense(LicenseDecision decision)
    {
        _licenseTimer.Stop();
        var activation = new ActivationWindow(_licenseActivation, false, false)
        {
            Owner = this
        };
        if (activation.ShowDialog() == true)
        {
            RefreshSessionDisplay();
            _licenseTimer.Start();
            return;
        }

        MessageBox.Show(this, decision.Message,
            "Upscale X Licensing", MessageBoxButton.OK, MessageBoxImage.Warning);
        Close();
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Any file drop is accepted as a copy; other data shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Dropped folders are expanded by the same enumeration as Add folder, honouring
    /// IncludeSubfolders, and other paths are added as given.
    /// </summary>
    private async void Window_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        e.Handled = true;
        // The null-forgiving cast relies on the FileDrop check just above.
        var dropped = (string[])e.Data.GetData(DataFormats.FileDrop)!;
        var files = new List<string>();
        try
        {
            foreach (var item in dropped)
            {
                if (Directory.Exists(item))
                    files.AddRange(SupportedImages.EnumerateFolder(
                        item, _viewModel.Settings.IncludeSubfolders));
                else
                    files.Add(item);
            }
        }
        catch (Exception)
        {
            // An unreadable folder is reported as Add folder reports it, and nothing is added.
            MessageBox.Show(this, "The folder could not be read. Check its permissions and try again.",
                "Add folder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        await _viewModel.AddFilesAsync(files);
    }

    private void ImageList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(null);
        // Finds the item under the cursor by walking up from the clicked element; a click outside
        // any item leaves null, which blocks the drag.
        _draggedItem = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext as ImageItemViewModel;
    }

    private void ImageList_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _draggedItem is null) return;
        var position = e.GetPosition(null);
        // The drag starts only after the pointer moves past the system minimum on either axis, so
        // a plain click does not start one.
        if (Math.Abs(position.X - _dragStart.X) > SystemParameters.MinimumHorizontalDragDistance ||
            Math.Abs(position.Y - _dragStart.Y) > SystemParameters.MinimumVerticalDragDistance)
        {
            DragDrop.DoDragDrop(ImageList, _draggedItem, DragDropEffects.Move);
        }
    }

    private void ImageList_DragOver(object sender, DragEventArgs e)
    {
        // Only a dragged list item moves here; file drops bubble on to the window handler.
        if (!e.Data.GetDataPresent(typeof(ImageItemViewModel))) return;
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void ImageList_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(ImageItemViewModel)) is not ImageItemViewModel source) return;
        e.Handled = true;
        // A drop that lands outside any list item finds no target, and nothing is reordered.
        var target = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext as ImageItemViewModel;
        if (target is not null) _viewModel.Reorder(source, target);
    }

    private void Thumbnail_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicking a thumbnail runs the same preview command as elsewhere.
        if ((sender as FrameworkElement)?.DataContext is ImageItemViewModel item)
            _viewModel.PreviewCommand.Execute(item);
    }

    /// <summary>
    /// The nearest T at or above the element, walking the visual tree; null when there is none.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        // Stops at the first T or at the root, and the starting element itself can match.
        while (current is not null and not T)
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        return current as T;
    }
}
