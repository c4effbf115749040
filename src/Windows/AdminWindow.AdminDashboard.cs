using System;
using System.Windows;
using System.Windows.Controls;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows;

public partial class AdminWindow
{
    private async void BtnToggleTrading_Click(object sender, RoutedEventArgs e)
    {
        // Tag holds whether trading is on, as RefreshAdminTradesAsync last read it. A missing or
        // non-bool Tag counts as off, so the click offers to enable.
        bool wasEnabled = BtnToggleTrading.Tag is bool b && b;
        bool enable = !wasEnabled;
        var msg = enable
            ? "Re-enable player-to-player trading server-wide?"
            : "DISABLE all player-to-player trading server-wide?\nNew proposals + accepts will be refused.";
        if (ThemedDialog.Show(msg, "Trading kill switch", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var r = await ApiHandler.AdminSetTradingEnabledAsync(enable);
        ThemedDialog.Show(r.Message ?? (r.Success ? "OK" : "Failed."), "Trading kill switch");
        // Refresh even after a failure so the button reflects the server's actual state.
        await RefreshAdminTradesAsync();
    }
}
