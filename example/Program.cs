using System;

namespace FemLemurianCommando.Example
{
    internal static class Program
    {
        /// <summary>
        /// Starts the game's part with the current folder as the game's folder, then reads one
        /// command a line until "quit" or the end of input.
        /// </summary>
        private static void Main()
        {
            Host host = new Host();
            Console.WriteLine(Host.Usage);
            string line;
            while ((line = Console.ReadLine()) != null && host.Run(line, Console.Out))
            {
            }
        }
    }
}
