// Stand-in for Unity's web requests (UnityEngine.Networking), for audio files only: a request reads
// the file at its file URI when sent, and the clip's length is read from the data (NLayer, NVorbis).
using System;
using System.IO;
using System.Text;
using NLayer;
using NVorbis;

namespace UnityEngine
{
    public enum AudioType { MPEG, OGGVORBIS, WAV }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, new DownloadHandlerAudioClip(audioType));
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError }

        readonly string uri;
        public readonly DownloadHandlerAudioClip downloadHandler;
        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequest(string uri, DownloadHandlerAudioClip handler)
        {
            this.uri = uri;
            downloadHandler = handler;
        }

        public AsyncOperation SendWebRequest()
        {
            try
            {
                // The whole file is read here, so the request is finished when this returns;
                // Unity's request runs over later frames and finishes only when its operation is
                // done. An unreadable file gives ConnectionError here, and compressed and
                // streamAudio are ignored.
                downloadHandler.Read(File.ReadAllBytes(new Uri(uri).LocalPath));
                result = Result.Success;
            }
            catch (IOException e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
            return new AsyncOperation();
        }

        /// <summary>
        /// Empty here; Unity's Dispose frees the request's native resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class DownloadHandlerAudioClip
    {
        readonly AudioType type;
        public bool compressed;
        public bool streamAudio;
        /// <summary>The clip, or null where the data doesn't decode.</summary>
        public AudioClip audioClip { get; private set; }

        public DownloadHandlerAudioClip(AudioType type)
        {
            this.type = type;
        }

        internal void Read(byte[] data)
        {
            double seconds;
            try
            {
                if (type == AudioType.WAV) seconds = WavSeconds(data);
                else if (type == AudioType.MPEG) seconds = new MpegFile(new MemoryStream(data)).Duration.TotalSeconds;
                else seconds = new VorbisReader(new MemoryStream(data), true).TotalTime.TotalSeconds;
            }
            catch (Exception)
            {
                seconds = 0;
            }
            audioClip = seconds > 0 ? new AudioClip { length = (float)seconds } : null;
        }

        /// <summary>A RIFF WAVE file's length: its data chunk's size over the bytes a second of its fmt chunk.</summary>
        static double WavSeconds(byte[] data)
        {
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 8, 4) != "WAVE") return 0;
            int bytesPerSecond = 0;
            for (int at = 12; at + 8 <= data.Length; at += 8 + BitConverter.ToInt32(data, at + 4))
            {
                string chunk = Encoding.ASCII.GetString(data, at, 4);
                if (chunk == "fmt ") bytesPerSecond = BitConverter.ToInt32(data, at + 16);
                if (chunk == "data" && bytesPerSecond > 0) return (double)BitConverter.ToInt32(data, at + 4) / bytesPerSecond;
            }
            return 0;
        }
    }
}
