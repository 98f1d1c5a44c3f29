/*
 * Plays a bundled video over the loading screen when the player joins one dedicated server, chosen
 * by host name and port or by a matching resolved address. WelneDex patches the menu's transition
 * to the main scene; its postfix replaces any earlier JoinFilm with a new one and calls Begin.
 * JoinFilm then waits in LateUpdate until the target is known, prepares the VideoPlayer, and plays
 * it once prepared. OnGUI draws each frame letterboxed over a black screen. Every exit path ends
 * in Dismiss, and OnDestroy detaches the player's events.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Video;

namespace ZenteRix
{
    [BepInPlugin("net.zenterix.valheim.intro", "ZenteRix Intro", "1.1.0")]
    [BepInProcess("valheim")]
    public sealed class WelneDex : BaseUnityPlugin
    {
        internal const string Host = "valheim.host.example";
        internal const ushort Port = 2456;

        static WelneDex instance;
        string moviePath;
        JoinFilm film;

        void Awake()
        {
            // A Null graphics device means nothing can be drawn, so the plugin does nothing.
            if (SystemInfo.graphicsDeviceType ==
                UnityEngine.Rendering.GraphicsDeviceType.Null)
                return;

            moviePath = Path.Combine(
                Path.GetDirectoryName(Info.Location),
                "jalledex-splash.webm");
            // The video must sit beside the plugin assembly; without it, nothing is patched.
            if (!File.Exists(moviePath))
            {
                Logger.LogWarning("JalleDex movie missing. Using the normal join screen.");
                return;
            }

            // Set before patching, so the postfix can always rely on instance being non-null.
            instance = this;
            Harmony.CreateAndPatchAll(
                typeof(JoinPatch),
                Info.Metadata.GUID);
        }

        [HarmonyPatch(typeof(FejdStartup), "TransitionToMainScene")]
        static class JoinPatch
        {
            static void Postfix(FejdStartup __instance, bool ___m_startingWorld)
            {
                // Only one film exists at a time; a repeated transition replaces the earlier one.
                if (instance.film)
                    instance.film.Dismiss();

                var join = __instance.GetServerToJoin();
                // The private m_startingWorld field is injected by Harmony; when it is true, a
                // local world is starting, so no film plays.
                if (___m_startingWorld || join.m_type !=
                    ServerJoinDataType.Dedicated)
                    return;

                var server = join.Dedicated;
                if (server.m_port != Port)
                    return;

                // A trailing dot and letter case are ignored, so "Host." in any case counts as a
                // match.
                bool named = string.Equals(
                    server.m_host?.TrimEnd('.'),
                    Host,
                    StringComparison.OrdinalIgnoreCase);
                NetworkingUtils.IPv6Address selectedAddress = default;
                // If the host name differs, the film goes ahead only if the selection has an IP
                // address that Begin can compare.
                if (!named &&
                    !server.TryGetIPAddress(ref selectedAddress))
                    return;

                var holder = new GameObject("JalleDex join film");
                holder.transform.SetParent(
                    instance.transform,
                    false);
                var film = holder.AddComponent<JoinFilm>();
                instance.film = film;
                try
                {
                    film.Begin(
                        __instance,
                        instance.moviePath,
                        instance.Logger,
                        server,
                        named);
                }
                catch (Exception error)
                {
                    instance.Logger.LogWarning(
                        "Could not start the JalleDex film: " +
                        error.Message);
                    // A failed start still removes the holder object, so no empty film lingers.
                    film.Dismiss();
                }
            }
        }
    }

    internal sealed class JoinFilm : MonoBehaviour
    {
        /// <summary>
        /// Pending until Begin or its lookup decides whether the selected server is the one this
        /// plugin targets.
        /// </summary>
        enum Target
        {
            Pending,
            ZenteRix,
            Other
        }

        /// <summary>
        /// Volatile so LateUpdate sees the value written by the lookup callback, even if that
        /// callback runs on another thread.
        /// </summary>
        volatile Target target;
        FejdStartup origin;
        string moviePath;
        VideoPlayer player;
        BepInEx.Logging.ManualLogSource log;
        /// <summary>
        /// Real time, so pausing or time scaling cannot extend it: 10 seconds to decide and
        /// prepare, then reset to 20 seconds once playback starts.
        /// </summary>
        float deadline;

        internal void Begin(
            FejdStartup menu,
            string path,
            BepInEx.Logging.ManualLogSource logger,
            ServerJoinDataDedicated selected,
            bool named)
        {
            // Stays default if the selection has no address, and then it can only match a resolved
            // address equal to that default.
            NetworkingUtils.IPv6Address address = default;
            origin = menu;
            moviePath = path;
            log = logger;
            deadline = Time.realtimeSinceStartup + 10f;

            if (named)
            {
                target = Target.ZenteRix;
                return;
            }
            selected.TryGetIPAddress(ref address);
            // Resolves the configured host and port and marks the target only if the result equals
            // the selected address; otherwise LateUpdate dismisses the film.
            MultiBackendMatchmaking.GetServerIPAsync(
                new ServerJoinDataDedicated(WelneDex.Host, WelneDex.Port),
                (ok, resolved) => target = ok && resolved.HasValue &&
                                           address.Equals(resolved.Value)
                    ? Target.ZenteRix
                    : Target.Other);
        }

        void Prepare()
        {
            player = gameObject.AddComponent<VideoPlayer>();
            player.playOnAwake = false;
            player.source = VideoSource.Url;
            player.url = new Uri(moviePath).AbsoluteUri;
            // APIOnly leaves frames in player.texture for OnGUI to draw, instead of rendering to a
            // camera.
            player.renderMode = VideoRenderMode.APIOnly;
            player.audioOutputMode = VideoAudioOutputMode.Direct;
            player.prepareCompleted += Prepared;
            player.loopPointReached += Finished;
            player.errorReceived += Failed;
            player.Prepare();
        }

        void Prepared(VideoPlayer ready)
        {
            // The join may have ended while preparing, so the film is not started late.
            if (!isActiveAndEnabled || JoinEnded())
            {
                Dismiss();
                return;
            }

            if (ready.canSetDirectAudioVolume)
                ready.SetDirectAudioVolume(
                    0,
                    Mathf.Clamp01(PlayerPrefs.GetFloat("MasterVolume", 1f)));
            deadline = Time.realtimeSinceStartup + 20f;
            ready.Play();
            log.LogInfo("Playing the JalleDex join film.");
        }

        bool JoinEnded()
        {
            var menu = FejdStartup.instance;
            // A different menu instance or a visible failure panel means this join attempt is
            // over.
            if (menu && (menu != origin ||
                         menu.m_connectionFailedPanel.activeInHierarchy))
                return true;
            if (UnifiedPopup.IsVisible() ||
                ZNet.IsPasswordDialogShowing() ||
                CinematicsManager.IsStartedPlaying())
                return true;

            var network = ZNet.instance;
            if (!network) return false;
            // Hosting a local server, having a local player, shutting down, or any status other
            // than None, Connecting or Connected all end the film.
            return network.IsServer() || Player.m_localPlayer ||
                   (Game.instance && Game.instance.IsShuttingDown()) ||
                   ZNet.GetConnectionStatus() is not
                       ZNet.ConnectionStatus.None and
                       not ZNet.ConnectionStatus.Connecting and
                       not ZNet.ConnectionStatus.Connected;
        }

        void LateUpdate()
        {
            // Escape and JoyButtonB skip at any time, but Jump only skips while the video is
            // playing.
            if (target == Target.Other || JoinEnded() ||
                Time.realtimeSinceStartup >= deadline ||
                ZInput.GetButtonDown("Escape") ||
                ZInput.GetButtonDown("JoyButtonB") ||
                (player && player.isPlaying && ZInput.GetButtonDown("Jump")))
            {
                Dismiss();
                return;
            }

            if (target == Target.ZenteRix && !player)
            {
                // player stays null until Prepare succeeds, so each frame after a decision tries
                // once; a throw goes to Failed, which ignores its first argument.
                try { Prepare(); }
                catch (Exception error) { Failed(player, error.Message); }
            }
        }

        void OnGUI()
        {
            // Drawing only on Repaint avoids drawing again during layout and input events.
            if (!player || !player.isPlaying ||
                Event.current.type != EventType.Repaint ||
                !player.texture) return;

            // The lowest depth puts this above other OnGUI drawing.
            GUI.depth = int.MinValue;
            var screen = new Rect(
                0f,
                0f,
                Screen.width,
                Screen.height);
            GUI.DrawTexture(screen, Texture2D.blackTexture);
            var video = player.texture;
            // Scales to fit without cropping: a 1920x1080 frame on a 1920x1200 screen gives fit =
            // min(1, 1.11) = 1, leaving 60-pixel black bars above and below.
            float fit = Mathf.Min(
                screen.width / video.width,
                screen.height / video.height);
            var area = new Rect(0f, 0f, video.width * fit, video.height * fit);
            area.center = screen.center;
            // The texture is undecoded sRGB. Linear frame buffers otherwise
            // promote it again during composition and wash out the colours.
            bool oldWrite = GL.sRGBWrite;
            try
            {
                GL.sRGBWrite = false;
                Graphics.DrawTexture(area, video);
            }
            finally { GL.sRGBWrite = oldWrite; }
        }

        void Failed(VideoPlayer failed, string reason)
        {
            log.LogWarning(
                "JalleDex film unavailable: " + reason);
            Dismiss();
        }

        void Finished(VideoPlayer finished) => Dismiss();

        internal void Dismiss()
        {
            // Guards against being called twice, as when Failed and LateUpdate both dismiss.
            if (!isActiveAndEnabled) return;
            // Deactivating first stops LateUpdate and OnGUI at once, because Destroy only takes
            // effect at the end of the frame.
            gameObject.SetActive(false);
            Destroy(gameObject);
        }

        void OnDestroy()
        {
            if (!player) return;
            // Detaching the handlers stops late player callbacks from reaching a destroyed
            // component.
            player.prepareCompleted -= Prepared;
            player.loopPointReached -= Finished;
            player.errorReceived -= Failed;
            player.Stop();
        }
    }
}
