/*
 * Holds one mutable static string that every caller in the process shares.
 */
using Echo.Generated;

namespace Echo.Platform
{
    public static class SomethingWentWrong 
    {
        public static string text;
    }
}
