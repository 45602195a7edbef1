/*
 * Lets the user install an online WSL image, install one from a local archive, run a check or
 * repair WSL, and installs the WSL base itself when it is missing. Load probes the base once the
 * window is loaded, and the result decides what the install button does. Install, file install and
 * check store a LocalShell in Result through Finish and close the dialog. Base install and repair
 * close it with Result left null, and only when the elevated start was accepted.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RalviTec.App;

public partial class WslDialog : Window
{
    /// <summary>
    /// Set only by Load. It switches OnInstall from installing the selected image to installing the
    /// base.
    /// </summary>
    private bool _baseMissing;

    /// <summary>
    /// Assigned only in Finish. A caller that sees DialogResult true with a null Result got a base
    /// install or a repair.
    /// </summary>
    public LocalShell? Result
    {
        get;
        private set;
    }

    public WslDialog()
    {
        InitializeComponent();
        Root.FlowDirection = T.Direction;
        Loaded += async (_, _) => await Load();
    }

    private async Task Load()
    {
        // Without the WSL base there are no images to browse; the dialog turns
        // into "install the base first".
        _baseMissing = !await WslTools.IsInstalled();
        if (_baseMissing)
        {
            InfoText.Text = T.S("wsl_missing");
            InstallButton.IsEnabled = true;
            return;
        }

        FileButton.IsEnabled = true;
        // Names of WSL shells already present, matched case-insensitively against offer Ids so
        // installed images drop out of the list.
        var present = LocalShells.Find().Where(s => s.IsWsl).Select(s => s.Name)
                                 .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var offers = await WslTools.GetOffers();
        // An empty offer list shows the error text, whether the query failed or nothing could be
        // parsed.
        InfoText.Text = T.S(offers.Count > 0 ? "wsl_install_info" : "wsl_list_error");
        List.ItemsSource = offers.Where(o => !present.Contains(o.Id)).ToList();
    }

    private void OnSelected(object sender, SelectionChangedEventArgs e)
    {
        InstallButton.IsEnabled = List.SelectedItem is not null;
    }

    private void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Installs only when the double-click lands on an element bound to an offer, not on empty
        // list space.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is WslOffer) OnInstall(sender, e);
    }

    private void OnInstall(object sender, RoutedEventArgs e)
    {
        if (_baseMissing)
        {
            if (WslTools.InstallBase()) DialogResult = true;
            return;
        }
        // Nothing happens without a selection, even though the button may be reached by a
        // double-click.
        if (List.SelectedItem is not WslOffer offer) return;
        Finish(WslTools.Install(offer));
    }

    private void OnFile(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "WSL (*.wsl;*.tar;*.tar.gz;*.tar.xz)|*.wsl;*.tar;*.tar.gz;*.tar.xz",
        };
        if (dialog.ShowDialog(this) == true) Finish(WslTools.InstallFile(dialog.FileName));
    }

    /// <summary>The check runs in a shell tab of its own, so its findings stay readable.</summary>
    private void OnCheck(object sender, RoutedEventArgs e) => Finish(WslTools.Check());

    /// <summary>A declined elevation prompt keeps the dialog open.</summary>
    private void OnRepair(object sender, RoutedEventArgs e)
    {
        if (WslTools.Repair()) DialogResult = true;
    }

    private void Finish(LocalShell install)
    {
        Result = install;
        DialogResult = true;
    }
}
