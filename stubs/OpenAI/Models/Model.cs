// Stand-in for com.openai.unity's Model: a model id with the names the code uses.
namespace OpenAI.Models
{
    public sealed class Model
    {
        public Model(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public static Model GPT4o { get; } = new Model("gpt-4o");

        public static Model TTS_1 { get; } = new Model("tts-1");

        public static Model Whisper1 { get; } = new Model("whisper-1");

        public static implicit operator string(Model model) => model?.Id;

        public static implicit operator Model(string id) => id == null ? null : new Model(id);

        public override string ToString() => Id;
    }
}
