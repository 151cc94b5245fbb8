// Stand-in for com.utilities.audio PCMEncoder and PCMFormatSize: 8/16/24/32-bit little-endian PCM to float samples, resampled linearly.
using System;

namespace Utilities.Audio
{
    public enum PCMFormatSize
    {
        EightBit = 1,
        SixteenBit = 2,
        TwentyFourBit = 3,
        ThirtyTwoBit = 4
    }

    public class PCMEncoder
    {
        public static float[] Decode(byte[] pcmData, PCMFormatSize size = PCMFormatSize.SixteenBit, int inputSampleRate = 44100, int outputSampleRate = 44100)
        {
            int bytesPerSample = (int)size;
            var samples = new float[pcmData.Length / bytesPerSample];
            for (int i = 0; i < samples.Length; i++)
            {
                int offset = i * bytesPerSample;
                switch (size)
                {
                    case PCMFormatSize.EightBit:
                        samples[i] = (pcmData[offset] - 128) / 128f;
                        break;
                    case PCMFormatSize.SixteenBit:
                        samples[i] = BitConverter.ToInt16(pcmData, offset) / 32768f;
                        break;
                    case PCMFormatSize.TwentyFourBit:
                        samples[i] = (((pcmData[offset + 2] << 24) | (pcmData[offset + 1] << 16) | (pcmData[offset] << 8)) >> 8) / 8388608f;
                        break;
                    default:
                        samples[i] = BitConverter.ToInt32(pcmData, offset) / 2147483648f;
                        break;
                }
            }

            return inputSampleRate == outputSampleRate ? samples : Resample(samples, inputSampleRate, outputSampleRate);
        }

        private static float[] Resample(float[] samples, int inputSampleRate, int outputSampleRate)
        {
            var output = new float[(int)((long)samples.Length * outputSampleRate / inputSampleRate)];
            for (int i = 0; i < output.Length; i++)
            {
                double position = (double)i * inputSampleRate / outputSampleRate;
                int index = (int)position;
                float next = index + 1 < samples.Length ? samples[index + 1] : samples[index];
                output[i] = (float)(samples[index] + (next - samples[index]) * (position - index));
            }

            return output;
        }
    }
}
