/*
 * Runs the console host: builds one World, prints the list of actions, then passes each typed line
 * to World.Run until input ends and prints every answer that is not empty.
 */
using System;

namespace SpongeExample
{
    internal static class Program
    {
        private static void Main()
        {
            var world = new World();
            Console.WriteLine("Sponge example host. One action a line: use ITEM, aim X Y Z, goto X Y Z, key KEY, hold KEY, release KEY, click, scroll N, drop ITEM [N], pick PREFAB, set KEY VALUE, frames N, pause, resume, status.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string answer = world.Run(line);
                if (answer.Length > 0) Console.WriteLine(answer);
            }
        }
    }
}
