// The host's part, as the game and BepInEx would play it: loads the mod, gives it the game's music
// manager, and asks for the songs named on the command line in turn (fight: enemies attack).
using System;
using BepInEx;
using RuneheimCore;
using RuneheimMusic;
using UnityEngine;

static class Program
{
    const int FramesPerSecond = 30;

    static void Main(string[] args)
    {
        // The plugin's Awake runs here, before the manager below exists.
        BaseUnityPlugin.Load<Plugin>();
        MusicMan mm = new MusicMan { m_musicSource = new AudioSource() };
        // The combat song is always listed, and looped. "fight" reaches it through the combat
        // timer, not by name, so it gets no entry of its own.
        mm.m_music.Add(Song("combat", true));
        foreach (string name in args)
            if (name != "fight") mm.m_music.Add(Song(name, false));
        Game.instance = new Game();
        Player.m_localPlayer = new Player();
        foreach (RhSettings.Page page in RhSettings.Pages) Console.WriteLine(page.Show());

        foreach (string name in args)
        {
            Console.WriteLine("-- " + name);
            // Each name gets 20 seconds of frames: 20 × 30 = 600.
            for (int frame = 1; frame <= 20 * FramesPerSecond; frame++)
            {
                MonoBehaviour.Frame(1f / FramesPerSecond);
                // Set every frame, because the manager's update counts the timer down by each
                // frame's time.
                if (name == "fight") mm.m_combatTimer = 1f;   // enemies attack
                else mm.StartMusic(name);                     // the game's picker asks for the song
                mm.Update();
                // Every 30th frame, so one line per second of game time.
                if (frame % FramesPerSecond == 0) Console.WriteLine(Show(mm.m_musicSource));
            }
        }
    }

    /// <summary>A game name with a stand-in clip of Valheim's own.</summary>
    static MusicMan.NamedMusic Song(string name, bool loop)
    {
        // The "Valheim " prefix tells the game's clips apart from the mod's in the output.
        AudioClip clip = new AudioClip { name = "Valheim " + name, length = 90f };
        return new MusicMan.NamedMusic { m_name = name, m_clips = new[] { clip }, m_loop = loop };
    }

    static string Show(AudioSource src)
    {
        string what = src.isPlaying ? string.Format("{0} at {1:0.0} s, volume {2:0.00}", src.clip.name, src.time, src.volume) : "quiet";
        return string.Format("{0,6:0.0} s  {1}", Time.time, what);
    }
}
