/*
 * Shows a validation result in a dialog. The constructor that takes a result first builds the XAML
 * tree, then fills the issue list, summary, detail line and status symbol from that result. Each
 * control is looked up by name, and a step is skipped when its control is absent. A size handler
 * on the root panel toggles a "compact" style class as the width crosses CompactMaxWidth.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using BelreLia.Controls;
using BelreLia.Core.Validation;

namespace BelreLia.Views;

public partial class ValidationResultDialog : UserControl
{
    public const double CompactMaxWidth = 560;

    public ValidationResultDialog()
    {
        InitializeComponent();
        var root = this.FindControl<DockPanel>("ValidationRoot");
        if (root != null)
        {
            // The compact class applies only when the width is strictly below 560. For example, a
            // width of 500 turns it on, and a width of 560 turns it off.
            root.SizeChanged += (_, e) => SetCompact(e.NewSize.Width < CompactMaxWidth);
        }
    }

    /// <summary>
    /// Chaining to this() loads the XAML first, so the named controls exist when PopulateResult
    /// looks them up.
    /// </summary>
    public ValidationResultDialog(ValidationResult result) : this()
    {
        PopulateResult(result);
    }

    private void SetCompact(bool compact)
    {
        var root = this.FindControl<DockPanel>("ValidationRoot");
        if (root == null)
        {
            return;
        }
        // Resize events fire repeatedly, so this check leaves the class alone when it already
        // matches the requested state.
        if (root.Classes.Contains("compact") == compact)
        {
            return;
        }
        root.Classes.Set("compact", compact);
    }

    private void PopulateResult(ValidationResult result)
    {
        var issuesList = this.FindControl<ListBox>("IssuesList");
        var issuesCard = this.FindControl<Border>("IssuesCard");
        var summaryText = this.FindControl<TextBlock>("SummaryText");
        var detailText = this.FindControl<TextBlock>("DetailText");
        var statusIcon = this.FindControl<TextBlock>("StatusIcon");

        if (issuesList != null)
        {
            issuesList.ItemsSource = result.Issues;
        }

        if (issuesCard != null)
        {
            // With zero issues the whole card is hidden, not just the list.
            issuesCard.IsVisible = result.Issues.Count > 0;
        }

        if (summaryText != null)
        {
            summaryText.Text = result.Summary;
        }

        if (detailText != null)
        {
            detailText.Text = result.Issues.Count == 0
                ? "所有元素符合规则"
                : "点击问题条目查看详情";
        }

        if (statusIcon != null)
        {
            // Invalid takes precedence, so warnings are only shown when the result is valid. A
            // valid result with no warnings gets the check mark.
            if (result.IsValid && !result.HasWarnings)
            {
                statusIcon.Text = "✓";
                statusIcon.Foreground = new SolidColorBrush(Color.Parse("#4CAF50"));
            }
            else if (result.IsValid)
            {
                statusIcon.Text = "⚠";
                statusIcon.Foreground = new SolidColorBrush(Color.Parse("#FFC107"));
            }
            else
            {
                statusIcon.Text = "✕";
                statusIcon.Foreground = new SolidColorBrush(Color.Parse("#F44336"));
            }
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        // DialogHost is given this control to identify which open dialog to close.
        DialogHost.CloseDialog(this);
    }
}
