using System.IO;
using System.Windows;
using RalviTec.Core;
using RalviTec.Core.Licensing;
using RalviTec.Core.Localization;
using RalviTec.Core.Sessions;
using RalviTec.Core.Ssh;
using RalviTec.Core.Team;

namespace RalviTec.App;

/// <summary>The main program: its stores, its licence state, and the start that sets them going.</summary>
public partial class App : Application
{
    public static SessionStore Sessions { get; } = new(AppPaths.File("sessions.json"));
    public static CredentialStore Credentials { get; } = new(AppPaths.File("credentials.dat"), new DpapiProtector());
    public static KnownHosts KnownHosts { get; } = new(AppPaths.File("known-hosts.json"));
    public static EncryptedList<ServerSource> ServerSources { get; } = new(AppPaths.File("server-sources.dat"), new DpapiProtector());
    public static LicenseManager License { get; } = new(AppPaths.File("license.key"));
    public static Trial Trial { get; } = new(AppPaths.File("trial.json"), () => DateOnly.FromDateTime(DateTime.Today));
    public static Entitlements Entitlements { get; } = new(License, Trial);
    public static ConnectionSlots Slots { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalviTec", "Slots"),
        () => Entitlements.UnlimitedConnections);
    public static bool IsAdmin { get; } = LocalShells.IsElevated;
    public static ClipboardHistory Clips { get; } = new();

    private void OnStartup(object sender, StartupEventArgs e)
    {
        // UI-thread errors are shown and marked handled, so open sessions survive them.
        DispatcherUnhandledException += (_, error) =>
        {
            Notice.ShowError(error.Exception, "RalviTec");
            error.Handled = true;
        };
        Texts.Initialize();
        Theme.Initialize();
        TerminalControl.SetFontSize(AppSettings.Load().FontSize);
        License.Load();
        Trial.Load();
        // Every installation answers once whether it is for private or business use.
        if (Trial.Usage is null && new UsageDialog().ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        var window = new MainWindow();
        window.Closed += (_, _) => Shutdown();
        MainWindow = window;
        window.Show();
        // An elevated relaunch names the shell to open; it is looked up again here, so only a
        // shell this copy finds itself is started.
        if (e.Args is [LocalShells.AdminOption, var name, ..]
            && LocalShells.Find().FirstOrDefault(s => s.Name == name) is { } shell)
            window.Open(new SessionView(shell));
    }

    /// <summary>About RalviTec, with the licence that is in force.</summary>
    public static void ShowAbout(Window owner)
    {
        var details = new List<KeyValuePair<string, string>>();
        void Add(string key, string value) => details.Add(new(T.S(key), value));
        if (License.Current?.License is { } license)
        {
            Add("license_licensee", license.Licensee);
            Add("license_edition", license.Edition);
            Add("license_seats", license.Seats.ToString());
            Add("license_expires", license.Expires?.ToString("d") ?? T.S("license_never"));
            Add("license_status", T.S(License.IsLicensed ? "license_valid" : "license_expired"));
        }
        else if (Trial.IsActive) Add("license_edition", T.S("trial_left", Trial.DaysLeft));
        else Add("license_edition", T.S("license_free", ConnectionSlots.FreeLimit));
        InfoWindow.Open(owner, "RalviTec", "Assets/ralvitec.ico", T.S("about_text"), details, afterInstall: () => Current.Shutdown());
    }
}
