/*
 * Formats the value as FloatTextMeshOutputProvider does, after negating it and adding -90: 30
 * becomes -120. The bounds are not transformed, so the replacements compare them to the shifted
 * value.
 */
using UnityEngine;

namespace Echo.Scenario.OutputProviders
{

    public class SkyPlus4DCTColumnRotationOutputProvider : FloatTextMeshOutputProvider
    {
        const float SKY_PLUS_4DCT_ROTATION_OFFSET = -90f;



        protected override string GetTextValue(float value, float maxValue, float minValue)
        {
            value *= -1;
            value += SKY_PLUS_4DCT_ROTATION_OFFSET;

            return base.GetTextValue(value, maxValue, minValue); 
        }


 
    }

}
