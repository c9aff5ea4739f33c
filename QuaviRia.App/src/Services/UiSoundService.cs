/*
 * Plays short interface cues and a looping ambience track, using one WPF MediaPlayer per sound
 * kind created on first use. EnsureInitialized registers each kind's bundled asset path and
 * fallback tone. GetOrCreatePlayer then copies the asset into a LocalAppData cache folder, or
 * writes a generated sine WAV when no cached copy exists, and opens that file. Each volume is the
 * relevant user slider times a fixed per-sound gain, and hiding the host drives every player to
 * zero. Some cues are throttled by timestamp, and ambience loops only while ambienceRequested
 * stays set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaviRia.App.Services;

public sealed class UiSoundService
{
    /// <summary>
    /// Shared instance; all state below is per instance except handlersRegistered.
    /// </summary>
    public static UiSoundService Shared { get; } = new();

    private enum UiSoundKind
    {
        UpdateFound,
        ClientReady,
        PlayButton,
        PlayButtonHover,
        ShopPurchase,
        ItemSelect,
        LotterySpinStart,
        LotteryReelLand,
        LotteryWinNormal,
        LotteryWinJackpot,
        LotterySlotWin,
        ChestOpen,
        ItemWinChest,
        RewardClaim,
        CelebrationPopout,
        Lightning,
        Sword,
        Bird,
        Ambience
    }

    /// <summary>
    /// The fallback fields describe the tone WriteTone generates when the asset cannot be extracted
    /// and no cached file exists.
    /// </summary>
    private readonly record struct SoundDefinition(
        string FileName,
        string ResourcePath,
        double FallbackFrequency,
        int FallbackDurationMs,
        double FallbackGain);

    /// <summary>
    /// Players are cached per kind; a kind whose setup threw stays absent and is retried on its
    /// next play.
    /// </summary>
    private readonly Dictionary<UiSoundKind, MediaPlayer> players = new();
    private readonly Dictionary<UiSoundKind, SoundDefinition> soundDefinitions = new();
    private readonly Dictionary<UiSoundKind, Uri> soundUris = new();
    /// <summary>
    /// Timestamps for the throttled cues; MinValue lets each cue's first call play.
    /// </summary>
    private DateTime lastUpdateFoundUtc = DateTime.MinValue;
    private DateTime lastClientReadyUtc = DateTime.MinValue;
    private DateTime lastReelLandUtc = DateTime.MinValue;
    private DateTime lastPlayHoverUtc = DateTime.MinValue;
    private DateTime lastItemSelectUtc = DateTime.MinValue;
    private double volume = 0.45;
    private double musicVolume = 0.45;
    private bool musicEnabled = true;
    /// <summary>
    /// Set after StartAmbience has called Play successfully. It blocks repeat starts and is the
    /// condition the MediaEnded handler checks before looping.
    /// </summary>
    private bool ambienceRequested;
    private bool initialized;
    private static bool handlersRegistered;
    private string? soundDirectory;
    private const int SampleRate = 44100;
    private const short BitsPerSample = 16;
    private const short Channels = 1;

    public bool IsHostHidden { get; private set; }

    public void SetHostHidden(bool hidden)
    {
        if (IsHostHidden == hidden) return;
        IsHostHidden = hidden;
        // Ambience is paused to keep its position, while one-shots are stopped. PauseAmbience also
        // clears ambienceRequested, so StartAmbience must be called again after unhiding.
        if (hidden)
        {
            PauseAmbience();
            foreach (var (kind, player) in players)
            {
                try
                {
                    player.Volume = 0;
                    if (kind == UiSoundKind.Ambience) player.Pause(); else player.Stop();
                }
                catch
                { }
            }
        }
        else
        {
            // Only volumes are restored here; no player is restarted.
            UpdatePlayerVolumes();
        }
    }

    /// <summary>Launcher panel click volume.</summary>
    public double Volume
    {
        get => volume;
        set
        {
            // NaN and infinities become 0 (muted); other values are clamped to 0..1.
            volume = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;
            UpdatePlayerVolumes();
        }
    }

    /// <summary>Ambient music volume; at zero the music stays paused.</summary>
    public double MusicVolume
    {
        get => musicVolume;
        set
        {
            musicVolume = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;
            // Levels at or below 0.01 count as muted throughout this class, so the track is paused
            // rather than left running silently.
            if (musicVolume <= 0.01) PauseAmbience();
            UpdatePlayerVolumes();
        }
    }

    public bool MusicEnabled
    {
        get => musicEnabled;
        set
        {
            musicEnabled = value;
            if (!value) PauseAmbience();
            UpdatePlayerVolumes();
        }
    }

    public void EnsureInitialized()
    {
        // Play and StartAmbience call this on every use, so the flag keeps setup to a single run.
        if (initialized) return;
        soundDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RespawnLauncher", "UiSounds");
        Directory.CreateDirectory(soundDirectory);

        // The extracted resources are compact UI sounds; the sine fallback preserves the same
        // short-burst timing if a bundled asset is unavailable from the WPF pack URI.
        RegisterSound(UiSoundKind.UpdateFound, "update-found.mp3", "Assets/Sounds/update-found.mp3", 780, 140, 0.24);
        RegisterSound(UiSoundKind.ClientReady, "client-ready.mp3", "Assets/Sounds/client-ready.mp3", 880, 170, 0.22);
        RegisterSound(UiSoundKind.PlayButton, "play-button-sound.mp3", "Assets/Sounds/play-button-sound.mp3", 520, 95, 0.28);
        RegisterSound(UiSoundKind.PlayButtonHover, "play-button-hover.mp3", "Assets/Sounds/play-button-hover.mp3", 610, 95, 0.18);
        RegisterSound(UiSoundKind.ShopPurchase, "buy-sound.mp3", "Assets/Sounds/buy-sound.mp3", 640, 110, 0.22);
        RegisterSound(UiSoundKind.ItemSelect, "item-select.mp3", "Assets/Sounds/item-select.mp3", 690, 75, 0.18);
        RegisterSound(UiSoundKind.LotterySpinStart, "lottery-spin-start.mp3", "Assets/Sounds/lottery-spin-start.mp3", 420, 120, 0.24);
        RegisterSound(UiSoundKind.LotteryReelLand, "lottery-reel-land.mp3", "Assets/Sounds/lottery-reel-land.mp3", 620, 46, 0.18);
        RegisterSound(UiSoundKind.LotteryWinNormal, "lottery-win-normal.mp3", "Assets/Sounds/lottery-win-normal.mp3", 760, 180, 0.26);
        RegisterSound(UiSoundKind.LotteryWinJackpot, "lottery-win-jackpot.mp3", "Assets/Sounds/lottery-win-jackpot.mp3", 980, 260, 0.28);
        RegisterSound(UiSoundKind.LotterySlotWin, "slot-win.wav", "Assets/Sounds/slot-win.wav", 760, 180, 0.22);
        RegisterSound(UiSoundKind.ChestOpen, "chest-open.mp3", "Assets/Sounds/chest-open.mp3", 500, 220, 0.22);
        RegisterSound(UiSoundKind.ItemWinChest, "item-win-chest.mp3", "Assets/Sounds/item-win-chest.mp3", 830, 90, 0.20);
        RegisterSound(UiSoundKind.RewardClaim, "claim-reward.mp3", "Assets/Sounds/claim-reward.mp3", 880, 160, 0.24);
        RegisterSound(UiSoundKind.CelebrationPopout, "celebration-popout.mp3", "Assets/Sounds/celebration-popout.mp3", 720, 340, 0.22);
        RegisterSound(UiSoundKind.Lightning, "lightening.mp3", "Assets/Sounds/lightening.mp3", 1040, 120, 0.26);
        RegisterSound(UiSoundKind.Sword, "sword.mp3", "Assets/Sounds/sword.mp3", 420, 145, 0.22);
        RegisterSound(UiSoundKind.Bird, "bird.mp3", "Assets/Sounds/bird.mp3", 720, 150, 0.18);
        RegisterSound(UiSoundKind.Ambience, "ambience.mp3", "Assets/Sounds/ambience.mp3", 220, 900, 0.08);

        // The flag is set last, so an exception during setup leaves the service uninitialized and
        // the next call repeats the registration.
        initialized = true;
    }

    /// <summary>
    /// Registering a kind again replaces its definition.
    /// </summary>
    private void RegisterSound(UiSoundKind kind, string fileName, string resourcePath, double fallbackFrequency, int fallbackDurationMs, double fallbackGain) =>
        soundDefinitions[kind] = new(fileName, resourcePath, fallbackFrequency, fallbackDurationMs, fallbackGain);

    public static void RegisterGlobalButtonHandlers()
    {
        if (handlersRegistered) return;
        // Hover is intentionally not global here: custom tiles need one non-looping
        // slide-in cue, while clickable text rows should not chirp on every pointer pass.
        handlersRegistered = true;
    }

    public void StartAmbience()
    {
        // Returns early when ambience is already requested, so repeated calls do not restart the
        // track.
        if (IsHostHidden || !MusicEnabled || MusicVolume <= 0.01 || ambienceRequested) return;

        EnsureInitialized();
        var player = GetOrCreatePlayer(UiSoundKind.Ambience);
        if (player is null) return;

        try
        {
            // The volume is set before Play so the track starts at the current slider level.
            player.Volume = GetEffectiveVolume(UiSoundKind.Ambience);
            player.Play();
            ambienceRequested = true;
        }
        catch
        {
            // If Play throws, the flag stays clear so a later call can retry.
            ambienceRequested = false;
        }
    }

    public void PauseAmbience()
    {
        ambienceRequested = false;
        // There is nothing to pause if the ambience player was never created.
        if (!players.TryGetValue(UiSoundKind.Ambience, out var player)) return;
        try { player.Pause(); }
        catch { }
    }

    public void StopAmbience()
    {
        ambienceRequested = false;
        if (!players.TryGetValue(UiSoundKind.Ambience, out var player)) return;
        try
        {
            player.Stop();
            // Rewinding after Stop makes the next StartAmbience begin at the start of the track,
            // unlike PauseAmbience.
            player.Position = TimeSpan.Zero;
        }
        catch { }
    }

    private void UpdatePlayerVolumes()
    {
        // Only players that already exist are updated. A new player takes its volume from
        // GetEffectiveVolume when it is created and again before each play.
        foreach (var (kind, player) in players)
            player.Volume = GetEffectiveVolume(kind);
    }

    public void PlayUpdateFound()
    {
        var now = DateTime.UtcNow;
        // Update notification and download may both run from a self-check, so do not
        // let a single update machine event turn into a chain of celebratory audio.
        if (now - lastUpdateFoundUtc < TimeSpan.FromSeconds(10)) return;
        lastUpdateFoundUtc = now;
        Play(UiSoundKind.UpdateFound);
    }

    public void PlayClientReady()
    {
        var now = DateTime.UtcNow;
        // A newly started client process can change both its readiness and icon when
        // the first gateway response or process inspection captures the exact endpoint.
        if (now - lastClientReadyUtc < TimeSpan.FromSeconds(8)) return;
        lastClientReadyUtc = now;
        Play(UiSoundKind.ClientReady);
    }

    public void PlayPlayButton() => Play(UiSoundKind.PlayButton);
    public void PlayPlayButtonHover()
    {
        var now = DateTime.UtcNow;
        // With the 220 ms throttle, a second hover 100 ms after the first is dropped, while one at
        // 250 ms plays.
        if (now - lastPlayHoverUtc < TimeSpan.FromMilliseconds(220)) return;
        lastPlayHoverUtc = now;
        Play(UiSoundKind.PlayButtonHover);
    }
    public void PlayShopPurchase() => Play(UiSoundKind.ShopPurchase);
    public void PlayItemSelect()
    {
        var now = DateTime.UtcNow;
        // A 70 ms throttle, so rapid selection changes don't stack cues.
        if (now - lastItemSelectUtc < TimeSpan.FromMilliseconds(70)) return;
        lastItemSelectUtc = now;
        Play(UiSoundKind.ItemSelect);
    }
    public void PlayLotterySpinStart() => Play(UiSoundKind.LotterySpinStart);
    public void PlayLotteryReelLand()
    {
        var now = DateTime.UtcNow;
        // Six reels can settle very close together; keep a faint clack but avoid a wall of clicks.
        if (now - lastReelLandUtc < TimeSpan.FromMilliseconds(45)) return;
        lastReelLandUtc = now;
        Play(UiSoundKind.LotteryReelLand);
    }
    public void PlayLotteryWin(bool jackpot) => Play(jackpot ? UiSoundKind.LotteryWinJackpot : UiSoundKind.LotteryWinNormal);
    public void PlayLotterySlotWin() => Play(UiSoundKind.LotterySlotWin);
    public void PlayChestOpen() => Play(UiSoundKind.ChestOpen);
    public void PlayItemWinChest() => Play(UiSoundKind.ItemWinChest);
    public void PlayRewardClaim() => Play(UiSoundKind.RewardClaim);
    public void PlayCelebrationPopout() => Play(UiSoundKind.CelebrationPopout);
    public void PlayLightning() => Play(UiSoundKind.Lightning);
    public void PlaySword() => Play(UiSoundKind.Sword);
    public void PlayBird() => Play(UiSoundKind.Bird);

    private void Play(UiSoundKind kind)
    {
        // Ambience obeys the music switch and music slider; every other cue obeys only the
        // interface Volume.
        var muted = kind == UiSoundKind.Ambience ? (!MusicEnabled || MusicVolume <= 0.01) : Volume <= 0.01;
        if (IsHostHidden || muted) return;

        EnsureInitialized();
        var player = GetOrCreatePlayer(kind);
        if (player is null) return;

        try
        {
            // Stopping and rewinding first lets a cue that is still sounding restart from the
            // beginning instead of being ignored.
            player.Stop();
            player.Position = TimeSpan.Zero;
            player.Volume = GetEffectiveVolume(kind);
            player.Play();
        }
        catch
        {
            // A UI cue is useful atmosphere, not a reason to interrupt launcher work.
        }
    }

    private MediaPlayer? GetOrCreatePlayer(UiSoundKind kind)
    {
        if (players.TryGetValue(kind, out var player)) return player;
        // Returns null before EnsureInitialized has run, because soundDirectory is still null
        // then.
        if (!soundDefinitions.TryGetValue(kind, out var definition) || soundDirectory is null) return null;

        try
        {
            var soundUri = EnsureResourceSound(soundDirectory, definition.FileName, definition.ResourcePath, definition.FallbackFrequency, definition.FallbackDurationMs, definition.FallbackGain);
            soundUris[kind] = soundUri;

            var newPlayer = new MediaPlayer { Volume = GetEffectiveVolume(kind) };
            newPlayer.Open(soundUri);
            // Only ambience loops. At its end it rewinds and replays if it is still requested,
            // unmuted and visible; otherwise it stays rewound.
            if (kind == UiSoundKind.Ambience)
            {
                newPlayer.MediaEnded += (_, _) =>
                {
                    newPlayer.Position = TimeSpan.Zero;
                    if (!IsHostHidden && MusicEnabled && MusicVolume > 0.01 && ambienceRequested)
                        newPlayer.Play();
                };
                // A media failure clears the request so a later StartAmbience can try again.
                newPlayer.MediaFailed += (_, _) => ambienceRequested = false;
            }

            players[kind] = newPlayer;
            return newPlayer;
        }
        catch
        {
            // Any failure yields null, so the caller plays nothing and this kind is tried again on
            // its next use.
            return null;
        }
    }

    private double GetEffectiveVolume(UiSoundKind kind)
    {
        var perSoundGain = kind switch
        {
            UiSoundKind.Ambience => 0.11,
            // Event volumes are relative to the user's master slider; they should all obey
            // the same panel mute and interface-volume choice.
            UiSoundKind.UpdateFound => 0.72,
            UiSoundKind.ClientReady => 0.66,
            UiSoundKind.PlayButton => 0.76,
            UiSoundKind.PlayButtonHover => 0.18,
            UiSoundKind.ShopPurchase => 0.64,
            UiSoundKind.ItemSelect => 0.34,
            UiSoundKind.LotterySpinStart => 0.72,
            UiSoundKind.LotteryReelLand => 0.42,
            UiSoundKind.LotteryWinNormal => 0.74,
            UiSoundKind.LotteryWinJackpot => 0.82,
            UiSoundKind.LotterySlotWin => 0.68,
            UiSoundKind.ChestOpen => 0.72,
            UiSoundKind.ItemWinChest => 0.48,
            UiSoundKind.RewardClaim => 0.72,
            UiSoundKind.CelebrationPopout => 0.62,
            UiSoundKind.Lightning => 0.62,
            UiSoundKind.Sword => 0.54,
            UiSoundKind.Bird => 0.46,
            _ => 0.45
        };

        // Example: Volume 0.45 with the PlayButton gain 0.76 gives 0.342, and MusicVolume 0.45
        // with the ambience gain 0.11 gives 0.0495. A disabled music switch or a hidden host gives
        // 0.
        var eventVolume = kind == UiSoundKind.Ambience ? (MusicEnabled ? MusicVolume : 0) : Volume;
        return IsHostHidden ? 0 : Math.Clamp(eventVolume * perSoundGain, 0, 1);
    }

    private static Uri EnsureResourceSound(string directory, string fileName, string resourcePath, double fallbackFrequency, int fallbackDurationMs, double fallbackGain)
    {
        var filePath = Path.Combine(directory, fileName);
        // Cache each one-shot to LocalAppData because MediaPlayer opens normal files more
        // reliably than direct pack URIs on some WPF codec and security configurations.
        try
        {
            // The pack URI resolves the resource path inside the running application's resources.
            var resource = Application.GetResourceStream(new Uri($"pack://application:,,,/{resourcePath}", UriKind.Absolute));
            if (resource is not null)
            {
                // Each extraction overwrites the cached file, so the copy on disk matches the
                // bundled asset.
                using (resource.Stream)
                using (var output = File.Create(filePath))
                {
                    resource.Stream.CopyTo(output);
                    return new Uri(filePath, UriKind.Absolute);
                }
            }
        }
        catch
        {
            // Missing or incompatible extracted media should not block launcher startup.
        }

        // Reached when extraction threw or found no resource. An earlier cached copy is reused,
        // and a tone is written under the same file name only if no copy exists.
        if (!File.Exists(filePath)) WriteTone(filePath, fallbackFrequency, fallbackDurationMs, fallbackGain);
        return new Uri(filePath, UriKind.Absolute);
    }

    private static void WriteTone(string path, double frequency, int durationMs, double gain)
    {
        // Integer math: 140 ms gives 44100 × 140 / 1000 = 6174 samples and 12348 data bytes at two
        // bytes per mono sample. Max keeps at least one sample for a zero duration.
        var totalSamples = Math.Max(1, SampleRate * durationMs / 1000);
        var dataBytes = totalSamples * Channels * BitsPerSample / 8;
        using var output = File.Create(path);
        using var writer = new BinaryWriter(output);

        // This writes a 44-byte PCM WAV header. The RIFF size counts everything after its own
        // 8-byte prefix, hence 36 + dataBytes.
        writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36 + dataBytes);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        // A 16-byte fmt chunk with format 1 (uncompressed PCM), followed by byte rate 88200 and
        // block align 2 for mono 16-bit audio at 44100 Hz.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write(Channels);
        writer.Write(SampleRate);
        writer.Write(SampleRate * Channels * BitsPerSample / 8);
        writer.Write((short)(Channels * BitsPerSample / 8));
        writer.Write(BitsPerSample);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        writer.Write(dataBytes);

        for (var i = 0; i < totalSamples; i++)
        {
            var time = i / (double)SampleRate;
            // progress runs from 0 to 1 across the samples; Max avoids division by zero when there
            // is a single sample.
            var progress = i / (double)Math.Max(1, totalSamples - 1);
            // Short sine fade makes all categories one-shot cues instead of persistent hum.
            var envelope = Math.Sin(Math.PI * progress);
            // The half-sine envelope is 0 at both ends and 1 in the middle. The gain caps the
            // peak, so 0.24 keeps samples within about a quarter of full scale.
            var sample = Math.Sin(2 * Math.PI * frequency * time) * envelope * gain;
            // The clamp keeps rounding from passing the 16-bit range before the cast.
            writer.Write((short)Math.Clamp(sample * short.MaxValue, short.MinValue, short.MaxValue));
        }
    }
}
