// Stand-in for Unity's engine (UnityEngine): only what RuneheimMusic and its host's part call.
// Plain: no sound is made; a clip is its length, and a source's position runs with the clock.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name;
    }

    public class AudioClip : Object
    {
        /// <summary>Seconds.</summary>
        public float length;
    }

    /// <summary>Plays one clip; its position runs with Time.unscaledTime.</summary>
    public class AudioSource
    {
        public AudioClip clip;
        public bool loop;
        /// <summary>
        /// Not clamped here; Unity keeps a source's volume between 0 and 1.
        /// </summary>
        public float volume = 1f;
        bool playing;
        float startedAt;   // when position 0 was, while playing
        float position;    // where it starts, while stopped

        public bool isPlaying
        {
            get
            {
                // A clip that isn't looped stops at its end.
                if (playing && !loop && Time.unscaledTime - startedAt >= clip.length) Stop();
                return playing;
            }
        }

        public float time
        {
            get
            {
                if (!isPlaying) return position;
                float t = Time.unscaledTime - startedAt;
                return loop && clip.length > 0f ? t % clip.length : t;
            }
            set
            {
                position = value;
                startedAt = Time.unscaledTime - value;
            }
        }

        public void Play()
        {
            if (clip == null) return;
            playing = true;
            startedAt = Time.unscaledTime - position;
        }

        public void Stop()
        {
            playing = false;
            position = 0f;
        }
    }

    /// <summary>The engine's clocks, in seconds; only the frame moves them.</summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            // There is no time scale here, so time and unscaledTime always move together. In
            // Unity, Time.timeScale scales time.
            time += dt;
            unscaledTime += dt;
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Clamp01(float v) { return Math.Clamp(v, 0f, 1f); }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta) return target;
            return current + Math.Sign(target - current) * maxDelta;
        }
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();

        /// <summary>From min up to max, max left out.</summary>
        public static int Range(int min, int max) { return random.Next(min, max); }
    }

    /// <summary>What a coroutine waits on. The stand-in's requests finish when sent,
    /// so whatever a coroutine yields is done by the next frame.</summary>
    public class AsyncOperation
    {
    }

    public class MonoBehaviour : Object
    {
        static readonly List<IEnumerator> running = new List<IEnumerator>();

        /// <summary>Runs the routine to its first yield now, and on from there on later frames.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) running.Add(routine);
        }

        /// <summary>The host's engine loop, once a frame: moves the clocks on by dt and resumes
        /// the coroutines. The host then updates the game.</summary>
        public static void Frame(float dt)
        {
            Time.Advance(dt);
            foreach (IEnumerator routine in running.ToArray())
                if (!routine.MoveNext()) running.Remove(routine);
        }
    }
}
