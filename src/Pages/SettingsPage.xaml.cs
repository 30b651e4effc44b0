/*
 * Binds the settings page to the shared AppSettings object and shows the account and subscription
 * state. On Loaded, stored values are copied into the controls while _loading is set, so change
 * handlers ignore those assignments. Each handler then writes one setting back, saves it, and
 * either applies it right away (system proxy) or flags a live connection for restart. The account
 * section restores the session and fetches the subscription status, signs in with an emailed
 * one-time code, runs a browser checkout that polls for payment, and removes the premium config
 * after sign-out or account deletion.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AiBoosterWinUI.Core;
using AiBoosterWinUI.Services;

namespace AiBoosterWinUI.Pages;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Captured once when the page is built; every handler changes and saves this same object.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Current;
    /// <summary>
    /// True only while SettingsPage_Loaded fills the controls, because setting IsOn, Text or
    /// SelectedIndex can raise the change events. Without it, just opening the page would re-save
    /// every value and mark a live connection dirty.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Loaded can fire again each time the page re-enters the visual tree. This flag keeps the four
    /// code-attached handlers from being subscribed twice, which would make each one run twice per
    /// event.
    /// </summary>
    private bool _handlersAttached;

    public SettingsPage()
    {
        this.InitializeComponent();
        // Controls are filled in Loaded, not here, so every load re-reads the current settings.
        this.Loaded += SettingsPage_Loaded;
    }

    private void SettingsPage_Loaded(object sender, RoutedEventArgs e)
    {
        _loading = true;
        try
        {
            EnableTunToggle.IsOn = _settings.EnableTun;
            SystemProxyToggle.IsOn = _settings.SystemProxy;
            AutoConnectToggle.IsOn = _settings.AutoConnect;
            MixedPortBox.Text = _settings.MixedPort.ToString();
            DnsBox.Text = _settings.Dns;
            // An unrecognised stored level selects index 2, which is info.
            LogLevelBox.SelectedIndex = LogLevelToIndex(_settings.LogLevel);

            if (!_handlersAttached)
            {
                _handlersAttached = true;
                AutoConnectToggle.Toggled += AutoConnectToggle_Toggled;
                MixedPortBox.LostFocus += MixedPortBox_LostFocus;
                DnsBox.LostFocus += DnsBox_LostFocus;
                LogLevelBox.SelectionChanged += LogLevelBox_SelectionChanged;
            }
        }
        finally
        {
            // Reset in finally so an exception while filling the controls can't leave every
            // handler muted.
            _loading = false;
        }
        // Fire-and-forget: the account refresh goes on after Loaded returns, and the panels update
        // when it finishes.
        _ = RefreshAccountUiAsync();
    }

    /// <summary>
    /// Must stay the inverse of IndexToLogLevel and follow the combo order trace, debug, info,
    /// warn, error. For example, "warn" gives 3 and 3 gives "warn" again.
    /// </summary>
    private static int LogLevelToIndex(string level) => level switch
    {
        "trace" => 0,
        "debug" => 1,
        "warn" => 3,
        "error" => 4,
        _ => 2, // info
    };

    /// <summary>
    /// Any other index, including -1 when nothing is selected, maps to "info".
    /// </summary>
    private static string IndexToLogLevel(int index) => index switch
    {
        0 => "trace",
        1 => "debug",
        3 => "warn",
        4 => "error",
        _ => "info",
    };

    private void EnableTunToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.EnableTun = EnableTunToggle.IsOn;
        _settings.Save();
        NotifyRestartNeeded();
    }

    private void SystemProxyToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.SystemProxy = SystemProxyToggle.IsOn;
        _settings.Save();
        // Applied at once rather than on restart, passing whether the VPN is connected right now.
        SystemProxyManager.Apply(
            _settings, HomePage.VpnServiceInstance.Status == ConnectionStatus.Connected, null);
    }

    private void AutoConnectToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.AutoConnect = AutoConnectToggle.IsOn;
        // Saved only: unlike the other settings here, it doesn't call NotifyRestartNeeded.
        _settings.Save();
    }

    private void MixedPortBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Only 1–65535 is accepted. "8080" stores 8080, while "0", "70000" or "abc" keep the old
        // port. Save and the restart flag still run either way.
        if (int.TryParse(MixedPortBox.Text?.Trim(), out var p) && p is >= 1 and <= 65535)
            _settings.MixedPort = p;
        _settings.Save();
        // Reflect the validated/normalized value (reverts garbage input to the old port).
        MixedPortBox.Text = _settings.MixedPort.ToString();
        NotifyRestartNeeded();
    }

    private void DnsBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Not checked: an empty box stores an empty string.
        _settings.Dns = DnsBox.Text?.Trim() ?? "";
        _settings.Save();
        DnsBox.Text = _settings.Dns; // show the value actually in effect
        NotifyRestartNeeded();
    }

    private void LogLevelBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        _settings.LogLevel = IndexToLogLevel(LogLevelBox.SelectedIndex);
        _settings.Save();
        NotifyRestartNeeded();
    }

    /// <summary>
    /// Only a Connected connection is marked; in any other state nothing is flagged.
    /// </summary>
    private void NotifyRestartNeeded()
    {
        // Config-affecting settings only take effect after the running
        // connection is restarted.
        if (HomePage.VpnServiceInstance.Status == ConnectionStatus.Connected)
            HomePage.VpnServiceInstance.MarkSettingsDirty();
    }

    // ---------------- Account & subscription ----------------

    private async Task RefreshAccountUiAsync()
    {
        // The session is restored first so IsSignedIn is correct. Subscription status is only
        // fetched when signed in, and the panels update after both.
        await AccountService.Shared.RestoreAsync();
        if (AccountService.Shared.IsSignedIn)
            await SubscriptionService.Shared.GetStatusAsync();
        UpdateAccountUi();
    }

    private void UpdateAccountUi()
    {
        var acct = AccountService.Shared;
        if (acct.IsSignedIn)
        {
            // Falls back to "Signed in" when no email is known.
            AccountStatusText.Text = acct.Email ?? "Signed in";
            bool premium = SubscriptionService.Shared.IsPremium;
            PremiumStatusText.Text = premium ? "Premium — active" : "Free plan";
            LoginPanel.Visibility = Visibility.Collapsed;
            AccountPanel.Visibility = Visibility.Visible;
            UpgradeButton.Visibility = premium ? Visibility.Collapsed : Visibility.Visible;
            UpgradeTermsText.Visibility = premium ? Visibility.Collapsed : Visibility.Visible;
            // IsEnabled, not Visibility.Collapsed: hiding an interactive control
            // the user may be clicking right now is disruptive. The non-interactive
            // terms text is fine to collapse.
            UpgradeButton.IsEnabled = !SubscriptionService.Shared.CheckoutPending;
        }
        else
        {
            // The signed-out branch changes only the status texts and the two panels.
            AccountStatusText.Text = "Not signed in";
            PremiumStatusText.Text = "Free plan — sign in to upgrade";
            LoginPanel.Visibility = Visibility.Visible;
            AccountPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// One shared InfoBar: each call replaces the message shown before.
    /// </summary>
    private void ShowAccountInfo(string message, InfoBarSeverity severity)
    {
        AccountInfoBar.Message = message;
        AccountInfoBar.Severity = severity;
        AccountInfoBar.IsOpen = true;
    }

    private async void SendCodeButton_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text?.Trim() ?? "";
        // Only a rough check, non-empty and containing '@'; "a@" passes.
        if (email.Length == 0 || !email.Contains('@'))
        {
            ShowAccountInfo("Enter a valid email address first.", InfoBarSeverity.Warning);
            return;
        }
        // Disabled to block duplicate sends; finally re-enables it even if the request throws.
        SendCodeButton.IsEnabled = false;
        try
        {
            var (ok, error) = await AccountService.Shared.SendEmailOtpAsync(email);
            // When ok is false, the returned error is assumed to be non-null.
            ShowAccountInfo(ok ? "Code sent — check your inbox." : error!,
                            ok ? InfoBarSeverity.Success : InfoBarSeverity.Error);
        }
        finally { SendCodeButton.IsEnabled = true; }
    }

    private async void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text?.Trim() ?? "";
        var token = OtpBox.Text?.Trim() ?? "";
        if (email.Length == 0 || token.Length == 0)
        {
            ShowAccountInfo("Enter your email and the code you received.", InfoBarSeverity.Warning);
            return;
        }
        SignInButton.IsEnabled = false;
        try
        {
            var (ok, error) = await AccountService.Shared.VerifyEmailOtpAsync(email, token);
            if (ok)
            {
                // Status is fetched before UpdateAccountUi so the premium text and the Upgrade
                // button reflect the new account.
                await SubscriptionService.Shared.GetStatusAsync();
                UpdateAccountUi();
                ShowAccountInfo(
                    SubscriptionService.Shared.IsPremium
                        ? "Signed in — Premium active. Open Home to load the premium config." : "Signed in.",
                    InfoBarSeverity.Success);
            }
            else ShowAccountInfo(error!, InfoBarSeverity.Error);
        }
        finally { SignInButton.IsEnabled = true; }
    }

    private async void UpgradeButton_Click(object sender, RoutedEventArgs e)
    {
        // Claims the single checkout slot and gets the token passed to polling. When the claim
        // fails, nothing was begun, so this return sits outside the try and EndCheckout is not
        // called.
        if (!SubscriptionService.Shared.TryBeginCheckout(out var ct))
        {
            ShowAccountInfo("A checkout is already in progress — finish it in your browser.", InfoBarSeverity.Warning);
            return;
        }
        UpgradeButton.IsEnabled = false;
        try
        {
            // A null result means the checkout session could not be created.
            var checkout = await SubscriptionService.Shared.CreateCheckoutAsync();
            if (checkout is null)
            {
                ShowAccountInfo("Could not start checkout — try again.", InfoBarSeverity.Error);
                return;
            }
            if (!SubscriptionService.OpenInBrowser(checkout.Url))
            {
                ShowAccountInfo("Could not open the browser.", InfoBarSeverity.Error);
                return;
            }
            ShowAccountInfo("Complete the payment in your browser — waiting for confirmation…", InfoBarSeverity.Informational);
            // Waits up to 10 minutes for payment and returns whether it was confirmed.
            bool paid = await SubscriptionService.Shared.PollUntilPaidAsync(checkout.SessionId, TimeSpan.FromMinutes(10), ct);
            if (ct.IsCancellationRequested) return; // page gone — nothing safe to touch
            UpdateAccountUi();
            ShowAccountInfo(
                paid ? "Premium activated. Open Home to load the premium config." : "Payment not confirmed. If you paid, reopen Settings to re-check.",
                paid ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }
        finally
        {
            // Releases the checkout slot on every path after a successful TryBeginCheckout,
            // including the early returns.
            SubscriptionService.Shared.EndCheckout();
            UpgradeButton.IsEnabled = true;
        }
    }

    private async void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        // Premium state is read before SignOut; ForgetPremiumSessionAsync uses it to decide
        // whether to tear the connection down.
        bool wasPremium = ActiveConfig.IsPremium;
        AccountService.Shared.SignOut();
        UpdateAccountUi();
        ShowAccountInfo("Signed out — the free config will be used.", InfoBarSeverity.Informational);
        // The UI is updated first; stopping the connection and deleting the config happen
        // afterwards.
        await ForgetPremiumSessionAsync(wasPremium);
    }

    // Signing out / deleting the account must also drop the premium config the
    // user may be connected with. The connection is stopped first, then the
    // generated config is deleted.
    private static async Task ForgetPremiumSessionAsync(bool wasPremium)
    {
        // Users who were on the free config keep their connection as it is.
        if (!wasPremium) return;
        var vpn = HomePage.VpnServiceInstance;
        // Connecting counts too, so a connection still starting is stopped before its config is
        // deleted.
        if (vpn.Status is ConnectionStatus.Connecting or ConnectionStatus.Connected)
            await vpn.Disconnect();
        vpn.DeleteGeneratedConfig();
    }

    private async void DeleteAccountButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "Delete Account",
            Content = "This permanently deletes your account, servers, and subscription records. "
                    + "It cannot be undone. Cancel any active subscription first, or deletion will be refused.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.XamlRoot,
        };
        // Anything but the Delete button aborts; Close is the default button, so Enter cancels.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // Block double-clicking Delete and signing out while the remote delete
        // is in flight.
        DeleteAccountButton.IsEnabled = false;
        SignOutButton.IsEnabled = false;
        try
        {
            // Captured before the delete, for the same reason as in SignOutButton_Click.
            bool wasPremium = ActiveConfig.IsPremium;
            // Returns null on success, or the error message that is then shown to the user.
            var error = await AccountService.Shared.DeleteAccountAsync();
            UpdateAccountUi();
            ShowAccountInfo(
                error ?? "Account deleted — the free config will be used.",
                error == null ? InfoBarSeverity.Success : InfoBarSeverity.Error);
            // Only off the back of a CONFIRMED remote delete, never on an error.
            if (error == null) await ForgetPremiumSessionAsync(wasPremium);
        }
        finally
        {
            // Both buttons are re-enabled on success and on failure.
            DeleteAccountButton.IsEnabled = true;
            SignOutButton.IsEnabled = true;
        }
    }
}
