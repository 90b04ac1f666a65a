using System.Windows;
using System.Windows.Controls;
using BrataNor.PrintAgent.Core;
using BrataNor.PrintAgent.Pages;

namespace BrataNor.PrintAgent;

/// One pane at a time, and a status line saying whether the agent can print.
public partial class MainWindow : Window
{
    private readonly AgentContext _agent;
    private readonly Dictionary<Pane, UserControl> _panes;

    /// Raised with the status line's text whenever it is redrawn; the tray's tooltip shows it.
    public event EventHandler<string>? StatusChanged;

    public MainWindow(AgentContext agent)
    {
        _agent = agent;
        InitializeComponent();
        _panes = new()
        {
            [Pane.Printers] = new PrintersPage(agent),
            [Pane.Activity] = new ActivityPage(agent),
            [Pane.Settings] = new SettingsPage(agent),
        };
        // Both events may come from other threads; the status is drawn on this window's.
        agent.Server.StateChanged += (_, _) => Dispatcher.BeginInvoke(ShowStatus);
        agent.Tokens.Changed += (_, _) => Dispatcher.BeginInvoke(ShowStatus);
        ShowPane(Pane.Printers);
    }

    public void ShowPane(Pane pane)
    {
        PaneHost.Content = _panes[pane];
        Nav.SelectedItem = Nav.Items.Cast<ListBoxItem>().First(i => (Pane)i.Tag == pane);
    }

    private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Nav.SelectedItem is ListBoxItem { Tag: Pane pane } && PaneHost.Content != _panes[pane]) ShowPane(pane);
    }

    public void ShowStatus()
    {
        var (tone, text) = _agent.Server.State switch
        {
            ServerState.Failed f => (StatusTone.Critical, $"Not listening: {f.Message}"),
            ServerState.Starting => (StatusTone.Neutral, "Starting…"),
            ServerState.Stopped => (StatusTone.Neutral, "Stopped"),
            ServerState.Running r when _agent.Tokens.PairingRejected =>
                (StatusTone.Critical, $"Pairing revoked in BrataNor · 127.0.0.1:{r.Port}"),
            ServerState.Running r when !_agent.Tokens.HasToken =>
                (StatusTone.Attention, $"Not paired with BrataNor · 127.0.0.1:{r.Port}"),
            ServerState.Running r => (StatusTone.Good, $"Ready to print · 127.0.0.1:{r.Port}"),
            _ => (StatusTone.Neutral, ""),
        };
        StatusText.Text = text;
        StatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, tone switch
        {
            StatusTone.Good => "SystemFillColorSuccessBrush",
            StatusTone.Attention => "SystemFillColorAttentionBrush",
            StatusTone.Critical => "SystemFillColorCriticalBrush",
            _ => "SystemFillColorNeutralBrush",
        });
        StatusChanged?.Invoke(this, $"{AppInfo.Name}: {text}");
    }
}
