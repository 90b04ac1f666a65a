using System.ComponentModel;
using System.Windows;
using BrataNor.PrintAgent.Core;
using BrataNor.PrintAgent.Services;

namespace BrataNor.PrintAgent;

/// The start: the agent over the real data folder and Windows' printers, a tray icon that keeps
/// it running while the window is closed, and the window itself.
public partial class App : Application
{
    private AgentContext? _agent;
    private MainWindow? _window;
    private System.Windows.Forms.NotifyIcon? _tray;
    private bool _quitting;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _agent = new AgentContext(AgentPaths.DataDirectory(), new WindowsPrinters());
        _agent.Start();

        _window = new MainWindow(_agent);
        MainWindow = _window;
        // Closing the window only hides it; the agent keeps listening until Quit.
        _window.Closing += Window_Closing;

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => ShowWindow());
        menu.Items.Add("Quit", null, (_, _) => Quit());
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.MouseClick += (_, args) =>
        {
            if (args.Button == System.Windows.Forms.MouseButtons.Left) ShowWindow();
        };
        // The tooltip holds at most 127 characters.
        _window.StatusChanged += (_, status) =>
            _tray.Text = status.Length <= 127 ? status : status[..126] + "…";
        _window.ShowStatus();

        ShowWindow();
    }

    private void ShowWindow()
    {
        _window!.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_quitting) return;
        e.Cancel = true;
        _window!.Hide();
    }

    private async void Quit()
    {
        _quitting = true;
        _tray!.Visible = false;
        _tray.Dispose();
        await _agent!.DisposeAsync();
        Shutdown();
    }
}
