// Stand-in for Valheim's assembly: its music manager, and the few other game members the mod reads.
// The names are spelt as the game's; the music manager plays plainly, choose and cut.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MusicMan : MonoBehaviour
{
    public class NamedMusic
    {
        public string m_name;
        public AudioClip[] m_clips;
        public float m_volume = 1f;
        public bool m_loop;
        public bool m_enabled = true;
        public float m_lastPlayedTime;
    }

    public static float m_masterMusicVolume = 1f;
    public List<NamedMusic> m_music = new List<NamedMusic>();
    public NamedMusic m_queuedMusic;
    public NamedMusic m_currentMusic;
    public bool m_stopMusic;
    public AudioSource m_musicSource;
    public float m_currentMusicVol;
    public float m_currentMusicVolMax = 1f;
    public float m_musicVolume = 1f;
    public float m_combatTimer;
    public float m_randomMusicIntervalMin;
    public float m_randomMusicIntervalMax;

    /// <summary>The host's part: the game's picker asks for a song, unless it is current already.</summary>
    public void StartMusic(string name)
    {
        if (m_currentMusic == null || m_currentMusic.m_name != name)
            m_queuedMusic = m_music.Find(m => m.m_name == name);
    }

    /// <summary>The host's part: once a frame.</summary>
    public void Update()
    {
        UpdateCurrentMusic();
        UpdateMusic(Time.deltaTime);
    }

    // Not inlined, so that the mod's patches always run.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCurrentMusic()
    {
        // Only the combat timer runs here; the game's version also picks the music.
        m_combatTimer -= Time.deltaTime;
    }

    /// <summary>Stops what plays, and starts what is queued at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMusic(float dt)
    {
        if (m_stopMusic)
        {
            m_musicSource.Stop();
            m_currentMusic = null;
            m_stopMusic = false;
        }
        if (m_queuedMusic != null)
        {
            m_currentMusic = m_queuedMusic;
            m_queuedMusic = null;
            m_musicSource.Stop();
            m_musicSource.clip = m_currentMusic.m_clips[Random.Range(0, m_currentMusic.m_clips.Length)];
            m_musicSource.loop = m_currentMusic.m_loop;
            m_musicSource.Play();
            m_musicVolume = m_currentMusic.m_volume;
            m_currentMusicVol = m_currentMusicVolMax;
        }
        m_musicSource.volume = m_currentMusicVol * m_musicVolume * m_masterMusicVolume;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void StopMusic()
    {
        m_queuedMusic = null;
        m_stopMusic = true;
    }
}

public class Player
{
    public static Player m_localPlayer;
}

public class Game
{
    public static Game instance;
}

public static class Utils
{
    /// <summary>Smoothstep of x between min and max, clamped.</summary>
    public static float SmoothStep(float min, float max, float x)
    {
        float t = Mathf.Clamp01((x - min) / (max - min));
        return t * t * (3f - 2f * t);
    }
}
