/*
 * Holds one static method that returns its string argument unchanged.
 */
namespace HOWTO
{
    public class ProcTest
    {
        public static string EchoString(string input)
        {
            return input;
        }
    }
}
