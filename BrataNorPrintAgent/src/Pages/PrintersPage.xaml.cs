/*
 * Shows one of two views: a pairing view while no token is stored, or a list of label types, each
 * with a picker that assigns it a printer. Events from config, tokens, the server and the print
 * log are queued onto the page's dispatcher, so they can be raised from any thread, and each leads
 * back to Render. Render rebuilds every row from scratch using shared page state: the detected
 * printers, the refresh flag and error, and the latest job. Picking a printer only writes to
 * config, and config's Changed event then triggers the redraw.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrataNor.PrintAgent.Core;

namespace BrataNor.PrintAgent.Pages;

public partial class PrintersPage : UserControl
{
	private readonly AgentContext _agent;
	/// <summary>
	/// Printers found by the last successful listing; a failed listing keeps the previous list
	/// rather than emptying it.
	/// </summary>
	private List<PrinterInfo> _printers = [];
	private string? _refreshError;
	private bool _refreshing;
	/// <summary>
	/// Log entries stamped before the page was created are ignored by OnJob, so old history never
	/// highlights a row.
	/// </summary>
	private readonly DateTimeOffset _openedAt = DateTimeOffset.UtcNow;
	/// <summary>
	/// Most recent job logged since opening; StatusLine shows its result on the matching row until
	/// the timer clears it.
	/// </summary>
	private PrintLogEntry? _freshJob;
	/// <summary>
	/// Set by RenderNotice so the single notice button runs whichever action belongs to the notice
	/// currently shown.
	/// </summary>
	private System.Action? _noticeAction;

	public PrintersPage(AgentContext agent)
	{
		_agent = agent;
		InitializeComponent();

		agent.Config.Changed += (_, _) => Dispatcher.BeginInvoke(Render);
		agent.Tokens.Changed += (_, _) => Dispatcher.BeginInvoke(OnPairingChanged);
		agent.Server.StateChanged += (_, _) => Dispatcher.BeginInvoke(Render);
		agent.Log.Appended += (_, entry) => Dispatcher.BeginInvoke(() => OnJob(entry));

		// On first display, label types are fetched automatically only when paired and nothing is
		// cached yet.
		Loaded += (_, _) =>
		{
			ReloadPrinters();
			Render();
			if (agent.Tokens.HasToken && agent.Config.Config.LabelTypeCache.Count == 0) RefreshAsync();
		};
		// Printers are redetected each time the page becomes visible, so printers connected while
		// it was hidden appear.
		IsVisibleChanged += (_, _) =>
		{
			if (IsVisible)
			{
				ReloadPrinters();
				Render();
			}
		};
	}

	private void ReloadPrinters()
	{
		try
		{
			_printers = _agent.Printers.ListPrinters().ToList();
		}
		catch (Exception ex)
		{
			AgentLog.Write($"Listing printers failed: {ex.Message}");
		}
	}

	/// <summary>
	/// Pairing switches the view, and the first fetch starts right away if the cache is still
	/// empty.
	/// </summary>
	private void OnPairingChanged()
	{
		Render();
		if (_agent.Tokens.HasToken && _agent.Config.Config.LabelTypeCache.Count == 0) RefreshAsync();
	}

	private void OnJob(PrintLogEntry entry)
	{
		if (entry.Timestamp < _openedAt) return;
		_freshJob = entry;
		Render();
		// Clear the highlight after a few seconds unless a newer job has replaced it.
		var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
		timer.Tick += (_, _) =>
		{
			timer.Stop();
			if (_freshJob?.Id == entry.Id)
			{
				_freshJob = null;
				Render();
			}
		};
		timer.Start();
	}

	/// <summary>
	/// Callers discard the returned task, so every failure from the fetch is caught here and
	/// surfaced through _refreshError and the notice.
	/// </summary>
	private async Task RefreshAsync()
	{
		// Redetect printers even when a label-type fetch is already in flight.
		ReloadPrinters();
		// The flag is set before the first await, so a second click during a fetch returns here
		// and does not start a parallel fetch.
		if (_refreshing) return;
		_refreshing = true;
		Render();
		try
		{
			await _agent.LabelTypes.RefreshAsync();
			_refreshError = null;
		}
		catch (Exception ex)
		{
			_refreshError = ex.Message;
		}
		finally
		{
			// Reset in finally so the buttons are re-enabled whether the fetch succeeded or threw.
			_refreshing = false;
			Render();
		}
	}

	private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshAsync();

	private void Render()
	{
		var hasToken = _agent.Tokens.HasToken;
		PairingView.Visibility = hasToken ? Visibility.Collapsed : Visibility.Visible;
		MappingsView.Visibility = hasToken ? Visibility.Visible : Visibility.Collapsed;
		// Only the pairing controls are updated while unpaired; the mapping list is left as it
		// was.
		if (!hasToken) { RenderPairing(); return; }

		var config = _agent.Config.Config;
		var rows = config.LabelTypeCache;
		// Counts cached label types that have a mapping; mappings for keys no longer cached are
		// not counted. With 5 rows and 3 mapped, the subtitle reads "3 of 5".
		var mappedCount = rows.Count(r => config.Mappings.ContainsKey(r.Key));

		// The status subtitle ("X of Y label types have a printer") only means anything once
		// the label types have actually loaded; hide it while none are loaded.
		Subtitle.Text = rows.Count == 0 ? "" : $"{mappedCount} of {rows.Count} label types have a printer";
		Subtitle.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
		RefreshButton.IsEnabled = !_refreshing;
		RefreshLabel.Text = _refreshing ? "Refreshing…" : "Refresh";
		LoadButton.IsEnabled = !_refreshing;
		LoadButton.Content = _refreshing ? "Loading…" : "Load label types";

		RenderNotice();
		// When the banner already shows a load error, the empty-state prompt would repeat it.
		EmptyState.Visibility = rows.Count == 0 && _refreshError == null ? Visibility.Visible : Visibility.Collapsed;
		Footer.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

		// Every render discards the old rows along with their picker and menu handlers, then
		// rebuilds them.
		Groups.Children.Clear();
		var order = new[] { "domestic", "international", "other" };
		var groupLabels = new Dictionary<string, string>
		{
			["domestic"] = "Domestic",
			["international"] = "International",
			["other"] = "Other",
		};
		// Known groups come first in fixed order, and unknown ones rank 99 and then sort by key.
		// For example, "other", "freight" and "domestic" render as Domestic, Other, Freight.
		var grouped = rows
			.GroupBy(r => r.Group)
			.OrderBy(g => { var i = Array.IndexOf(order, g.Key); return i >= 0 ? i : 99; })
			.ThenBy(g => g.Key);
		foreach (var group in grouped)
		{
			Groups.Children.Add(new TextBlock
			{
				Text = groupLabels.TryGetValue(group.Key, out var label) ? label : Capitalise(group.Key),
				Style = (Style)FindResource("SectionHeader"),
			});
			foreach (var row in group)
				Groups.Children.Add(BuildRow(row, config));
		}
	}

	/// <summary>
	/// An empty group key is returned unchanged instead of indexing past its end.
	/// </summary>
	private static string Capitalise(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

	private FrameworkElement BuildRow(LabelTypeRow row, AgentConfig config)
	{
		config.Mappings.TryGetValue(row.Key, out var mapping);
		var assigned = mapping?.PrinterName;
		// Missing means a printer is assigned but no detected printer has exactly that name.
		var missing = assigned != null && _printers.All(p => p.Name != assigned);

		var name = new TextBlock { Text = row.DisplayName, Style = (Style)FindResource("Body") };
		var status = StatusLine(row, missing);
		var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		text.Children.Add(name);
		if (status != null)
		{
			status.Margin = new Thickness(0, 2, 0, 0);
			text.Children.Add(status);
		}

		var picker = new ComboBox { Width = 280, VerticalAlignment = VerticalAlignment.Center };
		picker.Items.Add(new ComboBoxItem { Content = "None", Tag = null });
		foreach (var printer in _printers)
			picker.Items.Add(new ComboBoxItem { Content = printer.Name, Tag = printer.Name });
		// The absent printer is added as an extra item so the picker can still show the current
		// assignment.
		if (missing) picker.Items.Add(new ComboBoxItem { Content = $"{assigned} (not connected)", Tag = assigned });
		// Anything unmatched falls back to "None".
		picker.SelectedItem = picker.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == assigned)
			?? picker.Items[0];
		// The handler is attached after the initial selection, so building the row never writes
		// config. Reselecting the current printer is also ignored.
		picker.SelectionChanged += (_, _) =>
		{
			var name = (picker.SelectedItem as ComboBoxItem)?.Tag as string;
			if (name == assigned) return;
			if (name == null)
			{
				_agent.Config.SetMapping(row.Key, null);
				return;
			}
			// An existing mapping keeps its paper size and orientation. A new one takes its paper
			// from the row's hint and leaves orientation unset.
			_agent.Config.SetMapping(row.Key, new PrinterMapping
			{
				PrinterName = name,
				PaperSize = mapping?.PaperSize ?? row.PaperHint,
				Orientation = mapping?.Orientation,
			});
		};
		System.Windows.Automation.AutomationProperties.SetName(picker, $"Printer for {row.DisplayName}");

		var grid = new Grid();
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.Children.Add(text);
		Grid.SetColumn(picker, 1);
		grid.Children.Add(picker);

		var card = new Border
		{
			Style = (Style)FindResource("Card"),
			Child = grid,
			Padding = new Thickness(16, 10, 12, 10),
		};

		// Right-click on the row for a test print, and for clearing the mapping.
		var menu = new ContextMenu();
		// Test printing is offered only when the assigned printer is actually detected; removal
		// only needs an assignment.
		var testItem = new MenuItem { Header = "Print test page", IsEnabled = assigned != null && !missing };
		testItem.Click += async (_, _) =>
		{
			// A non-null result is the failure text, shown to the user as a warning.
			var failure = await _agent.Server.PrintTestPageAsync(row.Key);
			if (failure != null) System.Windows.MessageBox.Show(failure, "Print Agent", MessageBoxButton.OK, MessageBoxImage.Warning);
		};
		var removeItem = new MenuItem { Header = "Remove printer", IsEnabled = assigned != null };
		removeItem.Click += (_, _) => _agent.Config.SetMapping(row.Key, null);
		menu.Items.Add(testItem);
		menu.Items.Add(removeItem);
		card.ContextMenu = menu;

		return card;
	}

	/// <summary>The line under a label type: its latest print result, a missing printer,
	/// or its carrier and paper.</summary>
	private TextBlock? StatusLine(LabelTypeRow row, bool missing)
	{
		string? icon = null;
		string message;
		string? brushKey = null;
		// Precedence: a fresh job result first, then a missing printer, then carrier and paper.
		if (_freshJob is { } job && job.LabelType == row.Key)
		{
			icon = job.Success ? "\uE73E" : "\uE783";
			brushKey = job.Success ? "SystemFillColorSuccessBrush" : "SystemFillColorCriticalBrush";
			message = job.Success
				? "Printed just now"
				: $"Didn't print: {job.Error ?? "unknown error"}";
		}
		else if (missing)
		{
			icon = "\uE7BA";
			brushKey = "SystemFillColorCautionBrush";
			message = "Printer not connected to this computer";
		}
		else
		{
			// Unknown carrier or paper names are dropped; if both are unknown the row has no
			// status line.
			var parts = new[] { DisplayNames.Carrier(row.Carrier), DisplayNames.Paper(row.PaperHint) }
				.Where(p => p != null);
			message = string.Join(" · ", parts);
			if (message.Length == 0) return null;
		}
		var line = new TextBlock { Style = (Style)FindResource("Secondary") };
		if (icon != null)
		{
			var glyph = new System.Windows.Documents.Run(icon + "  ") { FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont") };
			// A resource reference, rather than a fixed brush, keeps the icon colour in step with
			// theme changes.
			glyph.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, brushKey);
			line.Inlines.Add(glyph);
		}
		line.Inlines.Add(new System.Windows.Documents.Run(message));
		return line;
	}

	private void RenderNotice()
	{
		(string Icon, string Brush, string Background, string Title, string Message, string Action, System.Action Onclick)? notice = null;
		if (_refreshError != null)
		{
			notice = ("\uE7BA", "SystemFillColorCautionBrush", "SystemFillColorCautionBackgroundBrush",
				"Couldn't load label types", _refreshError, "Try again", () => RefreshAsync());
		}
		else if (_agent.Server.State is ServerState.Failed fail)
		{
			notice = ("\uE783", "SystemFillColorCriticalBrush", "SystemFillColorCriticalBackgroundBrush",
				"Print Agent isn't listening", fail.Message, "Try again", () => _agent.Server.Start());
		}
		else if (!Services.StartupRegistration.IsEnabled)
		{
			// The action re-renders itself because changing startup registration raises none of
			// the subscribed events.
			notice = ("\uE946", "SystemFillColorAttentionBrush", "SystemFillColorAttentionBackgroundBrush",
				"Print Agent won't start with Windows",
				"Turn on Start with Windows so labels keep printing after a restart without anyone opening the app.",
				"Turn on", () => { Services.StartupRegistration.SetEnabled(true); Render(); });
		}

		if (notice is not { } n) { NoticeBox.Visibility = Visibility.Collapsed; return; }

		NoticeBox.Visibility = Visibility.Visible;
		NoticeBox.SetResourceReference(Border.BackgroundProperty, n.Background);
		NoticeIcon.Text = n.Icon;
		NoticeIcon.SetResourceReference(TextBlock.ForegroundProperty, n.Brush);
		NoticeTitle.Text = n.Title;
		NoticeMessage.Text = n.Message;
		NoticeAction.Content = n.Action;
		_noticeAction = n.Onclick;
	}

	private void NoticeAction_Click(object sender, RoutedEventArgs e) => _noticeAction?.Invoke();

	// Pairing

	private void RenderPairing()
	{
		// "Waiting" appears only while the server is running; the error text appears only when it
		// has failed.
		var state = _agent.Server.State;
		Waiting.Visibility = state is ServerState.Running ? Visibility.Visible : Visibility.Collapsed;
		ListenError.Visibility = state is ServerState.Failed ? Visibility.Visible : Visibility.Collapsed;
		ListenError.Text = state is ServerState.Failed failed ? failed.Message : "";
	}

	private void OpenBrataNor_Click(object sender, RoutedEventArgs e) =>
		Services.Shell.Open(_agent.Config.Config.EffectiveServerUrl().Trim('/') + "/settings/shipping?tab=print-agent");

	private void ShowManual_Click(object sender, RoutedEventArgs e)
	{
		ManualEntry.Visibility = Visibility.Visible;
		((FrameworkElement)ShowManual.Parent).Visibility = Visibility.Collapsed;
		TokenBox.Focus();
	}

	private void CancelManual_Click(object sender, RoutedEventArgs e)
	{
		// Clearing on cancel keeps a typed token from lingering in the hidden box.
		TokenBox.Clear();
		ManualEntry.Visibility = Visibility.Collapsed;
		((FrameworkElement)ShowManual.Parent).Visibility = Visibility.Visible;
	}

	private void TokenBox_PasswordChanged(object sender, RoutedEventArgs e) =>
		PairButton.IsEnabled = TokenStore.IsWellFormed(TokenBox.Password);

	private void Pair_Click(object sender, RoutedEventArgs e)
	{
		// Checked again here so an ill-formed token is never stored, even if the button is somehow
		// clicked while invalid.
		if (!TokenStore.IsWellFormed(TokenBox.Password)) return;
		_agent.Tokens.Store(TokenBox.Password);
		// Cleared after storing so the token does not stay in the box.
		TokenBox.Clear();
	}
}
