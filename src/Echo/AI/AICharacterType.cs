/*
 * Character kinds with fixed, non-contiguous numbers; the number, not the declaration order,
 * identifies each kind.
 */
namespace Echo.AI
{
    public enum AICharacterType
    {
        Male_Casual_0175 = 3,
        Male_Party_0001 = 7,
        Female_Casual_0185 = 10,
        Female_Casual_0186 = 11,
        Female_Business_0057 = 13,
        Male_Business_0081 = 14,
        Female_Casual_0202 = 15,
        Male_Casual_0108 = 16,
        Male_Casual_0003 = 17,
        Female_Party_0032 = 18,
        Female_Service_0010 = 19,
        Male_Service_0009 = 20,
        /// <summary>
        /// Zero, so this is the value of any unset field of this type.
        /// </summary>
        TEXTGENERATION = 0,
    }
}
