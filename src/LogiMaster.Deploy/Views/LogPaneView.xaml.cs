using System.Windows.Controls;
using Belrotec.LogiMaster.Deploy.ViewModels;

namespace Belrotec.LogiMaster.Deploy.Views;

/// <summary>
/// Code-behind shell for <c>LogPaneView.xaml</c>. Listens to <see cref="LogPaneViewModel"/> for new log lines
/// so the pane can auto-scroll to the latest entry.
/// </summary>
public partial class LogPaneView
{
    private LogPaneViewModel? _attached;

    public LogPaneView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach();
    }

    private void Attach()
    {
        // Unsubscribe from the previous view model so a swapped DataContext no longer drives this
        // pane.
        if (_attached is not null)
        {
            _attached.LineAdded -= OnLineAdded;
        }

        _attached = DataContext as LogPaneViewModel;
        if (_attached is not null)
        {
            _attached.LineAdded += OnLineAdded;
        }
    }

    private void OnLineAdded(object? sender, EventArgs e)
    {
        // Scrolls only with auto-scroll on and at least one line; Items[^1] is the newest entry.
        if (_attached is { AutoScroll: true } && LogList.Items.Count > 0)
        {
            LogList.ScrollIntoView(LogList.Items[^1]);
        }
    }
}
