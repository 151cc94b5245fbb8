using System;
using System.IO;
using UnityEngine;

// Stub used only for IDE autofill. No C# component .cs file will have a
// class named as the static class in the .jslib file.
// Outside the browser the file comes from the desktop: the run names the file the user picks in the
// environment variable ECHO_SELECTED_FILE; without one the pick is cancelled (no name, no bytes).
public class WebGLFileUploader : MonoBehaviour
{
    private const string SELECTED_FILE_VARIABLE = "ECHO_SELECTED_FILE";

    public static void SelectFile(Action<string, byte[]> callback, string[] filters)
    {
        string path = Environment.GetEnvironmentVariable(SELECTED_FILE_VARIABLE);
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            callback(null, null);
            return;
        }

        callback(Path.GetFileName(path), File.ReadAllBytes(path));
    }
}
