/*
 * Modal picker that lists discovery candidates and reports their count in the heading. The user
 * confirms a choice with the button or by double-clicking an item. The choice is exposed through
 * SelectedCandidate, and the dialog closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IscsiMate.Services;

namespace IscsiMate;

public partial class ServerSelectionWindow : Window
{
    public ServerSelectionWindow(IReadOnlyList<DiscoveryCandidate> candidates)
    {
        InitializeComponent();
        CandidateHeading.Text = $"找到 {candidates.Count} 个可访问地址";
        CandidateList.ItemsSource = candidates;
        SourceInitialized += (_, _) => WindowChromeHelper.ApplyRoundedCorners(this);
        Loaded += (_, _) => WindowChromeHelper.FitToWorkArea(this);
    }

    public DiscoveryCandidate SelectedCandidate { get; private set; }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The confirm button is enabled only while a candidate is selected.
        UseSelectedButton.IsEnabled = CandidateList.SelectedItem is DiscoveryCandidate;
    }

    private void OnUseSelectedClick(object sender, RoutedEventArgs e)
    {
        if (CandidateList.SelectedItem is not DiscoveryCandidate candidate)
        {
            return;
        }

        SelectedCandidate = candidate;
        // Setting DialogResult closes the modal window and makes ShowDialog return true, which is
        // the only case where the caller reads SelectedCandidate.
        DialogResult = true;
    }

    private void OnCandidateDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click on empty list space or the scrollbar does not resolve to a ListBoxItem,
        // so it is ignored.
        if (e.OriginalSource is DependencyObject source
            && ItemsControl.ContainerFromElement(CandidateList, source) is ListBoxItem)
        {
            OnUseSelectedClick(sender, e);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
