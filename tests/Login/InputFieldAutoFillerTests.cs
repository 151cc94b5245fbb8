using System.Reflection;
using TMPro;
using UnityEngine;
using Xunit;

namespace Echo.Tests
{
    public class InputFieldAutoFillerTests : EngineTestBase
    {
        [Fact]
        public void APastedCodeIsSpreadOverTheCodeFields()
        {
            var form = new GameObject("LoginCode");
            form.SetActive(false);
            var fields = new TMP_InputField[3];
            for (int i = 0; i < fields.Length; i++)
            {
                fields[i] = new GameObject("Code" + i).AddComponent<TMP_InputField>();
                fields[i].characterLimit = 4;
            }

            var filler = form.AddComponent<InputFieldAutoFiller>();
            typeof(InputFieldAutoFiller).GetField("_inputFields", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(filler, fields);
            form.SetActive(true);

            GUIUtility.systemCopyBuffer = "ABCD-EFGH-IJ";
            fields[0].SimulateTyping(GUIUtility.systemCopyBuffer);

            Assert.Equal(new[] { "ABCD", "EFGH", "IJ" }, System.Array.ConvertAll(fields, f => f.text));
        }
    }
}
