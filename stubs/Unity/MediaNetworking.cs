// Stand-in for the Unity engine's web requests (UnityEngine.UnityWebRequestModule, UnityWebRequestAudioModule):
// file:// URIs and plain paths are read from disk; audio is really decoded (NVorbis for OGG, NLayer for MP3, WAV header).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace UnityEngine.Networking
{
    /// <summary>Done as soon as its request has finished; the coroutine scheduler waits while !isDone.</summary>
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone => webRequest == null || webRequest.isDone;
    }

    public partial class DownloadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string error { get; protected set; }
        public bool isDone { get; protected set; }

        /// <summary>Receives the fetched bytes; returns an error text when they cannot be processed, else null.</summary>
        protected internal virtual string Receive(byte[] bytes)
        {
            data = bytes;
            return null;
        }

        public void Dispose() { }
    }

    public partial class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType type;
        private readonly string uri;
        private AudioClip clip;

        public DownloadHandlerAudioClip(string uri, AudioType audioType) { this.uri = uri; type = audioType; }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www.downloadHandler is not DownloadHandlerAudioClip handler)
                throw new InvalidOperationException("Cannot get content from an unfinished UnityWebRequest object or the download handler is not a DownloadHandlerAudioClip");
            return handler.clip;
        }

        protected internal override string Receive(byte[] bytes)
        {
            data = bytes;
            try
            {
                clip = AudioDecoding.Decode(bytes, type, uri);
                return null;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                clip = null;
                return "Failed to decode audio clip: " + exception.Message;
            }
        }
    }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET";

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }
        public ulong downloadedBytes { get; private set; }

        public UnityWebRequest() { }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, object uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
        }

        /// <summary>Reads the file the URI names (only file:// and plain paths reach anything here) and hands it to the download handler.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (result != Result.InProgress || isDone)
                throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin request");
            var operation = new UnityWebRequestAsyncOperation { webRequest = this };
            // The engine finishes a request in the background over later frames. Here the file
            // read and decode happen in full before the operation is returned, so isDone is
            // already true on return.
            Perform();
            isDone = true;
            return operation;
        }

        private void Perform()
        {
            string path;
            if (string.IsNullOrEmpty(url)) { Fail(Result.ConnectionError, "Malformed URL"); return; }
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri parsed) && !(parsed.IsFile && Path.IsPathRooted(url) && !url.Contains("://")))
            {
                // Any scheme other than file, such as http or https, fails at once with a
                // connection error. Nothing is fetched from a network, unlike the engine.
                if (!parsed.IsFile) { Fail(Result.ConnectionError, "Cannot resolve destination host"); return; }
                path = parsed.LocalPath;
            }
            else path = url;

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException || exception is NotSupportedException)
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host");
                return;
            }
            downloadedBytes = (ulong)bytes.Length;
            responseCode = 200;
            string failure = downloadHandler?.Receive(bytes);
            if (failure != null)
            {
                if (downloadHandler != null) SetHandlerError(downloadHandler, failure);
                Fail(Result.DataProcessingError, "Data Processing Error, see Download Handler error");
                return;
            }
            result = Result.Success;
        }

        private static void SetHandlerError(DownloadHandler handler, string text) => handler.SetError(text);

        private void Fail(Result kind, string text)
        {
            result = kind;
            error = text;
        }

        public void Dispose()
        {
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
        }
    }

    public partial class DownloadHandler
    {
        internal void SetError(string text) { error = text; isDone = true; }
    }

    public static partial class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }

    /// <summary>Turns file bytes into an AudioClip with the file's own channels, rate and length.</summary>
    internal static class AudioDecoding
    {
        public static AudioClip Decode(byte[] bytes, AudioType type, string uri)
        {
            if (type == AudioType.UNKNOWN) type = Sniff(bytes);
            string name = ClipName(uri);
            switch (type)
            {
                case AudioType.OGGVORBIS: return Ogg(bytes, name);
                case AudioType.MPEG: return Mp3(bytes, name);
                case AudioType.WAV: return Wav(bytes, name);
                // Only OGG Vorbis, MP3 and WAV are decoded here. AIFF, the tracker formats and the
                // rest throw, so the request ends with a data processing error where the engine
                // would load them.
                default: throw new NotSupportedException("Unsupported audio type " + type);
            }
        }

        private static AudioType Sniff(byte[] b)
        {
            if (b.Length >= 4 && b[0] == 'O' && b[1] == 'g' && b[2] == 'g' && b[3] == 'S') return AudioType.OGGVORBIS;
            if (b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W' && b[9] == 'A' && b[10] == 'V' && b[11] == 'E') return AudioType.WAV;
            if (b.Length >= 3 && ((b[0] == 'I' && b[1] == 'D' && b[2] == '3') || (b[0] == 0xFF && (b[1] & 0xE0) == 0xE0))) return AudioType.MPEG;
            return AudioType.UNKNOWN;
        }

        private static string ClipName(string uri)
        {
            if (string.IsNullOrEmpty(uri)) return "";
            try
            {
                string path = Uri.TryCreate(uri, UriKind.Absolute, out Uri parsed) && parsed.IsFile ? parsed.LocalPath : uri;
                return Path.GetFileNameWithoutExtension(path);
            }
            catch (ArgumentException)
            {
                return "";
            }
        }

        private static AudioClip Make(string name, List<float> samples, int channels, int rate)
        {
            if (channels <= 0 || rate <= 0 || samples.Count < channels) throw new InvalidDataException("no audio frames");
            int frames = samples.Count / channels;
            var clip = AudioClip.Create(name, frames, channels, rate, false);
            var data = samples.Count == frames * channels ? samples.ToArray() : samples.GetRange(0, frames * channels).ToArray();
            clip.SetData(data, 0);
            return clip;
        }

        private static AudioClip Ogg(byte[] bytes, string name)
        {
            using var reader = new NVorbis.VorbisReader(new MemoryStream(bytes), true);
            return Decoded(name, reader.Channels, reader.SampleRate, reader.ReadSamples);
        }

        private static AudioClip Mp3(byte[] bytes, string name)
        {
            using var reader = new NLayer.MpegFile(new MemoryStream(bytes));
            return Decoded(name, reader.Channels, reader.SampleRate, reader.ReadSamples);
        }

        // Reads a decoder's interleaved samples to the end.
        private static AudioClip Decoded(string name, int channels, int rate, Func<float[], int, int, int> read)
        {
            var samples = new List<float>();
            var buffer = new float[4096 * Math.Max(1, channels)];
            int count;
            while ((count = read(buffer, 0, buffer.Length)) > 0)
                for (int i = 0; i < count; i++) samples.Add(buffer[i]);
            return Make(name, samples, channels, rate);
        }

        /// <summary>RIFF/WAVE with 8/16/24/32-bit PCM or 32-bit float samples.</summary>
        private static AudioClip Wav(byte[] bytes, string name)
        {
            if (bytes.Length < 12 || System.Text.Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
                throw new InvalidDataException("not a RIFF/WAVE file");
            int format = 0, channels = 0, rate = 0, bits = 0, position = 12;
            while (position + 8 <= bytes.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(bytes, position, 4);
                int size = BitConverter.ToInt32(bytes, position + 4);
                int body = position + 8;
                if (size < 0 || body + size > bytes.Length) size = bytes.Length - body;
                if (id == "fmt ")
                {
                    if (size < 16) throw new InvalidDataException("short fmt chunk");
                    format = BitConverter.ToUInt16(bytes, body);
                    channels = BitConverter.ToUInt16(bytes, body + 2);
                    rate = BitConverter.ToInt32(bytes, body + 4);
                    bits = BitConverter.ToUInt16(bytes, body + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(bytes, body + 24);
                }
                else if (id == "data")
                {
                    if (channels == 0) throw new InvalidDataException("data chunk before fmt chunk");
                    return Make(name, Pcm(bytes, body, size, format, bits), channels, rate);
                }
                position = body + size + (size & 1);
            }
            throw new InvalidDataException("no data chunk");
        }

        private static List<float> Pcm(byte[] b, int start, int size, int format, int bits)
        {
            var samples = new List<float>();
            int step = bits / 8;
            if (step == 0 || !(format == 1 || (format == 3 && bits == 32))) throw new NotSupportedException($"WAV format {format} with {bits} bits");
            for (int i = start; i + step <= start + size; i += step)
            {
                float value;
                if (format == 3) value = BitConverter.ToSingle(b, i);
                else if (bits == 8) value = (b[i] - 128) / 128f;
                else if (bits == 16) value = BitConverter.ToInt16(b, i) / 32768f;
                else if (bits == 24) value = ((b[i] | (b[i + 1] << 8) | (b[i + 2] << 16)) << 8 >> 8) / 8388608f;
                else if (bits == 32) value = BitConverter.ToInt32(b, i) / 2147483648f;
                else throw new NotSupportedException($"WAV with {bits} bits");
                samples.Add(value);
            }
            return samples;
        }
    }
}
