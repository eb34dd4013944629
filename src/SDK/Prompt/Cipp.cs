/*
 * Cipp.Translate(number) stands for a string that the code keeps hidden from a reader. Nothing
 * here decodes it: the result is a marker made from the number alone.
 */
namespace SOLNOTEC.SDK.Prompt
{
    public static class Cipp
    {
        public static string Translate(int number)
        {
            return "#" + number + " ";
        }
    }
}
