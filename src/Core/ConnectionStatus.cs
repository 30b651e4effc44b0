namespace AiBoosterWinUI.Core;

/// <summary>Where the connection stands; VpnService raises StatusChanged on every change.</summary>
public enum ConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error,
}
