using System;

namespace Example
{
    public static class Program
    {
        // The argument, if any, is the game's selected language, such as Spanish.
        public static void Main(string[] args)
        {
            Host host = new Host(args.Length > 0 ? args[0] : "English");
            Console.WriteLine(Host.Commands);
            string line;
            while ((line = Console.ReadLine()) != null && host.Run(line))
            {
            }
        }
    }
}
