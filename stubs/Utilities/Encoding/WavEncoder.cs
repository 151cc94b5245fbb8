// Stand-in for com.utilities.encoder.wav: an AudioClip as a RIFF/WAVE file of little-endian PCM.
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Utilities.Audio;

namespace Utilities.Encoding.Wav
{
    public static class AudioClipExtensions
    {
        public static byte[] EncodeToWav(this AudioClip audioClip, PCMFormatSize bitDepth = PCMFormatSize.SixteenBit)
        {
            var samples = new float[audioClip.samples * audioClip.channels];
            audioClip.GetData(samples, 0);
            int bytesPerSample = (int)bitDepth;
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + samples.Length * bytesPerSample);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)audioClip.channels);
            writer.Write(audioClip.frequency);
            writer.Write(audioClip.frequency * audioClip.channels * bytesPerSample);
            writer.Write((short)(audioClip.channels * bytesPerSample));
            writer.Write((short)(bytesPerSample * 8));
            writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            writer.Write(samples.Length * bytesPerSample);
            foreach (float sample in samples)
            {
                float clamped = Mathf.Clamp(sample, -1f, 1f);
                switch (bitDepth)
                {
                    case PCMFormatSize.EightBit:
                        writer.Write((byte)(clamped * 127f + 128f));
                        break;
                    case PCMFormatSize.SixteenBit:
                        writer.Write((short)(clamped * short.MaxValue));
                        break;
                    case PCMFormatSize.TwentyFourBit:
                        int value = (int)(clamped * 8388607f);
                        writer.Write((byte)value);
                        writer.Write((byte)(value >> 8));
                        writer.Write((byte)(value >> 16));
                        break;
                    default:
                        writer.Write((int)(clamped * int.MaxValue));
                        break;
                }
            }

            writer.Flush();
            return stream.ToArray();
        }

        public static Task<byte[]> EncodeToWavAsync(this AudioClip audioClip, PCMFormatSize bitDepth = PCMFormatSize.SixteenBit, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(audioClip.EncodeToWav(bitDepth));
        }
    }
}
