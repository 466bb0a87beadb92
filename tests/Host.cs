using System;
using System.IO;
using BepInEx;
using RuneheimMusic;
using UnityEngine;

/// <summary>The host's part that the tests share, as the game has one music manager: the plugin
/// started as the example starts it, over a song folder written beside the tests' DLL.</summary>
static class Host
{
    /// <summary>
    /// Deleted and written afresh on each run, so files left or removed by a past run don't count.
    /// </summary>
    public static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "music");
    public static readonly StringWriter Log = new StringWriter();
    /// <summary>
    /// A maximum below 1, so the tests can tell the end of a fade from full volume.
    /// </summary>
    public static readonly MusicMan Music = new MusicMan { m_musicSource = new AudioSource(), m_currentMusicVolMax = 0.8f };
    /// <summary>Was the combat song on its way in as soon as the plugin had started.</summary>
    public static readonly bool CombatWarmed;

    static Host()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        Directory.CreateDirectory(Folder);
        // Lengths the tests rely on: swamp 30 s, evening 10 s, home 3 s.
        Song("meadows", 120);
        Song("swamp", 30);
        Song("combat", 60);
        Song("sailing", 60);
        Song("evening", 10);
        Song("home", 3);
        Song("plains", 10);
        // Files that must not play: an .mp3 that doesn't decode and a .flac, which isn't taken.
        // levels.json halves meadows.
        File.WriteAllText(Path.Combine(Folder, "mountain.mp3"), "not an mp3");
        File.WriteAllText(Path.Combine(Folder, "menu.flac"), "");
        File.WriteAllText(Path.Combine(Folder, "levels.json"), "{\"gain\": {\"meadows\": 0.5}}");
        // The game has a clip for every name, including ocean, which has no file. Only combat
        // loops.
        foreach (string name in new[] { "meadows", "swamp", "combat", "sailing", "ocean", "evening", "home", "plains", "mountain", "menu" })
        {
            AudioClip clip = new AudioClip { name = "Valheim " + name, length = 100f };
            Music.m_music.Add(new MusicMan.NamedMusic { m_name = name, m_clips = new[] { clip }, m_loop = name == "combat" });
        }
        Game.instance = new Game();
        Player.m_localPlayer = new Player();
        // Before Load, so the plugin's log lines land in Log for the tests to read.
        Console.SetOut(Log);
        BaseUnityPlugin.Load<Plugin>();
        // Read at once, before any test can let the load finish.
        CombatWarmed = Library.Loading("combat");
    }

    /// <summary>A silent WAV file: 8-bit mono, 1000 samples a second.</summary>
    static void Song(string name, int seconds)
    {
        using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(Folder, name + ".wav"))))
        {
            w.Write("RIFF"u8);
            // RIFF size: the 36 header bytes after this field plus the data, so 60 s gives 60036.
            w.Write(36 + seconds * 1000);
            w.Write("WAVEfmt "u8);
            // A 16-byte fmt chunk: PCM, 1 channel, 1000 Hz, 1000 bytes a second, 1-byte frames, 8
            // bits.
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(1000);
            w.Write(1000);
            w.Write((short)1);
            w.Write((short)8);
            w.Write("data"u8);
            // The data size over 1000 bytes a second gives the length: 30000 bytes read as 30 s.
            w.Write(seconds * 1000);
            w.Write(new byte[seconds * 1000]);
        }
    }

    public static AudioSource Source { get { return Music.m_musicSource; } }

    /// <summary>The clip that sounds, or null.</summary>
    public static string Playing { get { return Source.isPlaying ? Source.clip.name : null; } }

    /// <summary>Frames of a tenth of a second, in each of which the game's picker asks for the song, if one is named.</summary>
    public static void Run(float seconds, string ask = null)
    {
        // Rounded, so 0.1 s is one frame and 2.5 s is 25.
        for (int i = 0; i < Math.Round(seconds * 10); i++)
        {
            // Clock first, then the ask, then the update, the same order as the example.
            MonoBehaviour.Frame(0.1f);
            if (ask != null) Music.StartMusic(ask);
            Music.Update();
        }
    }

    /// <summary>Silence, and a long frame for whatever lingers (a fight, a remembered song) to pass.</summary>
    public static void Quiet()
    {
        Source.Stop();
        Music.m_queuedMusic = null;
        Music.m_currentMusic = null;
        Music.m_stopMusic = false;
        Music.m_combatTimer = 0f;
        // One 1000 s frame outlasts the 300 s resume window and the combat linger. The update
        // after it lets the mod see the quiet.
        MonoBehaviour.Frame(1000f);
        Music.Update();
    }
}
