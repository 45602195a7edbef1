using System.Windows;
using RalviTec.Core.Licensing;

namespace RalviTec.App;

/// <summary>
/// The one question every new installation must answer: is this private or commercial use?
/// </summary>
public partial class UsageDialog : Window
{
    public UsageDialog()
    {
        InitializeComponent();
        ((FrameworkElement)Content).FlowDirection = T.Direction;
        PrivateInfo.Text = T.S("usage_private_info", ConnectionSlots.FreeLimit);
        BusinessInfo.Text = T.S("usage_business_info", Trial.Days);
    }

    private void OnPrivate(object sender, RoutedEventArgs e) => Choose(UsageKind.Private);
    private void OnBusiness(object sender, RoutedEventArgs e) => Choose(UsageKind.Business);

    /// <summary>
    /// Record the choice before setting DialogResult, which closes the dialog; closing it any other
    /// way records nothing.
    /// </summary>
    private void Choose(UsageKind usage)
    {
        App.Trial.Choose(usage);
        DialogResult = true;
    }
}
