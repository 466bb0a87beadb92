using UnityEngine;

namespace RuneheimMusic
{
    /// <summary>Mends a torn music state, where the game would wait for a song that no longer sounds.</summary>
    public static class Repair
    {
        /// <summary>A current song that the source no longer plays, with no handover under way,
        /// is forgotten, so that the game's picker can ask for it, or another, again.</summary>
        public static void Tick(MusicMan mm)
        {
            // A queued song or a pending stop means Playback is in the middle of a handover.
            if (Playback.Current(mm) == null || Playback.Queued(mm) != null || Playback.Stopping(mm)) return;
            AudioSource src = Playback.Source(mm);
            // Current returns by reference, so this clears the stored song itself.
            if (src == null || src.clip == null || !src.isPlaying) Playback.Current(mm) = null;
        }
    }
}
