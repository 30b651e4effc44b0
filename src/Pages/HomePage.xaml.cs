/*
 * Drives the home screen: a VPN service held in a static field is shared by every page instance,
 * and its status, log and selected-node events are routed back onto the UI thread. Navigating here
 * does one of two things. While a connection is up or starting, it just redraws the profile card.
 * Otherwise it reloads the subscription config, which may end in a one-time auto-connect. The
 * connect button toggles the connection, and each status change restyles the button, glow ring and
 * proxy card, fetching the public IP once connected.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using AiBoosterWinUI.Core;
using AiBoosterWinUI.Services;

namespace AiBoosterWinUI.Pages
{
    public sealed partial class HomePage : Page
    {
        /// <summary>
        /// Static, so the connection and its state outlive any one page instance; other code
        /// reaches it through VpnServiceInstance.
        /// </summary>
        private static readonly VpnService _vpn = new();
        public static VpnService VpnServiceInstance => _vpn;
        /// <summary>
        /// Static flag that limits auto-connect to a single attempt per process; see
        /// MaybeAutoConnect.
        /// </summary>
        private static bool _autoConnectAttempted;

        public HomePage()
        {
            InitializeComponent();
            // Lets the frame reuse this instance when returning to the page instead of
            // constructing a new one.
            NavigationCacheMode = NavigationCacheMode.Enabled;

            // Each handler posts its work to the DispatcherQueue, so controls are only touched on
            // the UI thread whichever thread raises the event.
            _vpn.StatusChanged += OnStatusChanged;
            _vpn.LogMessage += OnLogMessage;
            _vpn.SelectedNodeChanged += OnSelectedNodeChanged;
            // Draws the state from the current status before any event arrives.
            UpdateUI();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            var status = _vpn.Status;
            // While connected or connecting, the config already loaded is reused and the card is
            // only redrawn; otherwise the subscription is reloaded without awaiting, which may
            // lead to auto-connect.
            if (status == ConnectionStatus.Connected || status == ConnectionStatus.Connecting)
                RenderProfileCard();
            else
                _ = LoadSubscription();
        }

        private async Task LoadSubscription()
        {
            ProfileName.Text = "Loading...";
            ProfileInfo.Text = "Checking account...";

            // Progress text from ReloadAsync is posted to the dispatcher so the label is set on
            // the UI thread; on success msg becomes the card's info line, on failure it is the
            // error shown and logged.
            var (ok, msg) = await ActiveConfig.ReloadAsync(progress =>
                DispatcherQueue.TryEnqueue(() => ProfileInfo.Text = progress));

            if (!ok)
            {
                ProfileName.Text = "Error";
                ProfileInfo.Text = msg;
                TrafficText.Text = "No config loaded";
                LogsPage.AddLog(msg);
                return;
            }

            RenderProfileCard(msg);
            // Only reached after a successful load, so auto-connect never runs against a failed
            // config.
            await MaybeAutoConnect();
        }

        private async Task MaybeAutoConnect()
        {
            if (_autoConnectAttempted) return;
            // Set before the checks below, so the single attempt is used up even when auto-connect
            // is off or a connection already exists.
            _autoConnectAttempted = true;

            if (!AppSettings.Current.AutoConnect) return;
            if (_vpn.Status != ConnectionStatus.Disconnected) return;
            if (!ActiveConfig.HasContent) return;

            LogsPage.AddLog("Auto Connect on Launch is enabled — connecting...");
            await _vpn.Connect(ActiveConfig.Content);
        }

        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Acts as a toggle: an active or starting connection is torn down, and any other
            // status leads to a connect.
            if (_vpn.Status == ConnectionStatus.Connected || _vpn.Status == ConnectionStatus.Connecting)
            {
                await _vpn.Disconnect();
                return;
            }

            // With no config loaded yet, one reload is tried first and the click ends quietly if
            // it still yields nothing, since LoadSubscription already shows the error.
            if (!ActiveConfig.HasContent)
            {
                await LoadSubscription();
                if (!ActiveConfig.HasContent) return;
            }

            await _vpn.Connect(ActiveConfig.Content);
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await LoadSubscription();

        /// <summary>
        /// Leaves the card untouched when no config is loaded. A null info keeps the current info
        /// text. The tier line joins the config tier with the live status, e.g. a premium config
        /// while Connected shows "Premium · Connected".
        /// </summary>
        private void RenderProfileCard(string? info = null)
        {
            if (!ActiveConfig.HasContent) return;

            ProfileName.Text = ActiveConfig.SourceName;
            if (info != null) ProfileInfo.Text = info;

            var tier = ActiveConfig.IsPremium ? "Premium" : "Free";
            TrafficText.Text = _vpn.Status switch
            {
                ConnectionStatus.Connecting => $"{tier} · Connecting...",
                ConnectionStatus.Connected => $"{tier} · Connected",
                _ => $"{tier} · Ready to connect"
            };
        }

        private void ActiveProxyCard_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
            => MainWindow.NavigateTo("proxies");

        private string ActiveNodeLabel()
        {
            var node = AppSettings.Current.SelectedNode;
            // Falls back to a generic label when no node is selected or the setting is blank.
            return !string.IsNullOrWhiteSpace(node) ? node : "Proxy Active";
        }

        // Relabel the active-proxy card and refresh the IP so the header reflects
        // the selected node. Only while connected.
        private void OnSelectedNodeChanged(string tag)
        {
            // Status is checked when the queued work runs, not when the event fired.
            DispatcherQueue.TryEnqueue(() =>
            {
                if (_vpn.Status != ConnectionStatus.Connected) return;
                ActiveProxyText.Text = tag;
                CurrentIpText.Text = "—";
                _ = FetchIp();
            });
        }

        private void OnStatusChanged(ConnectionStatus status)
        {
            // Both calls read _vpn.Status when the queued work runs rather than the status
            // argument, so the UI shows the latest state.
            DispatcherQueue.TryEnqueue(() =>
            {
                UpdateUI();
                RenderProfileCard();
            });
        }

        private void OnLogMessage(string message)
        {
            DispatcherQueue.TryEnqueue(() => LogsPage.AddLog(message));
        }

        private void UpdateUI()
        {
            // The Connecting and Disconnecting cases leave the proxy, IP and delay fields as the
            // previous state set them, and Disconnecting also keeps the previous button colours.
            switch (_vpn.Status)
            {
                case ConnectionStatus.Disconnected:
                    ConnectIcon.Glyph = "\uEA18";
                    ConnectIcon.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
                    ConnectIcon.Visibility = Visibility.Visible;
                    ConnectText.Text = "Tap to Connect";
                    StatusText.Text = "Disconnected";
                    ConnectingRing.IsActive = false;
                    ConnectingRing.Visibility = Visibility.Collapsed;
                    ConnectButton.IsEnabled = true;
                    ActiveProxyText.Text = "Not Connected";
                    CurrentIpText.Text = "—";
                    ProxyTypeText.Text = "";
                    DelayIcon.Visibility = Visibility.Collapsed;
                    DelayText.Visibility = Visibility.Collapsed;
                    SetButtonStyle("#FF4a4d8b", "#664C1D95");
                    break;

                case ConnectionStatus.Connecting:
                    ConnectIcon.Visibility = Visibility.Collapsed;
                    ConnectText.Text = "Connecting...";
                    StatusText.Text = "Establishing secure tunnel...";
                    ConnectingRing.IsActive = true;
                    ConnectingRing.Visibility = Visibility.Visible;
                    // The button is disabled during transitions, so a click cannot start a second
                    // connect or disconnect midway.
                    ConnectButton.IsEnabled = false;
                    SetButtonStyle("#FFFFC107", "#66FFC107");
                    break;

                case ConnectionStatus.Connected:
                    ConnectIcon.Glyph = "\uEA18";
                    ConnectIcon.Foreground = new SolidColorBrush(ParseColor("#FF44a334"));
                    ConnectIcon.Visibility = Visibility.Visible;
                    ConnectText.Text = "Connected";
                    StatusText.Text = "Your connection is secure";
                    ConnectingRing.IsActive = false;
                    ConnectingRing.Visibility = Visibility.Collapsed;
                    ConnectButton.IsEnabled = true;
                    ActiveProxyText.Text = ActiveNodeLabel();
                    ProxyTypeText.Text = _vpn.ProxyAddress;
                    SetButtonStyle("#FF44a334", "#6644a334");
                    // Fired without awaiting; FetchIp fills in the IP and delay fields when the
                    // lookup returns.
                    _ = FetchIp();
                    break;

                case ConnectionStatus.Disconnecting:
                    ConnectText.Text = "Disconnecting...";
                    StatusText.Text = "Closing tunnel...";
                    ConnectButton.IsEnabled = false;
                    ConnectingRing.IsActive = true;
                    ConnectingRing.Visibility = Visibility.Visible;
                    ConnectIcon.Visibility = Visibility.Collapsed;
                    break;

                case ConnectionStatus.Error:
                    ConnectIcon.Glyph = "\uEA39";
                    ConnectIcon.Foreground = new SolidColorBrush(ParseColor("#FFDC3545"));
                    ConnectIcon.Visibility = Visibility.Visible;
                    ConnectText.Text = "Retry";
                    // The service's LastError is shown as is after the prefix.
                    StatusText.Text = "Error: " + _vpn.LastError;
                    ConnectingRing.IsActive = false;
                    ConnectingRing.Visibility = Visibility.Collapsed;
                    ConnectButton.IsEnabled = true;
                    SetButtonStyle("#FFDC3545", "#66DC3545");
                    break;
            }
        }

        /// <summary>
        /// The border takes the solid colour, while the glow ring is a radial gradient that holds
        /// the glow colour out to half the radius and fades to a fully transparent colour (alpha
        /// 00) at the edge.
        /// </summary>
        private void SetButtonStyle(string borderHex, string glowHex)
        {
            var borderColor = ParseColor(borderHex);
            var glowColor = ParseColor(glowHex);
            ConnectButton.BorderBrush = new SolidColorBrush(borderColor);
            GlowRing.Fill = new RadialGradientBrush
            {
                GradientStops = {
                    new GradientStop { Color = glowColor, Offset = 0.5 },
                    new GradientStop { Color = ParseColor("#000F0A1E"), Offset = 1.0 }
                }
            };
        }

        /// <summary>
        /// Accepts an optional leading '#'. Eight hex digits are read as AARRGGBB; otherwise the
        /// first six are read as RRGGBB with alpha 255. For example, "#6644a334" gives A=0x66
        /// (102), R=0x44 (68), G=0xA3 (163), B=0x34 (52). Fewer than six digits throws from
        /// Substring.
        /// </summary>
        private static Color ParseColor(string hex)
        {
            hex = hex.TrimStart('#');
            if (hex.Length == 8)
                return Color.FromArgb(
                    byte.Parse(hex[..2], System.Globalization.NumberStyles.HexNumber),
                    byte.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
                    byte.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber),
                    byte.Parse(hex.Substring(6, 2), System.Globalization.NumberStyles.HexNumber));
            return Color.FromArgb(
                255,
                byte.Parse(hex[..2], System.Globalization.NumberStyles.HexNumber),
                byte.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
                byte.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber));
        }

        /// <summary>
        /// The response is scanned as text rather than parsed as JSON, and the controls are written
        /// inside the dispatcher callback; any exception from the lookup is swallowed, so the IP
        /// field keeps what it showed before.
        /// </summary>
        private async Task FetchIp()
        {
            try
            {
                var ipJson = await _vpn.GetPublicIp();
                DispatcherQueue.TryEnqueue(() =>
                {
                    // A response without a query key is shown raw, cut to its first 50 characters.
                    if (ipJson.Contains("\"query\""))
                    {
                        // The pattern "query":" is 9 characters, so a missed IndexOf gives -1 + 9
                        // = 8; the start > 8 check rejects that, and the value runs to the next
                        // quote.
                        var start = ipJson.IndexOf("\"query\":\"") + 9;
                        var end = ipJson.IndexOf("\"", start);
                        if (start > 8 && end > start)
                            CurrentIpText.Text = ipJson[start..end];
                    }
                    else
                        CurrentIpText.Text = ipJson.Length > 50 ? ipJson[..50] : ipJson;

                    if (ipJson.Contains("\"country\""))
                    {
                        // Same scan for "country":" (11 characters, so a miss gives 10); when
                        // found, the country is appended after the IP with a " · " separator.
                        var cStart = ipJson.IndexOf("\"country\":\"") + 11;
                        var cEnd = ipJson.IndexOf("\"", cStart);
                        if (cStart > 10 && cEnd > cStart)
                            CurrentIpText.Text += " · " + ipJson[cStart..cEnd];
                    }

                    // The delay indicator shows "OK" after any response, whatever was parsed.
                    DelayIcon.Visibility = Visibility.Visible;
                    DelayText.Text = "OK";
                    DelayText.Visibility = Visibility.Visible;
                });
            }
            catch { }
        }
    }
}
