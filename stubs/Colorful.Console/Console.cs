// Stand-in for the Colorful.Console package, which no registry here serves: only the members
// that the command plug-ins call, writing to the terminal through System.Console.
using System.Drawing;

namespace Colorful
{
    public static class Console
    {
        public static void Write(string? value) => System.Console.Write(value);

        /// <summary>Writes the text in the given colour as a 24-bit ANSI colour sequence.</summary>
        public static void Write(string? value, Color color) =>
            System.Console.Write($"\u001b[38;2;{color.R};{color.G};{color.B}m{value}\u001b[0m");

        public static void WriteLine(string? value = null) => System.Console.WriteLine(value);

        public static string? ReadLine() => System.Console.ReadLine();
    }
}
