/*
 * A TextMeshPro input validator that accepts digits, commas and periods plus the exponent letters
 * e and E and the signs + and -. Each accepted character is inserted at the caret, which then
 * advances.
 */
using TMPro;

namespace Echo.Create.UI
{
    public class ScientificNotationValidator : TMP_InputValidator
    {
        private const string VALID_CHARS = "0123456789eE-+,.";


        public override char Validate(ref string text, ref int pos, char ch)
        {
            if (VALID_CHARS.Contains(ch))
            {
                text = text.Insert(pos, ch.ToString());
                pos += 1;
                return ch;
            }
            else
            {
                // Rejected characters return the null character and leave text and pos untouched.
                return '\0';
            }
        }
    }
}
