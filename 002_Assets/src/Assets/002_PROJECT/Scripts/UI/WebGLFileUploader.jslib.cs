using System;
using UnityEngine;

// Stub used only for IDE autofill. No C# component .cs file will have a
// class named as the static class in the .jslib file.
public class WebGLFileUploader : MonoBehaviour
{
    public static void SelectFile(Action<string, byte[]> callback, string[] filters) => throw
        new NotImplementedException("WebGLFileUpload");
}
