/*
 * The key dialog. It says which feature asked for a key, when one did, shows the trial state or
 * the details of the key in force, and checks a pasted key through License.Enter.
 */
using System.Windows;

namespace FileSorter;

public partial class LicenseWindow : Window
{
    /// <summary>
    /// <paramref name="challenge"/> names the feature that was blocked, such as "Gather"; null when
    /// the user opened the dialog from the badge.
    /// </summary>
    public LicenseWindow(string? challenge)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => DarkChrome.TitleBar(this);

        if (challenge != null)
        {
            ChallengeText.Text       = $"{challenge} needs a full key: the free {License.TrialDays}-day trial has ended.";
            ChallengeText.Visibility = Visibility.Visible;
        }

        ShowState();
    }

    private void ShowState()
    {
        StateText.Text = License.Licensed != null
            ? $"{License.Summary}. Thank you for supporting FitSort."
            : $"{License.Summary}. Analyze and Find always work; applying changes needs the trial or a key.";
    }

    private void Check_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ResultText.Text = License.Enter(KeyBox.Text)
                ? "The key is valid and saved. Everything is unlocked."
                : "That is not a valid key. Paste the whole key exactly as you received it.";
        }
        catch (Exception ex)
        {
            ResultText.Text = "The key is valid but could not be saved, so it is not in force yet: " + ex.Message;
        }
        ShowState();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
