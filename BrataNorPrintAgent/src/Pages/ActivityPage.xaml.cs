using System.Windows;
using System.Windows.Controls;
using BrataNor.PrintAgent.Core;

namespace BrataNor.PrintAgent.Pages;

/// The print log, so a worker can check afterwards whether a label printed.
public partial class ActivityPage : UserControl
{
    private readonly AgentContext _agent;

    /// One line of the list, as a worker reads it.
    public sealed record Row(string Time, string LabelType, string Order, string Printer, string Result);

    public ActivityPage(AgentContext agent)
    {
        _agent = agent;
        InitializeComponent();
        // Appended is raised on the printing thread; the list is rebuilt on this page's.
        agent.Log.Appended += (_, _) => Dispatcher.BeginInvoke(Render);
        Loaded += (_, _) => Render();
    }

    private void Render()
    {
        // Entries are already newest first.
        var rows = _agent.Log.Entries.Select(e => new Row(
            e.Timestamp.ToLocalTime().ToString("g"),
            e.LabelType,
            e.OrderNumber ?? "",
            e.PrinterName ?? "",
            e.Success ? "Printed" : $"Didn't print: {e.Error ?? "unknown error"}")).ToList();
        Jobs.ItemsSource = rows;
        EmptyState.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Jobs.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}
