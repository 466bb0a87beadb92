/*
 * Builds the mod's settings page from Plugin's config entries: a master switch and volume, then
 * per-group song toggles and combat options under Songs, and fade, finish and resume timings under
 * Playback. Most controls are passed a predicate built from another setting, tying them to the
 * master switch, smooth playback or their parent toggle.
 */
using System;
using BepInEx.Configuration;
using RuneheimCore;

namespace RuneheimMusic
{
    /// <summary>Listed where everyone's mods live, in the settings.</summary>
    public static class MusicSettings
    {
        public static void Register(ConfigFile cfg)
        {
            RhSettings.Page p = RhSettings.AddPage("rm_music", "Runeheim Music", "Mods", 120);
            // These lambdas read .Value on each call, so the predicates follow later changes to
            // the settings.
            Func<bool> on = () => Plugin.Enabled.Value;
            Func<bool> smooth = () => Plugin.Smooth.Value;
            // Shows seconds with at most one decimal: 12 becomes "12 s" and 2.5 becomes "2.5 s".
            Func<float, string> Secs = v => string.Format("{0:0.#} s", v);

            p.Info("A new soundtrack for every Valheim music slot. Valheim still decides what plays and "
                + "when; your music volume slider applies as usual.");
            p.Toggle(Plugin.Enabled, "Runeheim soundtrack",
                "Off: Valheim's own music.");
            // A percentage that playback divides by 100 and applies only to the mod's own clips,
            // so 150 plays them at 1.5 times while Valheim's clips stay as they are.
            p.Slider(Plugin.Level, "Soundtrack volume", null, 20, 150, v => string.Format("{0:0}%", v), on);

            p.Section("Songs");
            p.Toggle(Plugin.GroupStory, "Menu, intro and credits", null, on);
            p.Toggle(Plugin.GroupDay, "Morning and evening", null, on);
            p.Toggle(Plugin.GroupBiomes, "Biomes, base and sailing", null, on);
            p.Toggle(Plugin.GroupFights, "Combat and raids", null, on);
            p.Toggle(Plugin.GroupPlaces, "Dungeons and places", null, on);
            p.Toggle(Plugin.GroupBosses, "Bosses", null, on);
            p.Toggle(Plugin.CombatMusic, "Combat music", "Plays the combat song while enemies are fighting you.");
            // Takes the combat toggle as its predicate rather than the master switch.
            p.Slider(Plugin.CombatLinger, "Combat music lingers", null, 4, 60, Secs, () => Plugin.CombatMusic.Value);

            p.Section("Playback");
            p.Toggle(Plugin.Smooth, "Smooth playback",
                "One song at a time, every start and stop faded. Off: Valheim's own playback.");
            p.Slider(Plugin.FadeIn, "Fade-in", null, 0.5f, 12f, Secs, smooth);
            p.Slider(Plugin.CalmFade, "Calm fade-out", null, 1f, 15f, Secs, smooth);
            p.Slider(Plugin.UrgentFade, "Fight fade-out", null, 0.5f, 6f, Secs, smooth);
            p.Slider(Plugin.EndFade, "Ending fade", null, 0f, 15f, Secs, smooth);
            p.Toggle(Plugin.LetCalmFinish, "Let calm songs finish", null, smooth);
            // This predicate needs both smooth playback and the finish toggle to be on.
            p.Slider(Plugin.FinishWindow, "Finish if this close to the end", null, 10f, 180f, Secs,
                () => Plugin.Smooth.Value && Plugin.LetCalmFinish.Value);
            p.Toggle(Plugin.Resume, "Resume interrupted songs", null, smooth);
            p.Slider(Plugin.ResumeWindow, "Remember for", null, 30f, 900f, Secs,
                () => Plugin.Smooth.Value && Plugin.Resume.Value);
            // The quiet between songs.
            p.Slider(Plugin.PauseMin, "Quiet between songs (min)",
                "Only with Valheim's 'Continuous music' off.", 0, 900, Secs, on);
            // Max may be set below min: playback takes the smaller value as the minimum and the
            // larger as the maximum, so 600 and 300 give 300 to 600 s.
            p.Slider(Plugin.PauseMax, "Quiet between songs (max)", null, 0, 1200, Secs, on);
        }
    }
}
