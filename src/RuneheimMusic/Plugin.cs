/*
 * Starts the mod when BepInEx calls Awake. It binds every setting as a static config entry, builds
 * the song library from a music folder beside the plugin's DLL and logs what it found. It then
 * adds the settings page, sends every config change to Playback.Refresh, starts loading the combat
 * song early, and applies the assembly's Harmony patches. The static entries are the state that
 * the rest of the mod reads, so Awake binds them before anything else runs.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace RuneheimMusic
{
    /// <summary>The mod's start: its settings, the song library, its settings page and the patches.</summary>
    [BepInPlugin("runeheim.music", "Runeheim Music", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Both are set in Awake, so they stay null until BepInEx has called it; the rest of the
        /// mod logs through Log.
        /// </summary>
        public static Plugin Instance;
        public static ManualLogSource Log;

        /// <summary>
        /// These are static, so patches and the settings page can read them without the plugin
        /// object; each starts at its Bind default and keeps any value it is later set to.
        /// </summary>
        public static ConfigEntry<bool> Enabled, GroupStory, GroupDay, GroupBiomes, GroupFights, GroupPlaces, GroupBosses;
        public static ConfigEntry<bool> CombatMusic, Smooth, LetCalmFinish, Resume;
        public static ConfigEntry<float> Level, CombatLinger, FadeIn, CalmFade, UrgentFade, EndFade;
        public static ConfigEntry<float> FinishWindow, ResumeWindow, PauseMin, PauseMax;

        void Awake()
        {
            Instance = this;
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true, "Off: Valheim's own music.");
            Level = Config.Bind("General", "Level", 100f, "Soundtrack volume, in percent (20 to 150).");
            GroupStory = Config.Bind("Songs", "Story", true, "Menu, intro and credits.");
            GroupDay = Config.Bind("Songs", "Day", true, "Morning and evening.");
            GroupBiomes = Config.Bind("Songs", "Biomes", true, "Biomes, base and sailing.");
            GroupFights = Config.Bind("Songs", "Fights", true, "Combat and raids.");
            GroupPlaces = Config.Bind("Songs", "Places", true, "Dungeons and places.");
            GroupBosses = Config.Bind("Songs", "Bosses", true, "Bosses.");
            CombatMusic = Config.Bind("Songs", "CombatMusic", true, "Plays the combat song while enemies are fighting you.");
            CombatLinger = Config.Bind("Songs", "CombatLinger", 10f, "Seconds the combat song lingers after a fight.");

            Smooth = Config.Bind("Playback", "Smooth", true, "One song at a time, every start and stop faded. Off: Valheim's own playback.");
            FadeIn = Config.Bind("Playback", "FadeIn", 4f, "Fade-in, seconds.");
            CalmFade = Config.Bind("Playback", "CalmFade", 6f, "Calm fade-out, seconds.");
            UrgentFade = Config.Bind("Playback", "UrgentFade", 1.5f, "Fight fade-out, seconds.");
            EndFade = Config.Bind("Playback", "EndFade", 5f, "Ending fade, seconds.");
            LetCalmFinish = Config.Bind("Playback", "LetCalmFinish", true, "Let calm songs finish.");
            FinishWindow = Config.Bind("Playback", "FinishWindow", 45f, "Finish a calm song if this close to its end, seconds.");
            Resume = Config.Bind("Playback", "Resume", true, "Resume interrupted songs.");
            ResumeWindow = Config.Bind("Playback", "ResumeWindow", 300f, "Remember an interrupted song for, seconds.");
            PauseMin = Config.Bind("Playback", "PauseMin", 60f, "Quiet between songs (min), seconds.");
            PauseMax = Config.Bind("Playback", "PauseMax", 180f, "Quiet between songs (max), seconds.");

            // Must run before the log line below, which reads Library.Count and Library.Names; the
            // folder is the DLL's folder plus "music".
            Library.Init(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "music"));
            Log.LogInfo("Found " + Library.Count + " songs, for: " + string.Join(", ", Library.Names));
            MusicSettings.Register(Config);
            // A changed switch or group takes effect on the song that plays.
            Config.SettingChanged += (sender, args) => Playback.Refresh();
            // The combat song starts loading at once; the tests check that it is already loading
            // when Awake returns.
            Library.Warm("combat");
            // Patches the methods that this assembly's Harmony patch classes target; the tests
            // find exactly MusicMan's UpdateCurrentMusic and UpdateMusic patched.
            new Harmony("runeheim.music").PatchAll(typeof(Plugin).Assembly);
        }
    }
}
