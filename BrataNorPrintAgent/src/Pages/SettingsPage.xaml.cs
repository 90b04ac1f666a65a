/*
 * Backs the settings panel for pairing, start-up, ZPL use, the server address, server state,
 * version and data folder. Render rebuilds every shown value from the shared agent context. It
 * reruns when config, tokens or server state raise change events, on load, and whenever the panel
 * becomes visible. Most click handlers only write through the config updater or token store and
 * leave redrawing to those events, while the startup handler calls Render itself. SetEditing swaps
 * the read-only address row for the edit box and its buttons.
 */
using System.Windows;
using System.Windows.Controls;
using BrataNor.PrintAgent.Core;
using BrataNor.PrintAgent.Services;

namespace BrataNor.PrintAgent.Pages;

/// Pairing, start-up behaviour, the ZPL path, the server address and what this computer is using, plainly.
public partial class SettingsPage : UserControl
{
    private readonly AgentContext _agent;

    public SettingsPage(AgentContext agent)
    {
        _agent = agent;
        InitializeComponent();

        // BeginInvoke queues Render on the dispatcher, so controls are touched only on the UI
        // thread, whatever thread raises the event.
        _agent.Config.Changed += (_, _) => Dispatcher.BeginInvoke(Render);
        _agent.Tokens.Changed += (_, _) => Dispatcher.BeginInvoke(Render);
        _agent.Server.StateChanged += (_, _) => Dispatcher.BeginInvoke(Render);
        Loaded += (_, _) => Render();
        // Re-rendering when shown refreshes the startup switch, which reads StartupRegistration
        // directly and has no change event subscribed here.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) Render();
        };
    }

    /// <summary>
    /// Returns the trimmed variable, or null when it is unset or whitespace only. While it is set,
    /// the address cannot be edited or reset here.
    /// </summary>
    static string? EnvOverride =>
        Environment.GetEnvironmentVariable("BRATANOR_SERVER_URL") is { } v && !string.IsNullOrWhiteSpace(v)
            ? v.Trim()
            : null;

    void Render()
    {
        var paired = _agent.Tokens.HasToken;
        // A revoked pairing is checked first, so its message replaces both the paired and unpaired
        // texts.
        PairingStatus.Text = _agent.Tokens.PairingRejected
            ? "Pairing revoked in BrataNor. Nothing prints until an owner or admin pairs this computer again."
            : paired
                ? "Paired with BrataNor. Everyone signed in on this computer can print."
                : "Not paired — pair it from the Printers page";
        PairingButtons.Visibility = paired ? Visibility.Visible : Visibility.Collapsed;
        // An open replace card is collapsed once unpaired, because the buttons that opened it are
        // hidden too.
        if (!paired) ReplaceCard.Visibility = Visibility.Collapsed;

        StartupSwitch.IsChecked = StartupRegistration.IsEnabled;
        ZplSwitch.IsChecked = _agent.Config.Config.UseZpl;

        var cfg = _agent.Config.Config;
        UrlText.Text = cfg.EffectiveServerUrl();
        var overridden = !string.IsNullOrWhiteSpace(cfg.ServerUrlOverride);
        var editable = EnvOverride is null;
        EditUrl.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
        // Reset appears only when editing is allowed and a stored override exists. With no
        // override, only Edit shows.
        ResetUrl.Visibility = editable && overridden ? Visibility.Visible : Visibility.Collapsed;
        UrlNote.Text = EnvOverride is not null
            ? "Set by the BRATANOR_SERVER_URL environment variable for this launch."
            : "Only change this to use a staging or development copy of BrataNor.";

        switch (_agent.Server.State)
        {
            case ServerState.Running r:
                ServerStatus.Text = "Running";
                AddressCard.Visibility = Visibility.Visible;
                AddressText.Text = $"127.0.0.1:{r.Port}";
                break;
            case ServerState.Failed f:
                ServerStatus.Text = f.Message;
                AddressCard.Visibility = Visibility.Collapsed;
                break;
            case ServerState.Starting:
                ServerStatus.Text = "Starting…";
                AddressCard.Visibility = Visibility.Collapsed;
                break;
            default:
                ServerStatus.Text = "Stopped";
                AddressCard.Visibility = Visibility.Collapsed;
                break;
        }

        VersionText.Text = AppInfo.Version;
        DataFolderText.Text = _agent.DataDirectory;
    }

    void Replace_Click(object sender, RoutedEventArgs e)
    {
        ReplaceCard.Visibility = Visibility.Visible;
        ReplaceBox.Focus();
    }

    void CancelReplace_Click(object sender, RoutedEventArgs e)
    {
        ReplaceBox.Clear();
        ReplaceCard.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Confirm stays disabled until the typed token passes the same well-formedness check that
    /// ConfirmReplace_Click repeats before storing.
    /// </summary>
    void ReplaceBox_PasswordChanged(object sender, RoutedEventArgs e) =>
        ConfirmReplace.IsEnabled = TokenStore.IsWellFormed(ReplaceBox.Password);

    void ConfirmReplace_Click(object sender, RoutedEventArgs e)
    {
        if (!TokenStore.IsWellFormed(ReplaceBox.Password)) return;
        _agent.Tokens.Store(ReplaceBox.Password);
        ReplaceBox.Clear();
        ReplaceCard.Visibility = Visibility.Collapsed;
    }

    void Unpair_Click(object sender, RoutedEventArgs e)
    {
        var choice = MessageBox.Show(Window.GetWindow(this),
            "Labels will open the browser's print dialog until this computer is paired again.\n\n" +
            "To stop BrataNor trusting this computer entirely, also revoke it in BrataNor → Settings → Shipping → Print Agent.",
            "Unpair this computer?", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
        // Cancel is the default result, so dismissing the dialog keeps the pairing.
        if (choice == MessageBoxResult.OK) _agent.Tokens.Clear();
    }

    void StartupSwitch_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked has already toggled when Click fires. If the change throws, Render resets the
        // switch to the real registration state.
        try { StartupRegistration.SetEnabled(StartupSwitch.IsChecked == true); }
        catch (Exception ex)
        {
            MessageBox.Show("Couldn't change the startup setting: " + ex.Message, "Print Agent",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        Render();
    }

    void ZplSwitch_Click(object sender, RoutedEventArgs e) =>
        _agent.Config.Update(c => c.UseZpl = ZplSwitch.IsChecked == true);

    void EditUrl_Click(object sender, RoutedEventArgs e)
    {
        // Prefills the stored override, or the default address when none is stored.
        UrlBox.Text = _agent.Config.Config.ServerUrlOverride ?? AgentConfig.DefaultServerUrl;
        SetEditing(true);
        UrlBox.Focus();
        UrlBox.SelectAll();
    }

    void CancelUrl_Click(object sender, RoutedEventArgs e) => SetEditing(false);

    void SaveUrl_Click(object sender, RoutedEventArgs e)
    {
        var typed = UrlBox.Text.Trim();
        // An empty entry, or one equal to the default after trailing slashes are removed, stores
        // null. The default address followed by "/" clears the override, which also hides Reset.
        _agent.Config.Update(c => c.ServerUrlOverride =
            typed.Length == 0 || typed.TrimEnd('/') == AgentConfig.DefaultServerUrl ? null : typed);
        SetEditing(false);
    }

    void ResetUrl_Click(object sender, RoutedEventArgs e) =>
        _agent.Config.Update(c => c.ServerUrlOverride = null);

    void SetEditing(bool editing)
    {
        UrlRead.Visibility = editing ? Visibility.Collapsed : Visibility.Visible;
        UrlBox.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        UrlButtons.Visibility = editing ? Visibility.Collapsed : Visibility.Visible;
        UrlEditButtons.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
    }

    void OpenDataFolder_Click(object sender, RoutedEventArgs e) => Shell.Open(_agent.DataDirectory);
}
