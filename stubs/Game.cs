// Stands in for the game: the menu's join, server data, address lookup and join state.
using System.Net;
using System.Runtime.CompilerServices;
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_connectionFailedPanel = new("Connection failed");
    bool m_startingWorld;
    ServerJoinData m_joinServer;

    void Awake()
    {
        instance = this;
        m_connectionFailedPanel.SetActive(false);
    }

    public ServerJoinData GetServerToJoin() => m_joinServer;

    // The host's ways in.
    public void JoinServer(ServerJoinData server)
    {
        m_joinServer = server;
        m_startingWorld = false;
        // TransitionToMainScene is empty here, where the game goes on to load its main scene, so
        // only what patches on it do takes effect.
        TransitionToMainScene();
    }

    public void StartWorld()
    {
        m_startingWorld = true;
        TransitionToMainScene();
    }

    // Not inlined, so that a patch on it always runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void TransitionToMainScene()
    {
    }
}

public enum ServerJoinDataType
{
    Dedicated,
    Lobby
}

public class ServerJoinData(ServerJoinDataType type)
{
    public ServerJoinDataType m_type = type;

    public ServerJoinDataDedicated Dedicated => this as ServerJoinDataDedicated;
}

public sealed class ServerJoinDataDedicated(string host, ushort port) : ServerJoinData(ServerJoinDataType.Dedicated)
{
    public string m_host = host;
    public ushort m_port = port;

    public bool TryGetIPAddress(ref NetworkingUtils.IPv6Address address)
    {
        if (!IPAddress.TryParse(m_host, out var ip))
            return false;
        address = new NetworkingUtils.IPv6Address(ip);
        return true;
    }
}

public static class NetworkingUtils
{
    public readonly record struct IPv6Address(IPAddress Address)
    {
        // IPv4 is held IPv6-mapped, so both forms of one address are equal.
        public IPAddress Address { get; } = Address.MapToIPv6();
    }
}

public static class MultiBackendMatchmaking
{
    // Calls back off the main thread; a name that does not resolve gives no address.
    public static void GetServerIPAsync(
        ServerJoinDataDedicated server,
        Action<bool, NetworkingUtils.IPv6Address?> callback) =>
        Dns.GetHostAddressesAsync(server.m_host).ContinueWith(lookup =>
            callback(lookup.IsCompletedSuccessfully, lookup.IsCompletedSuccessfully
                ? new NetworkingUtils.IPv6Address(lookup.Result[0])
                : null));
}

public static class ZInput
{
    static string pressed;
    static int pressedFrame = -1;

    // The host's way in: a button pressed in this frame.
    public static void Press(string name) => (pressed, pressedFrame) = (name, Time.frameCount);
    /// <summary>
    /// True only for the name given to Press and only within that same frame, where the game reads
    /// real input devices.
    /// </summary>
    public static bool GetButtonDown(string name) => name == pressed && pressedFrame == Time.frameCount;
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorConnectFailed
    }

    public static ZNet instance;
    public static ConnectionStatus m_connectionStatus;
    public static bool m_passwordDialogShowing;
    public bool m_isServer;

    void Awake() => instance = this;

    public bool IsServer() => m_isServer;
    public static bool IsPasswordDialogShowing() => m_passwordDialogShowing;
    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;
}

public static class UnifiedPopup
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class CinematicsManager
{
    public static bool m_startedPlaying;

    public static bool IsStartedPlaying() => m_startedPlaying;
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public bool m_shuttingDown;

    void Awake() => instance = this;

    public bool IsShuttingDown() => m_shuttingDown;
}
