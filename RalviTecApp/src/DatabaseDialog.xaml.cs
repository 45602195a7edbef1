/*
 * Keeps the user's list of database server sources and lets them edit one at a time. Selecting or
 * creating a source fills the form through Show. ConnectAsync then lists the tables,
 * LoadSampleAsync fetches sample rows, and ShowSample fills one mapping box per field that
 * ShowPreview turns into preview rows. Every background call goes through RunAsync, which cancels
 * the previous call's shared token so a stale result is dropped. While code fills selections,
 * _filling stops the change handlers from starting more work. Store persists the whole list and
 * sets Changed.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using RalviTec.Core.Sessions;
using RalviTec.Core.Team;
using Microsoft.Win32;

namespace RalviTec.App;

/// <summary>Database servers.</summary>
public partial class DatabaseDialog
{
	public DatabaseDialog()
	{
		InitializeComponent();
		((FrameworkElement)Content).FlowDirection = T.Direction;
		// The order of these entries must match DatabaseTls, because Show and Read cast between
		// the selected index and the enum.
		TlsBox.ItemsSource = new[] { T.S("db_tls_verified"), T.S("db_tls_unverified"), T.S("db_tls_off") };
		SyncBox.ItemsSource = ServerSync.Minutes.Select(ServerSync.Format).ToList();

		foreach (var field in Enum.GetValues<ServerField>())
		{
			var box = new ComboBox { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new Thickness(0, 3, 0, 3) };
			// Selections set by code happen with _filling raised, so only user changes redraw the
			// preview.
			box.SelectionChanged += (_, _) => { if (!_filling) ShowPreview(); };
			var label = new Label { Content = NameOf(field), Target = box, Padding = new Thickness(0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
			System.Windows.Automation.AutomationProperties.SetName(box, NameOf(field));
			ColumnGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			// The count is read before the box is added, so the first field goes in row 0, the
			// second in row 1, and so on.
			Grid.SetRow(label, _columns.Count); Grid.SetRow(box, _columns.Count); Grid.SetColumn(box, 2);
			ColumnGrid.Children.Add(label); ColumnGrid.Children.Add(box);
			_columns[field] = box;
		}

		// The entry with Guid.Empty means no credential; Read turns it back into null.
		var credentials = new List<Credential> { new() { Id = Guid.Empty, Name = T.S("credential_none") } };
		try
		{
			// Sources load first, so unreadable credentials do not leave the list empty for a save
			// to overwrite; an unreadable source file is set aside by Save.
			_all = App.ServerSources.Load();
			credentials.AddRange(App.Credentials.Load().OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase));
		}
		catch (CryptographicException)
		{
			ErrorText.Text = T.S("credentials_unreadable");
		}
		CredentialBox.ItemsSource = credentials;

		// Closing cancels any connect or sample still running.
		Closed += (_, _) => _cancel.Cancel();
		Refresh(_all.FirstOrDefault()?.Id);
		if (_all.Count == 0) Show(new()); // empty state is a form
		Loaded += (_, _) => (_all.Count > 0 ? (IInputElement)List : NameBox).Focus();
	}

	/// <summary>Whether the list changed and the caller should persist it.</summary>
	public bool Changed { get; private set; }

	/// <summary>
	/// Host and Port are shown as fixed text; every other field is localized, and any field not
	/// listed falls back to the note label.
	/// </summary>
	static string NameOf(ServerField field) => field switch
	{
		ServerField.Host => "Host", ServerField.Port => "Port", ServerField.Name => T.S("name"),
		ServerField.User => T.S("user"), ServerField.Project => T.S("db_project"), ServerField.State => T.S("status"),
		_ => T.S("db_note"),
	};

	// -------------------------------------------------------------- list

	void Refresh(Guid? select)
	{
		// The list is shown sorted by name, ignoring case; a null or unknown id leaves nothing
		// selected.
		List.ItemsSource = _all.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
		List.SelectedItem = _all.Find(s => s.Id == select);
		DeleteButton.IsEnabled = List.SelectedItem is not null;
		ExportButton.IsEnabled = _all.Count > 0;
	}

	void Show(ServerSource source)
	{
		// Cancelling first stops a running connect or sample from writing into the form of the
		// newly shown source.
		_cancel.Cancel();
		_source = source;
		NameBox.Text = source.Name;
		HostBox.Text = source.Host;
		PortBox.Text = $"{source.Port}";
		DatabaseBox.Text = source.Database;
		UserBox.Text = source.User;
		PasswordBox.Password = source.Password;
		TlsBox.SelectedIndex = (int)source.Tls;
		QueryBox.Text = source.Query ?? "";
		// Picks the last option not above the stored minutes, with the first option as a floor:
		// with options 5, 15 and 60, a stored 20 selects 15 and a stored 0 selects 5.
		SyncBox.SelectedIndex = ServerSync.Minutes.ToList().FindLastIndex(m => m <= Math.Max(source.SyncMinutes, ServerSync.Minutes[0]));
		// A credential id that is no longer in the list falls back to the first entry, which is no
		// credential.
		CredentialBox.SelectedItem = CredentialBox.Items.Cast<Credential>().FirstOrDefault(c => c.Id == source.CredentialId) ?? CredentialBox.Items[0];
		DataFields.Visibility = Visibility.Collapsed;
		SaveButton.IsEnabled = false;
		ErrorText.Text = "";
		// An empty sample leaves every mapping box at None and disables Save until a real sample
		// is loaded.
		ShowSample(new(Array.Empty<string>(), Array.Empty<IReadOnlyList<string>>(), false), source.Columns);
	}

	async void OnSelect(object sender, SelectionChangedEventArgs e)
	{
		DeleteButton.IsEnabled = List.SelectedItem is not null;
		// Selecting the source already in the form is ignored, so it does not reconnect.
		if (List.SelectedItem is not ServerSource source || source.Id == _source.Id) return;
		Show(source);
		await ConnectAsync();
	}

	void OnNew(object sender, RoutedEventArgs e)
	{
		List.SelectedItem = null;
		Show(new());
		NameBox.Focus();
	}

	// -------------------------------------------------------------- connect

	ServerSource? Read()
	{
		// The host text may also carry a user and a port; any that are found overwrite their
		// boxes.
		var (host, user, port) = HostInput.Parse(HostBox.Text);
		if (host != HostBox.Text) HostBox.Text = host;
		if (user is not null) UserBox.Text = user;
		if (port is not null) PortBox.Text = $"{port}";
		// Checks run in order and only the first failure is shown; the port must lie between 1 and
		// 65535.
		ErrorText.Text = host.Length == 0 ? T.S("err_host")
			: !int.TryParse(PortBox.Text, out var number) || number is < 1 or > 65535 ? T.S("err_port")
			: UserBox.Text.Trim().Length == 0 ? T.S("err_user")
			: DatabaseBox.Text.Trim().Length == 0 ? T.S("db_no_database") : "";
		if (ErrorText.Text.Length > 0) return null;
		return _source with
		{
			Name = NameBox.Text.Trim() is { Length: > 0 } name ? name : DatabaseBox.Text.Trim(),
			Host = host, Port = int.Parse(PortBox.Text),
			Database = DatabaseBox.Text.Trim(),
			User = UserBox.Text.Trim(),
			Password = PasswordBox.Password,
			Tls = (DatabaseTls)TlsBox.SelectedIndex,
			Table = TableBox.SelectedIndex > 0 ? (string)TableBox.SelectedItem! : "",
			Query = TableBox.SelectedIndex == 0 ? QueryBox.Text : null,
			Columns = _columns.Where(c => c.Value.SelectedIndex > 0).ToDictionary(c => c.Key, c => (string)c.Value.SelectedItem!),
			SyncMinutes = ServerSync.Minutes[SyncBox.SelectedIndex],
			CredentialId = CredentialBox.SelectedItem is Credential { Id: var id } && id != Guid.Empty ? id : null,
		};
	}

	/// <summary>
	/// True while code sets selections, so the SelectionChanged handlers skip reloading.
	/// </summary>
	bool _filling;
	readonly Dictionary<ServerField, ComboBox> _columns = new();
	List<ServerSource> _all = new();
	ServerSource _source = new();
	ServerRows _sample = new(Array.Empty<string>(), Array.Empty<IReadOnlyList<string>>(), false);
	/// <summary>
	/// Token of the newest background call; replaced by each RunAsync call and cancelled by Show
	/// and on close.
	/// </summary>
	CancellationTokenSource _cancel = new();

	/// <summary>Cancels <paramref name="action"/> when the view changes.</summary>
	async Task<TResult?> RunAsync<TResult>(Func<CancellationToken, Task<TResult>> action)
		where TResult : class
	{
		_cancel.Cancel();
		// This run owns the new token; a later call or a view change cancels it.
		var cancel = _cancel = new();
		ErrorText.Text = "";
		ConnectButton.IsEnabled = false;
		Cursor = System.Windows.Input.Cursors.AppStarting;
		// A result that finishes after cancellation is thrown away, so it cannot overwrite a newer
		// view.
		try { var result = await Task.Run(() => action(cancel.Token)); return cancel.IsCancellationRequested ? null : result; }
		catch when (cancel.IsCancellationRequested) { return null; }
		catch (Exception e) when (e is DbException or OperationCanceledException or ArgumentException or NotSupportedException or IOException)
		{
			ErrorText.Text = MainWindow.Explain(e);
			return null;
		}
		finally
		{
			// An older run that was replaced and not cancelled leaves the button and cursor to the
			// newer run.
			if (ReferenceEquals(cancel, _cancel) || cancel.IsCancellationRequested)
			{ ConnectButton.IsEnabled = true; Cursor = null; }
		}
	}

	async void OnConnect(object sender, RoutedEventArgs e) => await ConnectAsync();

	internal async Task ConnectAsync()
	{
		if (Read() is not { } source) return;
		// Until the table list has been shown, the stored table and query are kept rather than the
		// empty form values.
		if (TableBox.SelectedIndex < 0 || DataFields.Visibility != Visibility.Visible)
			source = source with { Table = _source.Table, Query = _source.Query };
		if (await RunAsync(cancel => ServerDatabase.TablesAsync(source, cancel)) is not { } tables) return;
		DataFields.Visibility = Visibility.Visible;
		_filling = true;
		TableBox.ItemsSource = new[] { T.S("db_query") }.Concat(tables).ToList();
		// The query entry wins; otherwise the stored table or a likely guess is selected, offset
		// by one for the query entry, and a name not in the list gives no selection.
		TableBox.SelectedIndex = source.Query is not null ? 0
			: ((source.Table.Length > 0 ? source.Table : ServerDatabase.LikelyTable(tables)) is { } pick
				&& tables.IndexOf(pick) is >= 0 and var index ? index + 1 : -1);
		_filling = false;
		await LoadSampleAsync();
	}

	async void OnTable(object sender, SelectionChangedEventArgs e) { if (!_filling) await LoadSampleAsync(); }
	async void OnQuery(object sender, RoutedEventArgs e) => await LoadSampleAsync();

	async Task LoadSampleAsync()
	{
		// Without a table or a query there is nothing to sample.
		if (Read() is not { } source || (source.Table.Length == 0 && source.Query is null)) return;
		if (await RunAsync(cancel => ServerDatabase.SampleAsync(source, cancel)) is not { } sample) return;
		// A table with no mapping yet gets the columns that look like each field.
		ShowSample(sample, source.Columns.Count > 0 ? source.Columns : ColumnDetector.Detect(sample));
	}

	void ShowSample(ServerRows sample, IReadOnlyDictionary<ServerField, string> columns)
	{
		_sample = sample;
		_filling = true;
		foreach (var (field, box) in _columns)
		{
			// None comes first, so index 0 means unmapped and a column at position i sits at index
			// i + 1.
			box.ItemsSource = new[] { None }.Concat(sample.Columns).ToList();
			var index = columns.TryGetValue(field, out var name) ? sample.Columns.ToList().IndexOf(name) : -1;
			box.SelectedIndex = index >= 0 ? index + 1 : 0;
		}
		_filling = false;
		// Saving needs a sample to map; Show clears it with an empty one.
		SaveButton.IsEnabled = sample.Columns.Count > 0;
		ShowPreview();
	}

	const string None = "–";

	void ShowPreview()
	{
		var source = _source with
		{
			Columns = _columns.Where(c => c.Value.SelectedIndex > 0)
				.ToDictionary(c => c.Key, c => (string)c.Value.SelectedItem!),
		};
		// The preview uses the current box mapping on the last sample, without reading or checking
		// the rest of the form.
		var servers = ServerTable.Build(source, _sample);
		Preview.ItemsSource = servers.Select(s => new ServerItem(s)).ToList();
		// A "+" after the count marks a sample that was cut short.
		PreviewTitle.Text = T.S("db_preview") + (servers.Count > 0 ? " · " + T.S("db_count", servers.Count + (_sample.Truncated ? "+" : "")) : "");
	}

	// -------------------------------------------------------------- save / delete

	void OnSave(object sender, RoutedEventArgs e)
	{
		if (Read() is not { } source) return;
		// A source cannot be saved unless a column is mapped to Host.
		if (!source.Columns.ContainsKey(ServerField.Host)) { ErrorText.Text = T.S("db_no_host"); return; }
		_source = source;
		// Any entry with the same id is removed and the edited source is appended, so an edit
		// replaces it and a new source is added.
		var list = new List<ServerSource>(_all.Where(s => s.Id != source.Id)) { source };
		Store(list);
		Refresh(source.Id);
	}

	void OnDelete(object sender, RoutedEventArgs e)
	{
		if (List.SelectedItem is not ServerSource source
			|| !Notice.Confirm(this, T.S("db_delete", source.Name), NoticeKind.Question, T.S("db_title"))) return;
		Store(_all.Where(s => s.Id != source.Id).ToList());
		Refresh(null);
		Show(new());
	}

	void OnExport(object sender, RoutedEventArgs e) => new DatabaseExportDialog(_all) { Owner = this }.ShowDialog();

	async void OnImport(object sender, RoutedEventArgs e)
	{
		ErrorText.Text = "";
		// The dialog may have closed while the file was being chosen.
		if (await TeamDialog.OpenFile(this) is not { } file || !IsVisible) return;
		// A file with sources is offered for import here; anything else is handed to the main
		// window as sessions.
		if (file.Sources is { } incoming) ConfirmImport(incoming);
		else ((MainWindow)Owner!).ImportSessions(file.Team, this);
	}

	internal void ConfirmImport(List<ServerSource> incoming)
	{
		if (incoming.Count == 0) { ErrorText.Text = T.S("team_invalid"); return; }
		// The detail lists every incoming query, so its SQL can be read before it is accepted.
		if (Notice.Confirm(this, T.S("db_import_confirm", Describe(incoming)), NoticeKind.Question, T.S("db_import"),
			detail: string.Join("\n\n", incoming.Where(s => s.Query is not null).Select(s => s.Name + ":\n" + s.Query))))
			Import(incoming);
	}

	/// <summary>
	/// Lists at most ten sources, each marked as changed when its id is already stored and as new
	/// otherwise, and counts the rest.
	/// </summary>
	internal string Describe(List<ServerSource> incoming) =>
		string.Join("\n", incoming.Take(10).Select(s => $"•  {s.Name} ({T.S(_all.Any(o => o.Id == s.Id) ? "team_changed" : "team_new")})\n" +
			$"    {s.Host}:{s.Port} · {TlsBox.Items[(int)s.Tls]}")) + (incoming.Count > 10 ? $"\n… +{incoming.Count - 10}" : "");

	internal void Import(List<ServerSource> incoming)
	{
		Store(SourceFile.Merge(_all, incoming));
		// The form is reset, and the list then selects the first incoming source.
		_source = new(); Refresh(incoming[0].Id);
	}

	/// <summary>
	/// The list field is replaced before saving, so the dialog and the stored file hold the same
	/// list.
	/// </summary>
	void Store(List<ServerSource> sources)
	{ App.ServerSources.Save(_all = sources); Changed = true; }
}
