// Stand-in for CrazyMinnow SALSA's Salsa lip-sync component: its audio source and analysis hooks; it animates nothing.
using System;
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    public class Salsa : MonoBehaviour
    {
        public AudioSource audioSrc;

        public bool useExternalAnalysis;

        /// <summary>Supplies the analysis value when useExternalAnalysis is on.</summary>
        public Func<float> getExternalAnalysis;

        /// <summary>SALSA's analyzer: the peak amplitude of every interleave-th sample of the buffer.</summary>
        public Func<int, float[], float> audioAnalyzer = (interleave, data) =>
        {
            float peak = 0f;
            for (int i = 0; i < data.Length; i += Math.Max(1, interleave))
            {
                peak = Math.Max(peak, Math.Abs(data[i]));
            }

            return peak;
        };
    }
}
