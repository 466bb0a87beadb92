/*
 * Checks the mod end to end through the one plugin and music manager that Host starts, driving
 * frames with Host.Run. All tests share that state, so most begin with Host.Quiet, and each one
 * that changes a setting restores it in a finally block. Expected values follow from Host's song
 * files (meadows 120 s, swamp 30 s, home 3 s), its m_currentMusicVolMax of 0.8 and the settings'
 * defaults.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using RuneheimCore;
using RuneheimMusic;
using UnityEngine;
using Xunit;

/// <summary>The jobs, through the started plugin and the stand-in game's frames.</summary>
public class MusicTests
{
    static string Log { get { return Host.Log.ToString(); } }

    static MusicMan.NamedMusic Named(string name) { return Host.Music.m_music.Find(m => m.m_name == name); }

    [Fact]
    public void StartBindsRegistersPatchesAndWarmsCombat()
    {
        // Eight songs: the seven WAV files plus mountain.mp3, which is counted even though it does
        // not decode; menu.flac and levels.json are left out. The log was written at start, before
        // plains.wav is deleted by another test.
        Assert.Contains("Found 8 songs, for: ", Log);
        Assert.Contains(RhSettings.Pages, p => p.Id == "rm_music");
        // Sorted by name, so the order in which patches were applied doesn't matter.
        Assert.Equal(new[] { "UpdateCurrentMusic", "UpdateMusic" }, Harmony.GetAllPatchedMethods().Select(m => m.Name).OrderBy(n => n));
        Assert.True(Host.CombatWarmed);
    }

    [Fact]
    public void LibraryTakesSongFilesAndLevels()
    {
        Assert.Contains("swamp", Library.Names);
        Assert.DoesNotContain("menu", Library.Names);   // .flac isn't played
        // The gain comes from levels.json; swamp is not listed there and gets 1.
        Assert.Equal(0.5f, Library.Gain("meadows"));
        Assert.Equal(1f, Library.Gain("swamp"));
        Host.Quiet();
        // No ocean file exists, yet the sailing song plays, so the library answers "ocean" with
        // the sailing file.
        Host.Run(1, "ocean");
        Assert.Equal("Runeheim sailing", Host.Playing);
    }

    [Fact]
    public void WithoutAMusicFolderTheDllsFolderIsRead()
    {
        // No music folder exists under this directory, so the songs are read from the directory
        // itself. The file named like the DLL is not taken as a song, and the malformed gain
        // "1.2.3" is logged.
        string dll = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dll, "ashlands.mp3"), "");
        File.WriteAllText(Path.Combine(dll, "RuneheimMusic.mp3"), "");
        File.WriteAllText(Path.Combine(dll, "levels.json"), "{\"gain\": {\"ashlands\": 1.2.3}}");
        Library.Init(Path.Combine(dll, "music"));
        Assert.Contains("ashlands", Library.Names);
        Assert.DoesNotContain("RuneheimMusic", Library.Names);
        Assert.Contains("levels.json: ", Log);
        Library.Init(Path.Combine(dll, "none", "music"));
        Assert.Contains("No music folder at " + Path.Combine(dll, "none", "music"), Log);
    }

    [Fact]
    public void GroupSwitchesAndTheOverallSwitchDecideWhatIsOurs()
    {
        // Turning the Day group off drops evening but not meadows; turning Enabled off drops every
        // song.
        Plugin.GroupDay.Value = false;
        Assert.False(Library.Covers("evening"));
        Assert.True(Library.Covers("meadows"));
        Plugin.GroupDay.Value = true;
        Plugin.Enabled.Value = false;
        Assert.False(Library.Covers("meadows"));
        Plugin.Enabled.Value = true;
    }

    [Fact]
    public void ASongLoadsInTheBackgroundWhileThePlayerWaits()
    {
        Host.Quiet();
        // In the first 0.1 s frame the load has only started, and the game's clip is held back.
        // Because the stub finishes requests when they are sent, the next frame plays the song.
        Host.Run(0.1f, "evening");
        Assert.True(Library.Loading("evening"));
        Assert.False(Host.Source.isPlaying);   // not Valheim's meanwhile
        Host.Run(0.1f, "evening");
        Assert.Equal("Runeheim evening", Host.Playing);
    }

    [Fact]
    public void ASongThatFailsIsNotTriedAgainAndValheimsPlays()
    {
        // The file is deleted after start, so loading it fails with an IO error, while
        // mountain.mp3 is read but doesn't decode. In both cases the game's own clip plays, and
        // mountain is neither kept nor retried.
        File.Delete(Path.Combine(Host.Folder, "plains.wav"));
        Host.Quiet();
        Host.Run(0.5f, "plains");
        Assert.Contains("Couldn't load " + Path.Combine(Host.Folder, "plains.wav") + ": ", Log);
        Assert.Equal("Valheim plains", Host.Playing);
        Host.Quiet();
        Host.Run(0.5f, "mountain");
        Assert.Contains("Couldn't read " + Path.Combine(Host.Folder, "mountain.mp3"), Log);
        Assert.Equal("Valheim mountain", Host.Playing);
        Assert.Null(Library.Get("mountain"));
        Assert.False(Library.Loading("mountain"));
    }

    [Fact]
    public void WithSmoothOffTheGamePlaysOurSongAndKeepsItsClips()
    {
        Host.Quiet();
        Library.Warm("swamp");
        // With Smooth off, the game's UpdateMusic plays the song, but the NamedMusic still holds
        // Valheim's clip, so the swap is made on the source.
        Plugin.Smooth.Value = false;
        try
        {
            Host.Run(1, "swamp");
            Assert.Equal("Runeheim swamp", Host.Playing);
            Assert.Equal("Valheim swamp", Named("swamp").m_clips.Single().name);
        }
        finally { Plugin.Smooth.Value = true; }
    }

    [Fact]
    public void ASongFadesInToTheGamesMaximumAtItsLevel()
    {
        Host.Quiet();
        // After 2 s of the 4 s FadeIn, the volume is partway to the 0.8 maximum. By 6 s it has
        // reached the maximum. SmoothStep(0,1,0.8) is 0.64 × 1.4 = 0.896, so the source volume is
        // expected to be 0.896 × 0.5 × 0.8 ≈ 0.358, where 0.5 is the meadows gain.
        Plugin.Level.Value = 80f;
        try
        {
            Host.Run(2, "meadows");
            Assert.Equal("Runeheim meadows", Host.Playing);
            Assert.InRange(Host.Music.m_currentMusicVol, 0.4f, 0.55f);
            Host.Run(4, "meadows");
            Assert.Equal(Host.Music.m_currentMusicVolMax, Host.Music.m_currentMusicVol, 4);
            Assert.Equal(Utils.SmoothStep(0f, 1f, 0.8f) * 0.5f * 0.8f, Host.Source.volume, 4);
        }
        finally { Plugin.Level.Value = 100f; }
    }

    [Fact]
    public void CalmHandoversFadeSlowlyWithAGapAndOthersQuickly()
    {
        // Meadows still sounds 3 s into the 6 s CalmFade. It is silent at 5.5 s, and sailing has
        // started by 8 s. Menu has no file, and the game's menu clip takes over within 1.5 s, the
        // UrgentFade default.
        Host.Quiet();
        Host.Run(6, "meadows");
        Host.Run(3, "sailing");
        Assert.Equal("Runeheim meadows", Host.Playing);
        Host.Run(2.5f, "sailing");
        Assert.Null(Host.Playing);
        Host.Run(2.5f, "sailing");
        Assert.Equal("Runeheim sailing", Host.Playing);
        Host.Run(1.5f, "menu");
        Assert.Equal("Valheim menu", Host.Playing);
    }

    [Fact]
    public void ASongEasesAwayBeforeItsEnd()
    {
        // At 27 s the 30 s swamp song is 3 s from its end, inside the 5 s EndFade, so its volume
        // has dropped below the 0.8 maximum.
        Host.Quiet();
        Host.Run(27, "swamp");
        Assert.InRange(Host.Music.m_currentMusicVol, 0.5f, 0.65f);
    }

    [Fact]
    public void ACalmSongNearItsEndIsPlayedOut()
    {
        // When meadows is first asked for, swamp is at 10 s, with 20 s left, within the 45 s
        // FinishWindow, so it plays on. At 25 s it is still playing; by 31 s it has ended and
        // meadows has started.
        Host.Quiet();
        Host.Run(10, "swamp");
        Host.Run(15, "meadows");
        Assert.Equal("Runeheim swamp", Host.Playing);
        Host.Run(6, "meadows");
        Assert.Equal("Runeheim meadows", Host.Playing);
    }

    [Fact]
    public void AnInterruptedSongGoesOnWhereItGotTo()
    {
        // Meadows is cut at about 30 s by menu and resumed within the 300 s ResumeWindow, so its
        // position picks up from there.
        Host.Quiet();
        Host.Run(30, "meadows");
        Host.Run(2, "menu");
        Assert.Equal("Valheim menu", Host.Playing);
        Host.Run(5, "meadows");
        Assert.Equal("Runeheim meadows", Host.Playing);
        Assert.InRange(Host.Source.time, 30f, 35f);
    }

    [Fact]
    public void CombatPlaysWhileEnemiesAttackAndForTheLingerTime()
    {
        // The timer runs out at 3 s, and the 10 s CombatLinger keeps the song going until about 13
        // s. At 12 s it is still playing, and by 15 s it has faded out.
        Host.Quiet();
        Host.Music.m_combatTimer = 3f;
        Host.Run(2);
        Assert.Equal("Runeheim combat", Host.Playing);
        Host.Run(10);
        Assert.Equal("Runeheim combat", Host.Playing);
        Host.Run(3);
        Assert.Null(Host.Playing);
    }

    [Fact]
    public void NoCombatSongOverAnUrgentOneOrWithItSwitchedOff()
    {
        // An asked-for menu song wins over the fight, and with CombatMusic off a fight brings no
        // song at all.
        Host.Quiet();
        Host.Music.m_combatTimer = 3f;
        Host.Run(2, "menu");
        Assert.Equal("Valheim menu", Host.Playing);
        Host.Quiet();
        Plugin.CombatMusic.Value = false;
        try
        {
            Host.Music.m_combatTimer = 3f;
            Host.Run(2);
            Assert.Null(Host.Playing);
        }
        finally { Plugin.CombatMusic.Value = true; }
    }

    [Fact]
    public void TheQuietBetweenSongsFollowsTheSettings()
    {
        // The minimum is set above the maximum, and after one frame the game's interval fields
        // hold the two values in order, 100 then 300.
        Plugin.PauseMin.Value = 300f;
        Plugin.PauseMax.Value = 100f;
        try
        {
            Host.Run(0.1f);
            Assert.Equal(100f, Host.Music.m_randomMusicIntervalMin);
            Assert.Equal(300f, Host.Music.m_randomMusicIntervalMax);
        }
        finally
        {
            Plugin.PauseMin.Value = 60f;
            Plugin.PauseMax.Value = 180f;
        }
    }

    [Fact]
    public void TheSettingsPageShowsEveryRowAndGreysWhatIsOff()
    {
        RhSettings.Page page = RhSettings.Pages.Single(p => p.Id == "rm_music");
        // Splitting on '\n' also counts lines joined by "\r\n", so the count holds on either
        // platform.
        Assert.Equal(25, page.Show().Split('\n').Length);
        Assert.Contains("Soundtrack volume: 100%", page.Show());
        Assert.DoesNotContain("greyed out", page.Show());
        // Turning LetCalmFinish off greys out the FinishWindow row that depends on it.
        Plugin.LetCalmFinish.Value = false;
        try { Assert.Contains("Finish if this close to the end: 45 s (greyed out)", page.Show()); }
        finally { Plugin.LetCalmFinish.Value = true; }
    }

    [Fact]
    public void SwitchingAGroupOffHandsThePlayingSongBackToValheim()
    {
        Host.Quiet();
        Host.Run(3, "meadows");
        // The change raises SettingChanged, which Plugin sends to Playback.Refresh, and within 8 s
        // the game's clip replaces the mod's meadows.
        Plugin.GroupBiomes.Value = false;
        try
        {
            Host.Run(8, "meadows");
            Assert.Equal("Valheim meadows", Host.Playing);
        }
        finally { Plugin.GroupBiomes.Value = true; }
    }

    [Fact]
    public void RepairForgetsASongThatNoLongerSounds()
    {
        Host.Quiet();
        Library.Warm("home");
        Plugin.Smooth.Value = false;
        try
        {
            Host.Run(1, "home");
            // The 3 s song has ended, but m_currentMusic still names it until the next Update, in
            // which the patched code forgets it.
            MonoBehaviour.Frame(3f);   // the 3 s song has ended
            Assert.Same(Named("home"), Host.Music.m_currentMusic);
            Host.Music.Update();
            Assert.Null(Host.Music.m_currentMusic);
            Host.Run(0.1f, "home");
            Assert.Equal("Runeheim home", Host.Playing);
            // A handover under way is left to Playback.
            MonoBehaviour.Frame(3f);
            // A set m_stopMusic counts as a stop under way, so Repair.Tick keeps the current song
            // even though it no longer sounds.
            Host.Music.m_stopMusic = true;
            Repair.Tick(Host.Music);
            Assert.Same(Named("home"), Host.Music.m_currentMusic);
        }
        finally { Plugin.Smooth.Value = true; }
    }
}
