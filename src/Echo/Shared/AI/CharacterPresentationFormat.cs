using System;

namespace Echo.Shared.AI
{
    /// <summary>
    /// The format of a presentation an AI character gives, as named by its presentation function.
    /// </summary>
    public readonly struct CharacterPresentationFormat : IEquatable<CharacterPresentationFormat>
    {
        public static readonly CharacterPresentationFormat bulletPoints = new CharacterPresentationFormat("bullet points");
        public static readonly CharacterPresentationFormat illustrations = new CharacterPresentationFormat("illustrations");

        private readonly string _value;

        public CharacterPresentationFormat(string value)
        {
            _value = value;
        }

        public bool Equals(CharacterPresentationFormat other) => _value == other._value;

        public override bool Equals(object obj) => obj is CharacterPresentationFormat other && Equals(other);

        public override int GetHashCode() => _value?.GetHashCode() ?? 0;

        public override string ToString() => _value;

        public static bool operator ==(CharacterPresentationFormat left, CharacterPresentationFormat right) => left.Equals(right);

        public static bool operator !=(CharacterPresentationFormat left, CharacterPresentationFormat right) => !left.Equals(right);

        public static implicit operator string(CharacterPresentationFormat format) => format._value;
    }
}
