using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace RuneheimMusic
{
    /// <summary>Music files found in the folder, and loaded on demand.</summary>
    public static class Library
    {
        /// <summary>
        /// Each group has its own switch in the settings. GroupOn reads the Bosses switch for
        /// anything that falls past the other cases.
        /// </summary>
        public enum Group { Story, Day, Biomes, Fights, Places, Bosses }

        /// <summary>Which folder each game name is played from.</summary>
        static readonly Dictionary<string, Group> Groups = new Dictionary<string, Group>
        {
            // the start of the game
            { "menu", Group.Story }, { "intro", Group.Story }, { "credits", Group.Story },
            // the times of day
            { "morning", Group.Day }, { "evening", Group.Day },
            // the biomes and the open world
            { "meadows", Group.Biomes }, { "blackforest", Group.Biomes }, { "swamp", Group.Biomes },
            { "mountain", Group.Biomes }, { "plains", Group.Biomes }, { "mistlands", Group.Biomes },
            { "ashlands", Group.Biomes }, { "sailing", Group.Biomes },
            { "ocean", Group.Biomes }, { "sailing_ashlands", Group.Biomes }, { "home", Group.Biomes },
            // fights
            { "combat", Group.Fights },
            { "CombatEventL1", Group.Fights }, { "CombatEventL2", Group.Fights },
            { "CombatEventL3", Group.Fights }, { "CombatEventL4", Group.Fights },
            // dungeons and places
            { "forestcrypt", Group.Places }, { "frostcaves", Group.Places },
            { "forestcrypthildir", Group.Places }, { "frostcaveshildir", Group.Places },
            { "plainstower", Group.Places }, { "location_forest", Group.Places },
            { "location_haldor", Group.Places }, { "location_dvergrtower", Group.Places },
            { "location_dvergrexc", Group.Places }, { "location_ashlands_ruins", Group.Places },
            // bosses
            { "boss_eikthyr", Group.Bosses }, { "boss_gdking", Group.Bosses },
            { "boss_bonemass", Group.Bosses }, { "boss_moder", Group.Bosses },
            { "boss_goblinking", Group.Bosses }, { "boss_queen", Group.Bosses },
            { "boss_queen_ambience", Group.Bosses }, { "boss_fader", Group.Bosses },
        };

        /// <summary>The game names the same as another one, so a file does double duty.</summary>
        static readonly Dictionary<string, string> SameAs = new Dictionary<string, string> { { "ocean", "sailing" } };

        /// <summary>The calm songs: played out to the end, and brought back.</summary>
        static readonly HashSet<string> Calm = new HashSet<string>
        {
            "morning", "evening", "meadows", "blackforest", "swamp", "mountain", "plains",
            "mistlands", "ashlands", "deepnorth", "home", "sailing", "ocean", "sailing_ashlands",
        };

        static string dir;
        /// <summary>
        /// Maps a file name without its extension to the full path. Two files that share a name but
        /// differ in extension keep only one entry.
        /// </summary>
        static readonly Dictionary<string, string> files = new Dictionary<string, string>();
        /// <summary>
        /// These maps are keyed by file name after SameAs, so "ocean" and "sailing" share one clip
        /// and one load.
        /// </summary>
        static readonly Dictionary<string, AudioClip> loaded = new Dictionary<string, AudioClip>();
        static readonly HashSet<string> loading = new HashSet<string>();
        /// <summary>
        /// A key is added here after a failed load and is never taken out, so Get won't try that
        /// file again.
        /// </summary>
        static readonly HashSet<string> failed = new HashSet<string>();
        static readonly Dictionary<string, float> gains = new Dictionary<string, float>();

        public static int Count { get { return files.Count; } }

        /// <summary>
        /// If the folder is missing or holds no .mp3 files, its parent is searched instead; only
        /// .mp3 files count for that check. levels.json is read from whichever folder is used.
        /// </summary>
        public static void Init(string folder)
        {
            dir = folder;
            if (!Directory.Exists(dir) || Directory.GetFiles(dir, "*.mp3").Length == 0)
                dir = Path.GetDirectoryName(folder);
            if (!Directory.Exists(dir))
            {
                Plugin.Log.LogWarning("No music folder at " + folder);
                return;
            }
            foreach (string path in Directory.GetFiles(dir))
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext != ".mp3" && ext != ".ogg" && ext != ".wav") continue;
                // Files whose names start with RuneheimMusic are never taken as songs, whatever
                // their extension.
                if (Path.GetFileName(path).StartsWith("RuneheimMusic")) continue;
                files[Path.GetFileNameWithoutExtension(path)] = path;
            }
            ReadLevels(Path.Combine(dir, "levels.json"));
        }

        /// <summary>How much each song is pulled to match the others: {"combat": 0.63}.
        /// Anything missing is heard as it is.</summary>
        static void ReadLevels(string path)
        {
            if (!File.Exists(path)) return;
            try
            {
                string json = File.ReadAllText(path);
                // Only the text after the first "gain" is scanned, and every "name": number pair
                // in it is taken, so {"gain": {"combat": 0.63}} gives combat 0.63. A minus sign or
                // an exponent doesn't match.
                int start = json.IndexOf("\"gain\"");
                if (start < 0) return;
                foreach (Match m in Regex.Matches(json.Substring(start), "\"([^\"]+)\"\\s*:\\s*([0-9.]+)"))
                    gains[m.Groups[1].Value] = float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            }
            catch (Exception e) { Plugin.Log.LogWarning("levels.json: " + e.Message); }
        }

        public static bool IsCalm(string name) { return name != null && Calm.Contains(name); }

        public static IEnumerable<string> Names
        {
            get
            {
                foreach (string name in files.Keys) yield return name;
                // An alias is listed only when the file it points to exists: "ocean" appears only
                // with a "sailing" file.
                foreach (var same in SameAs)
                    if (files.ContainsKey(same.Value)) yield return same.Key;
            }
        }

        /// <summary>
        /// Maps an alias to the file it plays. Other names, and null, pass through.
        /// </summary>
        static string FileKey(string name)
        {
            string target;
            return name != null && SameAs.TryGetValue(name, out target) ? target : name;
        }

        public static bool Covers(string name)
        {
            return Plugin.Enabled.Value && name != null && files.ContainsKey(FileKey(name)) && GroupOn(name);
        }

        /// <summary>Is the group this game name belongs to switched on. Anything not listed here
        /// (a name new to the game) follows the overall switch.</summary>
        static bool GroupOn(string name)
        {
            Group group;
            // "deepnorth" is listed as calm but has no group, so only the overall switch governs
            // it.
            if (!Groups.TryGetValue(name, out group)) return true;
            switch (group)
            {
                case Group.Story: return Plugin.GroupStory.Value;
                case Group.Day: return Plugin.GroupDay.Value;
                case Group.Biomes: return Plugin.GroupBiomes.Value;
                case Group.Fights: return Plugin.GroupFights.Value;
                case Group.Places: return Plugin.GroupPlaces.Value;
                default: return Plugin.GroupBosses.Value;
            }
        }

        /// <summary>How much to pull this song up or down. 1 if it has no level.</summary>
        public static float Gain(string name)
        {
            float g;
            return gains.TryGetValue(FileKey(name) ?? "", out g) ? g : 1f;
        }

        public static AudioClip Get(string name)
        {
            string key = FileKey(name);
            // Covers is checked first, so a loaded clip is still withheld while its group is
            // switched off.
            if (key == null || !Covers(name)) return null;
            AudioClip clip;
            if (loaded.TryGetValue(key, out clip) && clip != null) return clip;
            // Returns null until the clip is in. The loading set stops a key from being started
            // twice. files[key] exists because Covers checked it.
            if (!failed.Contains(key) && loading.Add(key))
                Plugin.Instance.StartCoroutine(Load(key, files[key]));
            return null;
        }

        /// <summary>Is this song on its way in.</summary>
        public static bool Loading(string name) { return loading.Contains(FileKey(name) ?? ""); }

        /// <summary>Start loading a song before it is needed, so the first fight's doesn't wait.</summary>
        public static void Warm(string name)
        {
            if (Covers(name)) Get(name);
        }

        /// <summary>Loads a song file into a clip, in the background.</summary>
        static IEnumerator Load(string key, string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // Only .mp3, .ogg and .wav files reach this, so the MPEG default means .mp3.
            AudioType type = ext == ".ogg" ? AudioType.OGGVORBIS : ext == ".wav" ? AudioType.WAV : AudioType.MPEG;
            // The request needs a URI, so the local path is turned into a file URI.
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
            {
                var dh = (DownloadHandlerAudioClip)req.downloadHandler;
                dh.compressed = true;   // keep the clips compressed where the format allows it
                dh.streamAudio = false;
                yield return req.SendWebRequest();
                // Removed before the result is checked, so Loading turns false whether the load
                // worked or failed.
                loading.Remove(key);
                if (req.result != UnityWebRequest.Result.Success) { failed.Add(key); Plugin.Log.LogWarning("Couldn't load " + path + ": " + req.error); yield break; }
                AudioClip clip = dh.audioClip;
                if (clip == null) { failed.Add(key); Plugin.Log.LogWarning("Couldn't read " + path); yield break; }
                clip.name = "Runeheim " + key;
                loaded[key] = clip;
            }
        }
    }
}
