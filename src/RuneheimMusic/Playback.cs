using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RuneheimMusic
{
    /// <summary>
    /// Replaces choose-and-cut with a smooth soundtrack: one song at a time, faded in and out,
    /// still decided by the game.
    /// </summary>
    [HarmonyPatch]
    public static class Playback
    {
        /// <summary>
        /// These are bound by name to MusicMan's private fields, so the names must match the game's
        /// exactly.
        /// </summary>
        internal static readonly AccessTools.FieldRef<MusicMan, MusicMan.NamedMusic> Queued = AccessTools.FieldRefAccess<MusicMan, MusicMan.NamedMusic>("m_queuedMusic");
        internal static readonly AccessTools.FieldRef<MusicMan, MusicMan.NamedMusic> Current = AccessTools.FieldRefAccess<MusicMan, MusicMan.NamedMusic>("m_currentMusic");
        internal static readonly AccessTools.FieldRef<MusicMan, bool> Stopping = AccessTools.FieldRefAccess<MusicMan, bool>("m_stopMusic");
        internal static readonly AccessTools.FieldRef<MusicMan, AudioSource> Source = AccessTools.FieldRefAccess<MusicMan, AudioSource>("m_musicSource");
        static readonly AccessTools.FieldRef<MusicMan, float> VanillaVol = AccessTools.FieldRefAccess<MusicMan, float>("m_currentMusicVol");
        static readonly AccessTools.FieldRef<MusicMan, float> VanillaMusicVol = AccessTools.FieldRefAccess<MusicMan, float>("m_musicVolume");
        static readonly AccessTools.FieldRef<MusicMan, float> CombatTimer = AccessTools.FieldRefAccess<MusicMan, float>("m_combatTimer");
        static readonly MethodInfo StopMethod = AccessTools.Method(typeof(MusicMan), "StopMusic");

        static float level;      // our own fade, 0..1
        static float gapUntil;   // no new song starts before this
        static bool forceChange;
        static float fadeInTime = 4f;
        static float gain = 1f;                     // our songs' level; Valheim's play as they are
        static float waitSince = -1f;               // for how long a wanted song has been on its way in
        /// <summary>
        /// Starting at -999 keeps the combat song off at the start, since even a 60 s linger has
        /// run out.
        /// </summary>
        static float lastFight = -999f;             // when the game last reported a fight
        static MusicMan.NamedMusic combat;
        /// <summary>
        /// Holds interrupted songs: the clip, where it got to, and when, in unscaled time. Begin
        /// uses an entry once and then drops it.
        /// </summary>
        static readonly Dictionary<MusicMan.NamedMusic, (AudioClip clip, float time, float stamp)> saved
            = new Dictionary<MusicMan.NamedMusic, (AudioClip, float, float)>();
        /// <summary>
        /// Holds the game's clips while our single clip stands in for one update. The postfix puts
        /// them back.
        /// </summary>
        static AudioClip[] swappedClips;

        static bool Smooth { get { return Plugin.Smooth.Value; } }

        /// <summary>Let the game pick the song again on the next update.</summary>
        public static void Refresh()
        {
            forceChange = true;
        }

        /// <summary>
        /// With smooth playback off, the vanilla one runs; we only swap the clip to pick.
        /// With it on, we run the whole thing, but let Valheim do the picking: we read
        /// what it queues and play that.
        /// </summary>
        [HarmonyPatch(typeof(MusicMan), "UpdateMusic")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        static bool UpdateMusic(MusicMan __instance, float dt, ref MusicMan.NamedMusic __state)
        {
            __state = null;
            MusicMan mm = __instance;
            // Keep the game's quiet between songs in step with the settings.
            if (Plugin.Enabled.Value)
            {
                mm.m_randomMusicIntervalMin = Mathf.Min(Plugin.PauseMin.Value, Plugin.PauseMax.Value);
                mm.m_randomMusicIntervalMax = Mathf.Max(Plugin.PauseMin.Value, Plugin.PauseMax.Value);
            }
            // The song coming up is loaded now, not when it starts.
            if (Queued(mm) != null) Library.Warm(Queued(mm).m_name);
            if (!Smooth)
            {
                // For this one update the queued song holds only our clip. Nothing is swapped
                // while our clip is still loading, so the game plays its own.
                MusicMan.NamedMusic chosen = Queued(mm);
                AudioClip song = chosen != null ? Library.Get(chosen.m_name) : null;
                if (song != null)
                {
                    __state = chosen;
                    swappedClips = chosen.m_clips;
                    chosen.m_clips = new[] { song };
                }
                return true;
            }
            try { Play(mm, dt); }
            catch (Exception e) { Plugin.Log.LogWarning("music: " + e.Message); return true; }
            // Returning false skips the game's update. The postfix still runs, with __state null.
            return false;
        }

        [HarmonyPatch(typeof(MusicMan), "UpdateMusic")]
        [HarmonyPostfix]
        static void UpdateMusicDone(MusicMan.NamedMusic __state)
        {
            if (__state != null && swappedClips != null)
            {
                __state.m_clips = swappedClips;
                swappedClips = null;
            }
        }

        static void Play(MusicMan mm, float dt)
        {
            AudioSource src = Source(mm);
            if (src == null) return;
            MusicMan.NamedMusic queued = Queued(mm);
            MusicMan.NamedMusic playing = Current(mm);
            bool sounding = playing != null && src.isPlaying;

            if (forceChange)
            {
                forceChange = false;
                // Re-queuing the playing song sends it through the check below. It goes on if the
                // clip it would get now is the one sounding, and fades out if not, for example
                // after its group is switched off.
                if (sounding && queued == null) Queued(mm) = playing; // let the picker choose now
                queued = Queued(mm);
            }

            if (queued != null || Stopping(mm))
            {
                if (!sounding)
                {
                    // A handover leaves a short quiet gap; respect it.
                    if (Time.unscaledTime < gapUntil) return;
                    // Begin can return without starting a song while our file loads. The queue is
                    // kept, so the song is tried again next frame.
                    if (queued != null) Begin(mm, src, queued);
                    else { src.Stop(); Current(mm) = null; Stopping(mm) = false; level = 0f; }
                    return;
                }
                // A stop while a calm song is playing counts as calm.
                bool calm = Library.IsCalm(playing.m_name) && (queued == null || Library.IsCalm(queued.m_name));
                float rest = src.clip != null ? src.clip.length - src.time : 0f;
                // The queued song is the one already playing: keep it going.
                if (queued != null && queued == playing && WantedClip(queued) == src.clip)
                {
                    Queued(mm) = null; Stopping(mm) = false;
                    Envelope(mm, src, playing, dt);
                    return;
                }
                // A calm song close to its end is played out before the next calm one starts.
                if (calm && queued != null && Plugin.LetCalmFinish.Value && !src.loop && rest <= Plugin.FinishWindow.Value)
                {
                    Envelope(mm, src, playing, dt);
                    return;
                }
                // Calm handovers fade out slowly, others quickly.
                float fall = calm ? Plugin.CalmFade.Value : Plugin.UrgentFade.Value;
                // Level falls by dt/fall per frame, so from 1 it reaches 0 in fall seconds. The
                // 0.1 floor keeps the step finite if a fade is set to 0.
                level = Mathf.MoveTowards(level, 0f, dt / Mathf.Max(0.1f, fall));
                Apply(mm, src, playing);
                if (level <= 0.0001f)
                {
                    // A song is only remembered when a song that isn't calm cuts it off, and only
                    // if it loops or has more than 15 s left.
                    if (Plugin.Resume.Value && queued != null && !Library.IsCalm(queued.m_name))
                    {
                        // Remember where an interrupted song got to, if enough of it is left.
                        if (src.loop || rest > 15f) saved[playing] = (src.clip, src.time, Time.unscaledTime);
                    }
                    src.Stop();
                    Current(mm) = null;
                    // The picker will start the new one on the next frame.
                    if (queued == null) Stopping(mm) = false;
                    // A short breather before the next one.
                    gapUntil = Time.unscaledTime + (calm ? 1.2f : 0.15f);
                }
            }
            else if (sounding)
            {
                Envelope(mm, src, playing, dt);
            }
            else if (playing != null)
            {
                Current(mm) = null; // finished; the game picks the next
            }
        }

        /// <summary>The clip we would play for this song, or null if there is none.</summary>
        static AudioClip WantedClip(MusicMan.NamedMusic m)
        {
            AudioClip clip = Library.Get(m.m_name);
            if (clip == null && (m.m_clips == null || m.m_clips.Length == 0)) return null;
            return clip ?? m.m_clips[0];
        }

        static void Begin(MusicMan mm, AudioSource src, MusicMan.NamedMusic music)
        {
            AudioClip clip = Library.Get(music.m_name);
            if (clip == null && Library.Covers(music.m_name) && Library.Loading(music.m_name))
            {
                // It's on its way in. Don't fall back to Valheim's for this one.
                if (waitSince < 0) waitSince = Time.unscaledTime;
                if (Time.unscaledTime - waitSince < 5f) return;
            }
            waitSince = -1f;
            bool ours = clip != null;
            // While our file is still loading, nothing starts and the queue stays.
            if (clip == null && Library.Covers(music.m_name) && Library.Loading(music.m_name)) return;
            if (clip == null)
            {
                // A song with no clips is dropped from the queue, or it would be tried every
                // frame.
                if (music.m_clips == null || music.m_clips.Length == 0) { Queued(mm) = null; return; }
                clip = music.m_clips[UnityEngine.Random.Range(0, music.m_clips.Length)];
            }
            src.Stop();
            src.clip = clip;
            src.loop = music.m_loop;
            src.volume = 0f;
            src.time = 0f;
            // An interrupted song can go on from where it got to.
            if (saved.TryGetValue(music, out var keep))
            {
                saved.Remove(music);
                // A song resumes only with the same clip, within ResumeWindow, and with more than
                // 10 s to go. It backs up 1.5 s, so a song saved at 95 s restarts at 93.5 s.
                if (keep.clip == clip && Time.unscaledTime - keep.stamp < Plugin.ResumeWindow.Value
                    && keep.time < clip.length - 10f)
                    src.time = Mathf.Max(0f, keep.time - 1.5f);
            }
            src.Play();
            level = 0f;
            // Songs that aren't calm come in faster.
            fadeInTime = Library.IsCalm(music.m_name) ? Plugin.FadeIn.Value : Mathf.Min(Plugin.FadeIn.Value, 1.5f);
            // A level of 0.63 with the volume slider at 120 gives 0.756. The game's own clips
            // ignore the slider.
            gain = ours ? Library.Gain(music.m_name) * Plugin.Level.Value / 100f : 1f;
            Current(mm) = music;
            Queued(mm) = null;
            Stopping(mm) = false;
            music.m_lastPlayedTime = Time.time;
            Plugin.Log.LogInfo("Playing " + music.m_name + (ours ? "" : " (Valheim's)")
                + (src.time > 0 ? string.Format(" from {0:0} s", src.time) : ""));
        }

        static void Envelope(MusicMan mm, AudioSource src, MusicMan.NamedMusic cur, float dt)
        {
            // Our own fade-in, up to the game's current maximum.
            float volume = Mathf.Clamp01(mm.m_currentMusicVolMax);
            level = Mathf.MoveTowards(level, volume, dt / Mathf.Max(0.1f, fadeInTime));
            // The ending: start easing the song away before its last note.
            if (src.clip != null && Plugin.EndFade.Value > 0f)
            {
                float rest = src.clip.length - src.time;
                // With an 8 s ending fade and 4 s left, level is capped at 0.5.
                if (rest < Plugin.EndFade.Value) level = Mathf.Min(level, rest / Plugin.EndFade.Value);
            }
            Apply(mm, src, cur);
        }

        static void Apply(MusicMan mm, AudioSource src, MusicMan.NamedMusic cur)
        {
            // The heard volume is the eased level times the song's own volume, our gain and the
            // game's master music volume.
            src.volume = Utils.SmoothStep(0f, 1f, level) * cur.m_volume
                * gain * MusicMan.m_masterMusicVolume;
            VanillaVol(mm) = level;
            VanillaMusicVol(mm) = cur.m_volume;
        }

        /// <summary>Fix a torn state before reading what to play.</summary>
        [HarmonyPatch(typeof(MusicMan), "UpdateCurrentMusic")]
        [HarmonyPrefix]
        static void RepairFirst(MusicMan __instance)
        {
            Repair.Tick(__instance);
        }

        /// <summary>Combat music: when enemies are attacking us.</summary>
        [HarmonyPatch(typeof(MusicMan), "UpdateCurrentMusic")]
        [HarmonyPostfix]
        static void CombatMusic(MusicMan __instance)
        {
            MusicMan mm = __instance;
            if (!Plugin.Enabled.Value || !Plugin.CombatMusic.Value) return;
            if (Game.instance == null || Player.m_localPlayer == null) return;

            // Remember when the game last reported a fight; the combat song lingers for the set time.
            if (CombatTimer(mm) > 0f) lastFight = Time.time;
            bool wantsCombat = Time.time - lastFight < Plugin.CombatLinger.Value;
            // A pending stop reads as nothing playing, and the queued song wins over the current
            // one.
            string current = Stopping(mm) ? "" : (Queued(mm)?.m_name ?? Current(mm)?.m_name ?? "");
            // A song that is neither calm nor combat, such as a boss or dungeon song, is never
            // replaced by combat.
            bool urgent = current.Length > 0 && current != "combat" && !Library.IsCalm(current);

            if (wantsCombat && !urgent && current != "combat")
            {
                combat = combat ?? mm.m_music.Find(m => m.m_name == "combat");
                if (combat != null && combat.m_enabled) { Queued(mm) = combat; Stopping(mm) = false; }
            }
            else if (!wantsCombat && current == "combat")
            {
                // Let the combat song go, rather than wait out the game's own timer.
                StopMethod.Invoke(mm, null);
            }
        }
    }
}
