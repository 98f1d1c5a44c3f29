/*
 * Drives the WelneDex plugin through the stubbed engine: each test loads it with a menu, joins a
 * server and steps frames to see whether the "JalleDex join film" object appears, plays and goes
 * away. Console output is captured so the plugin's log lines can be checked, and Dispose ends any
 * running film with an Escape frame before removing the patches made under the intro id.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

// The patch and stand-ins are process-wide, so the tests share one class.
public sealed class JobTests : IDisposable
{
    readonly StringWriter log = new();
    readonly string video = Path.Combine(AppContext.BaseDirectory, "jalledex-splash.webm");
    readonly ServerJoinDataDedicated target = new("valheim.host.example", 2456);

    /// <summary>
    /// Set before any Load, and the first test compares the whole text, so the Null-device join
    /// there must log nothing.
    /// </summary>
    public JobTests() => Console.SetOut(log);

    public void Dispose()
    {
        ZInput.Press("Escape");
        Engine.Step();
        new Harmony("net.zenterix.valheim.intro").UnpatchAll("net.zenterix.valheim.intro");
    }

    static FejdStartup Load()
    {
        new GameObject("BepInEx_Manager").AddComponent(typeof(ZenteRix.WelneDex));
        return new GameObject("Main menu").AddComponent<FejdStartup>();
    }

    static GameObject Film() => GameObject.Find("JalleDex join film");

    static VideoPlayer Video() => Film()?.GetComponent<VideoPlayer>();

    /// <summary>
    /// At most 100 frames, about 1.6 s at 16 ms each; false if the film goes away or never plays.
    /// </summary>
    static bool Plays()
    {
        for (int frame = 0; frame < 100 && Film(); frame++)
        {
            Engine.Step();
            if (Video()?.isPlaying == true)
                return true;
        }
        return false;
    }

    /// <summary>
    /// With text null the video is just absent; the finally moves it back with overwrite, replacing
    /// any written text.
    /// </summary>
    void WithVideo(string text, Action run)
    {
        File.Move(video, video + ".kept");
        try
        {
            if (text != null)
                File.WriteAllText(video, text);
            run();
        }
        finally { File.Move(video + ".kept", video, true); }
    }

    [Fact]
    public void LoadingNeedsGraphicsAndTheVideo()
    {
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
        Load().JoinServer(target);
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
        WithVideo(null, () => Load().JoinServer(target));
        Assert.False(Film());
        Assert.Equal("[Warning:ZenteRix Intro] JalleDex movie missing. Using the normal join screen.\n", log.ToString());

        Load().JoinServer(target);
        Assert.True(Plays());
    }

    [Fact]
    public void OnlyTheTargetServerPlays()
    {
        var menu = Load();
        foreach (var (host, port, plays) in new[]
                 {
                     ("VALHEIM.HOST.EXAMPLE.", 2456, true), ("valheim.host.example", 2457, false),
                     ("other.example", 2456, false), ("127.0.0.2", 2456, false), ("127.0.0.1", 2456, true)
                 })
        {
            menu.JoinServer(new ServerJoinDataDedicated(host, (ushort)port));
            Assert.True(plays == Plays(), host);
        }

        // The last case still plays: a later transition ends it; a local world or a lobby starts none.
        var first = Film();
        Assert.True(first);
        menu.StartWorld();
        menu.JoinServer(new ServerJoinData(ServerJoinDataType.Lobby));
        Engine.Step();
        // A destroyed object converts to false, and the Step is needed because Destroy takes
        // effect at the end of a frame.
        Assert.False(first || Film());
    }

    [Fact]
    public void PlayingDrawsTheVideoLetterboxedAtTheSetVolume()
    {
        var menu = Load();
        // A saved volume of 2 is expected back as 1, so track 0's volume is capped at 1.
        foreach (var (volume, set) in new[] { (0.25f, 0.25f), (2f, 1f) })
        {
            PlayerPrefs.SetFloat("MasterVolume", volume);
            menu.JoinServer(target);
            Assert.True(Plays());
            Assert.Equal(set, Video().GetDirectAudioVolume(0));
        }
        Assert.Contains("Playing the JalleDex join film.", log.ToString());

        Graphics.drawn.Clear();
        Engine.Step();
        // Black over the whole 1920x1200 screen, then the film fitted to the width at 1080 high,
        // leaving (1200 − 1080) / 2 = 60 above and below, drawn with sRGBWrite off; two draws in
        // all, though OnGUI runs for Layout and Repaint.
        Draw[] drawn =
        [
            new(new Rect(0, 0, 1920, 1200), Texture2D.blackTexture, true, int.MinValue),
            new(new Rect(0, 60, 1920, 1080), Video().texture, false, int.MinValue)
        ];
        Assert.Equal(drawn, Graphics.drawn);
        Assert.True(GL.sRGBWrite);
    }

    [Fact]
    public void EveryWayOutEndsTheFilm()
    {
        var menu = Load();
        var network = new GameObject("ZNet").AddComponent<ZNet>();
        var game = new GameObject("Game").AddComponent<Game>();
        var local = new GameObject("Player").AddComponent<Player>();
        // Each condition holds for a single Step, which must be enough to end the film; 0 is
        // ConnectionStatus.None.
        Action<bool>[] endings =
        [
            on => ZInput.Press(on ? "Escape" : null),
            on => ZInput.Press(on ? "JoyButtonB" : null),
            on => menu.m_connectionFailedPanel.SetActive(on),
            on => UnifiedPopup.m_visible = on,
            on => ZNet.m_passwordDialogShowing = on,
            on => CinematicsManager.m_startedPlaying = on,
            on => network.m_isServer = on,
            on => Player.m_localPlayer = on ? local : null,
            on => game.m_shuttingDown = on,
            on => ZNet.m_connectionStatus = on ? ZNet.ConnectionStatus.ErrorConnectFailed : 0
        ];
        foreach (var ending in endings)
        {
            menu.JoinServer(target);
            var film = Film();
            ending(true);
            Engine.Step();
            ending(false);
            Assert.False(film);
        }

        // Jump skips only while playing, and stops the player.
        menu.JoinServer(target);
        // This press counts during the first Step of Plays, before the player has started, and the
        // film must still play.
        ZInput.Press("Jump");
        Assert.True(Plays());
        var player = Video();
        ZInput.Press("Jump");
        Engine.Step();
        Assert.False(Film() || player.isPlaying);

        menu.JoinServer(target);
        Assert.True(Plays());
        // No frames run while sleeping; the next Advance finds the end passed, so this expects a
        // video under about two seconds.
        Thread.Sleep(2000);
        Assert.False(Plays());

        // Text is not a video, so Prepare fails and errorReceived is raised on a later frame.
        WithVideo("not a video", () =>
        {
            menu.JoinServer(target);
            Assert.False(Plays());
        });
        Assert.Contains("JalleDex film unavailable: ", log.ToString());
    }
}
