using System;
using System.Windows;
using Image2PDFPro.Core.Licensing;
using Image2PDFPro.Core.Models;

namespace Image2PDFPro.UI.Views;

public partial class SettingsWindow : Window
{
    private readonly AppSettings _settings;
    private readonly LicenseActivationService _licensing;

    public SettingsWindow(AppSettings settings, LicenseActivationService licensing)
    {
        InitializeComponent();
        _settings = settings;
        _licensing = licensing;
        // The controls hold the edits; settings are written only by Save, so Cancel changes
        // nothing.
        OutputFolderBox.Text = settings.DefaultOutputFolder;
        RememberFolderCheck.IsChecked = settings.RememberLastOutputFolder;
        SubfoldersCheck.IsChecked = settings.IncludeSubfolders;
        EmptyProjectCheck.IsChecked = settings.StartWithEmptyProject;
        ConfirmOverwriteCheck.IsChecked = settings.ConfirmBeforeOverwriting;
        // Each box holds boxed values of its enum, so Save casts SelectedItem straight back to
        // that type.
        QualityBox.ItemsSource = Enum.GetValues<ImageQuality>();
        QualityBox.SelectedItem = settings.DefaultQuality;
        PageSizeBox.ItemsSource = Enum.GetValues<PageSizeMode>();
        PageSizeBox.SelectedItem = settings.DefaultPageSize;
        MarginsBox.ItemsSource = Enum.GetValues<MarginMode>();
        MarginsBox.SelectedItem = settings.DefaultMargins;
        PlacementBox.ItemsSource = Enum.GetValues<ImagePlacement>();
        PlacementBox.SelectedItem = settings.DefaultPlacement;
        ThemeBox.ItemsSource = Enum.GetValues<AppTheme>();
        ThemeBox.SelectedItem = settings.Theme;
        MemoryCheck.IsChecked = settings.MemoryOptimization;
        TempFolderBox.Text = settings.TemporaryFilesLocation;
        // Consent lives in the telemetry's own file, not in AppSettings; without telemetry there is
        // nothing to consent to.
        UsageStatisticsCheck.IsChecked = App.Telemetry?.Enabled == true;
        UsageStatisticsCheck.IsEnabled = App.Telemetry is not null;
        ShowAccount();
    }

    /// <summary>
    /// Set only by Log out; the main window asks for a licence again when it is not allowed.
    /// </summary>
    public LicenseDecision? LastLicenseDecision { get; private set; }

    private void ShowAccount()
    {
        // The profile is read again on every call, with the current test plan, so the text follows
        // purchases and logins made in other windows.
        var profile = new LicenseProfileService().Load(TestPlanSession.Current);
        // A missing date shows a dash. A present one is shown in local time in the short date and
        // time format.
        static string Date(DateTimeOffset? value) => value?.ToLocalTime().ToString("g") ?? "—";
        // The tier is added in parentheses only when it has text.
        var plan = string.IsNullOrWhiteSpace(profile.PlanTier) ? profile.LicenseType : $"{profile.LicenseType} ({profile.PlanTier})";
        AccountText.Text =
            $"Name: {profile.CustomerName ?? "—"}\n" +
            $"Email: {profile.Email ?? "—"}\n" +
            $"Device: {profile.DeviceName} ({profile.DeviceId})\n" +
            $"Status: {profile.Status ?? "—"}\n" +
            $"Plan: {plan ?? "—"}\n" +
            $"Activated: {Date(profile.ActivatedUtc)}\n" +
            $"Expires: {Date(profile.ExpiresUtc)}\n" +
            $"Last verified: {Date(profile.LastVerifiedUtc)}";
    }

    private void BrowseOutputFolder_Click(object sender, RoutedEventArgs e) => BrowseFolder(OutputFolderBox, "Choose the default output folder");

    private void BrowseTempFolder_Click(object sender, RoutedEventArgs e) => BrowseFolder(TempFolderBox, "Choose the folder for temporary files");

    private static void BrowseFolder(System.Windows.Controls.TextBox target, string description)
    {
        // The Windows Forms folder browser is used as WPF has no folder picker.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = description,
            UseDescriptionForTitle = true,
            SelectedPath = target.Text
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            target.Text = dialog.SelectedPath;
    }

    private async void Subscription_Click(object sender, RoutedEventArgs e)
    {
        // The button is off while the subscription flow runs, so it cannot be opened twice.
        SubscriptionButton.IsEnabled = false;
        try
        {
            await SubscriptionWindow.OpenForAccountAsync(this, _licensing);
        }
        finally
        {
            // A purchase or a new login changes the plan and dates shown.
            SubscriptionButton.IsEnabled = true;
            ShowAccount();
        }
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        // No is the default button, so pressing Enter does not log out.
        if (MessageBox.Show(this, "Log out of this PC? You will need to log in again to keep using Upscale X.", "Log out",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // The button is not enabled again because the window closes after logout.
        LogoutButton.IsEnabled = false;
        // Logout always succeeds locally; the saved sign-in sessions and any test plan go with it,
        // as when the activation window changes email.
        LastLicenseDecision = await _licensing.LogoutAsync();
        GoogleBrowserSignIn.ClearSession();
        TestPlanSession.Clear();
        Close();
    }

    /// <summary>
    /// Writes into the AppSettings object passed in. This method writes no file itself.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        _settings.DefaultOutputFolder = OutputFolderBox.Text.Trim();
        _settings.RememberLastOutputFolder = RememberFolderCheck.IsChecked == true;
        _settings.IncludeSubfolders = SubfoldersCheck.IsChecked == true;
        _settings.StartWithEmptyProject = EmptyProjectCheck.IsChecked == true;
        _settings.ConfirmBeforeOverwriting = ConfirmOverwriteCheck.IsChecked == true;
        _settings.DefaultQuality = (ImageQuality)QualityBox.SelectedItem;
        _settings.DefaultPageSize = (PageSizeMode)PageSizeBox.SelectedItem;
        _settings.DefaultMargins = (MarginMode)MarginsBox.SelectedItem;
        _settings.DefaultPlacement = (ImagePlacement)PlacementBox.SelectedItem;
        _settings.Theme = (AppTheme)ThemeBox.SelectedItem;
        _settings.MemoryOptimization = MemoryCheck.IsChecked == true;
        _settings.TemporaryFilesLocation = TempFolderBox.Text.Trim();
        // Consent is sent only when the box differs from the current state, so an unchanged box
        // makes no telemetry call.
        if (App.Telemetry is { } telemetry && telemetry.Enabled != (UsageStatisticsCheck.IsChecked == true))
            await telemetry.SetConsentAsync(UsageStatisticsCheck.IsChecked == true);
        // The theme is applied before DialogResult closes the window, so the change shows at once.
        App.ApplyTheme(_settings.Theme);
        DialogResult = true;
    }
}
