namespace Belrotec.LogiMaster.Deploy.ViewModels;

using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Localization;
using Volo.Abp.DependencyInjection;

/// <summary>The output console. Implements <see cref="IProgress{T}"/> so any long task can be handed the
/// pane itself as its progress sink. Reports may arrive off the UI thread, so they are marshalled onto
/// it before touching the collection.</summary>
public partial class LogPaneViewModel : ViewModelBase, IProgress<CommandOutput>, ISingletonDependency
{
    /// <summary>Hard cap on retained lines, to keep a long install from exhausting memory.</summary>
    public const int MaxLines = 5000;

    public LogPaneViewModel(Loc loc)
        : base(loc)
    {
    }

    /// <summary>Raised once per appended line, so the view can scroll to the newest output.</summary>
    public event EventHandler? LineAdded;

    public ObservableCollection<LogLine> Lines { get; } = new();

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _autoScroll = true;

    [ObservableProperty]
    private string _busyText = string.Empty;

    /// <inheritdoc />
    public void Report(CommandOutput value)
    {
        // Reports may come from a background thread (Process.OutputDataReceived): marshal onto the UI.
        var app = System.Windows.Application.Current;
        // With no running WPF Application (for example outside the app), the line is appended on
        // the calling thread. When already on the UI thread it is appended directly.
        if (app is null || app.Dispatcher.CheckAccess())
        {
            Append(value);
        }
        else
        {
            // BeginInvoke queues the append without waiting, so the reporting thread is never
            // blocked by the UI.
            app.Dispatcher.BeginInvoke(new Action(() => Append(value)));
        }
    }

    private void Append(CommandOutput value)
    {
        Lines.Add(new LogLine(value));

        // ObservableCollection has no bounded capacity; trim the head once we pass the cap.
        while (Lines.Count > MaxLines)
        {
            // Drops the oldest lines one at a time. Each removal raises its own CollectionChanged
            // notification.
            Lines.RemoveAt(0);
        }

        // Raised after trimming, so handlers never see more than MaxLines lines.
        LineAdded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Mark the pane busy while a long task runs, with a caption shown in the header.</summary>
    public void Begin(string busyText)
    {
        // The caption is set before the busy flag, so the header already has its text when busy
        // turns on.
        BusyText = busyText;
        IsBusy = true;
    }

    public void End()
    {
        IsBusy = false;
        BusyText = string.Empty;
    }

    [RelayCommand]
    private void Clear() => Lines.Clear();

    [RelayCommand]
    private void Copy()
    {
        var sb = new StringBuilder();
        foreach (var line in Lines.ToList())
        {
            // The stream name is padded to 7 characters so the text column lines up. A 3-letter
            // name gets four trailing spaces; longer names are not cut.
            sb.Append(line.Time).Append(' ').Append(line.Stream.ToString().PadRight(7)).Append(' ').AppendLine(line.Text);
        }

        System.Windows.Clipboard.SetText(sb.ToString());
    }
}
