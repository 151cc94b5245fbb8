using System.Reflection;
using UnityEngine;
using Xunit;

namespace Echo.Tests
{
    public class EngineLoopTests : EngineTestBase
    {
        [Fact]
        public void RotateObjectTurnsItsTransformEachFixedUpdate()
        {
            var go = new GameObject("Rotator");
            var rotate = go.AddComponent<RotateObject>();
            typeof(RotateObject).GetField("_rotationAxis", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(rotate, new Vector3(0f, 10f, 0f));

            EngineLoop.Run(3);

            Assert.Equal(30f, go.transform.eulerAngles.y, 3);
        }

        [Fact]
        public void CurveScaleObjectScalesAlongItsCurveAfterItsDelay()
        {
            var go = new GameObject("Scaler");
            go.SetActive(false);
            var scale = go.AddComponent<CurveScaleObject>();
            typeof(CurveScaleObject).GetField("_initialDelay", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(scale, 0.1f);
            typeof(CurveScaleObject).GetField("_curve", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(scale, AnimationCurve.Linear(0f, 1f, 1f, 3f));
            go.transform.localScale = new Vector3(2f, 2f, 2f);
            go.SetActive(true);

            EngineLoop.Run(5);
            Assert.Equal(2f, go.transform.localScale.x, 3);

            EngineLoop.Run(30);
            Assert.InRange(go.transform.localScale.x, 2.5f, 6f);
            float before = go.transform.localScale.x;
            EngineLoop.Run(5);
            Assert.True(go.transform.localScale.x > before);
        }
    }
}
