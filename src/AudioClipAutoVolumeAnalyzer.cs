/*
 * Measures how loud an AudioSource is while it plays and logs how far that is from a target
 * decibel level. Update watches the play state: when playback starts, a coroutine reads one output
 * buffer per frame and adds that buffer's RMS to a running sum; when playback stops, the mean RMS
 * is converted to dB and logged. The sum and count are reset at each start, so each log covers one
 * playback run.
 */
using UnityEngine;

public class AudioClipAutoVolumeAnalyzer : MonoBehaviour
{
    [SerializeField] private AudioSource audioSource;

    [SerializeField] private int sampleSize = 1024;
    [SerializeField] private float desiredAverage = -25f;

    private float[] samples;
    private bool wasPlaying;
    private Coroutine measureRoutine;

    // Add variables to accumulate
    private float rmsSum = 0f;
    private int rmsSampleCount = 0;

    void Awake()
    {
        // The buffer is sized once here, so each frame's RMS uses sampleSize samples; changing
        // sampleSize after Awake has no effect.
        samples = new float[sampleSize];
    }

    void Update()
    {
        bool isNowPlaying = audioSource && audioSource.isPlaying;

        if (!wasPlaying && isNowPlaying)
            StartMeasuring();

        if (wasPlaying && !isNowPlaying)
            StopMeasuring();

        wasPlaying = isNowPlaying;
    }

    private void StartMeasuring()
    {
        rmsSum = 0f;
        rmsSampleCount = 0;
        measureRoutine = StartCoroutine(MeasureRoutine());
    }

    private void StopMeasuring()
    {
        if (measureRoutine != null)
            StopCoroutine(measureRoutine);
        LogFinalAverageDb();
    }

    private System.Collections.IEnumerator MeasureRoutine()
    {
        while (audioSource.isPlaying)
        {
            audioSource.GetOutputData(samples, 0);

            float sum = 0f;
            for (int i = 0; i < samples.Length; i++)
                sum += samples[i] * samples[i];

            float rms = Mathf.Sqrt(sum / samples.Length);
            rmsSum += rms;
            rmsSampleCount++;

            yield return null;
        }
    }

    private void LogFinalAverageDb()
    {
        if (rmsSampleCount == 0)
            return;

        float avgRms = rmsSum / rmsSampleCount;
        // The 0.0001 floor makes silence read as -80 dB instead of negative infinity. For example,
        // an average RMS of 0.1 gives 20 * -1 = -20 dB, which against -25 gives an adjustment of
        // -5.
        float avgDb = 20f * Mathf.Log10(Mathf.Max(avgRms, 0.0001f));
        float diffDb = desiredAverage - avgDb;
        Debug.Log($"Average clip loudness: {avgDb:F2} dB. Adjust by: {diffDb}");
    }
}
