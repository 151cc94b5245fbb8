// Stand-in for com.openai.unity's OpenAI.Extensions namespace: ThreadToSpeechBinder and AlineaUtility import it but call nothing in it.
namespace OpenAI.Extensions
{
    internal static class ExtensionsNamespace
    {
    }
}
