using System.Windows;

namespace Image2PDFPro.UI.Views;

public partial class TrialReminderWindow : Window
{
    /// <summary>
    /// The main window shows this while trial days remain and so passes expired false; true words
    /// it for a trial that has already ended.
    /// </summary>
    public TrialReminderWindow(int daysRemaining, bool expired)
    {
        InitializeComponent();
        HeadingText.Text = expired
            ? "Your free trial has ended."
            : $"Your free trial ends in {daysRemaining} {(daysRemaining == 1 ? "day" : "days")}.";
    }

    /// <summary>
    /// True only when the window was closed with the plan button; the caller then opens the
    /// subscription.
    /// </summary>
    public bool RenewRequested { get; private set; }

    private void Renew_Click(object sender, RoutedEventArgs e)
    {
        RenewRequested = true;
        Close();
    }
}
