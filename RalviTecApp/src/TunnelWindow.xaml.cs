/*
 * Dialog that lists the tunnels of a shared TunnelSet and lets the user add, remove and, in a live
 * session, switch them on and off. Refresh rebuilds the list as Row records from the set's
 * entries, and the set's Changed event queues a Refresh on the window's dispatcher. Add and Remove
 * go through the set, then Save calls the save callback only while Keep is checked. The handler is
 * detached on Closed so the set stops calling into a closed window.
 */
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using RalviTec.Core.Files;
using RalviTec.Core.Ssh;
using Renci.SshNet.Common;

namespace RalviTec.App;

/// <summary>
/// Port tunnels: add and remove them and, in a live session, switch them on and off;
/// with Keep, changes are saved.
/// </summary>
public partial class TunnelWindow : Window
{
    private readonly TunnelSet _tunnels;
    /// <summary>
    /// When false, rows hide their switch and the status suffix.
    /// </summary>
    private readonly bool _live;
    /// <summary>
    /// Null hides the Keep box, and Save then does nothing.
    /// </summary>
    private readonly Action? _save;

    public TunnelWindow(TunnelSet tunnels, string session, bool live, Action? save)
    {
        InitializeComponent();
        ((FrameworkElement)Content).FlowDirection = T.Direction;
        _tunnels = tunnels;
        _live = live;
        _save = save;
        Title = session.Length > 0 ? $"{T.S("tunnels")} – {session}" : T.S("tunnels");
        KeepBox.Visibility = save is null ? Visibility.Collapsed : Visibility.Visible;

        KindBox.ItemsSource = Enum.GetValues<TunnelKind>().ToDictionary(k => k, KindName);
        KindBox.SelectedValue = TunnelKind.Local;

        _tunnels.Changed += Changed;
        Closed += (_, _) => _tunnels.Changed -= Changed;
        Loaded += (_, _) => PortBox.Focus();
        Refresh();
    }

    /// <summary>A row of the list: the tunnel, its switch, whether to show the error.</summary>
    private sealed record Row(TunnelEntry Entry, bool Enabled, string Title, string Detail, string Error, bool Live)
    {
        public Visibility SwitchVisibility => Live ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ErrorVisibility => Error.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string KindName(TunnelKind kind) => T.S(kind switch
    {
        TunnelKind.Local => "tunnel_local",
        TunnelKind.Remote => "tunnel_remote",
        _ => "tunnel_dynamic",
    });

    private void Refresh()
    {
        // The status suffix reads active when running, "…" when enabled with no error (waiting to
        // start), otherwise off.
        List.ItemsSource = _tunnels.Entries.Select(e => new Row(e, e.Enabled, e.Tunnel.ToString(),
            KindName(e.Tunnel.Kind) + (_live ? " · " + (e.IsRunning ? T.S("tunnel_active") : e.Enabled && e.Error is null ? "…" : T.S("tunnel_off")) : ""),
            Describe(e), _live)).ToList();
    }

    /// <summary>
    /// Socket denial or address-in-use on a stopped tunnel becomes a busy message with the port; an
    /// SshException on a stopped remote tunnel becomes refused. Other errors keep their message
    /// minus control characters and direction marks, capped at 300 characters. No error yields "",
    /// which hides the error line.
    /// </summary>
    private static string Describe(TunnelEntry entry) => entry.Error switch
    {
        SocketException { SocketErrorCode: SocketError.AccessDenied or SocketError.AddressAlreadyInUse } when !entry.IsRunning
            => T.S("tunnel_busy", entry.Tunnel.Port),
        SshException when !entry.IsRunning && entry.Tunnel.Kind == TunnelKind.Remote
            => T.S("tunnel_refused", entry.Tunnel.Port),
        not null => string.Concat(entry.Error.Message.Where(c => !char.IsControl(c) && !LocalName.IsDirectionMark(c)).Take(300)),
        _ => "",
    };

    private void OnKind(object sender, SelectionChangedEventArgs e)
    {
        var kind = (TunnelKind)KindBox.SelectedValue!;
        KindHint.Text = T.S(kind switch
        {
            TunnelKind.Local => "tunnel_local_hint",
            TunnelKind.Remote => "tunnel_remote_hint",
            _ => "tunnel_dynamic_hint",
        });
        // Dynamic tunnels have no target, so the host and target port inputs are hidden.
        HostPanel.Visibility = TargetPanel.Visibility = kind == TunnelKind.Dynamic ? Visibility.Collapsed : Visibility.Visible;
        // Prefills 1080 only when the port box is empty, so a typed port is kept.
        if (kind == TunnelKind.Dynamic && PortBox.Text.Length == 0) PortBox.Text = "1080";
    }

    internal void OnAdd(object sender, RoutedEventArgs e)
    {
        var kind = (TunnelKind)KindBox.SelectedValue!;
        // Brackets are stripped so an entry like "[::1]" is checked and stored as "::1".
        var host = HostBox.Text.Trim().TrimStart('[').TrimEnd(']');
        var target = 0;

        // Checks run in order and only the first failure is shown; target stays 0 for dynamic
        // tunnels.
        if (!Valid(PortBox.Text, out var port)) ErrorText.Text = T.S("err_port");
        else if (kind != TunnelKind.Dynamic && !Valid(TargetPortBox.Text, out target)) ErrorText.Text = T.S("err_port");
        else if (kind != TunnelKind.Dynamic && !Tunnel.IsHost(host)) ErrorText.Text = T.S("err_host");
        else ErrorText.Text = "";
        if (ErrorText.Text.Length > 0) return;

        _tunnels.Add(kind == TunnelKind.Dynamic ? new Tunnel(TunnelKind.Dynamic, port, "", 0, SharedBox.IsChecked == true)
            : new Tunnel(kind, port, host, target, SharedBox.IsChecked == true));
        // Only the port boxes and Shared are reset; the host text is kept for the next entry.
        PortBox.Text = TargetPortBox.Text = "";
        SharedBox.IsChecked = false;
        PortBox.Focus();
        Save();
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        _tunnels.Remove(((Row)((FrameworkElement)sender).DataContext).Entry);
        Save();
    }

    /// <summary>
    /// Toggling goes through the set but does not call Save.
    /// </summary>
    private void OnEnable(object sender, RoutedEventArgs e)
        => _tunnels.Enable(((Row)((FrameworkElement)sender).DataContext).Entry, ((CheckBox)sender).IsChecked == true);

    private void OnKeep(object sender, RoutedEventArgs e) => Save();

    private void Save()
    {
        if (KeepBox.IsChecked == true) _save?.Invoke();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void Changed() => Dispatcher.BeginInvoke(Refresh);

    /// <summary>
    /// Accepts 1 to 65535 after trimming, so "0", "70000" or "abc" all fail.
    /// </summary>
    internal static bool Valid(string text, out int port)
        => int.TryParse(text.Trim(), out port) && port is > 0 and <= 65535;
}
