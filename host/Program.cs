/*
 * Starts the host, then feeds it standard input line by line until input ends or a line quits.
 */
using System;

namespace RenbeVo.Host
{
    internal static class Program
    {
        private static void Main()
        {
            var host = new GameHost(Console.Out);
            host.Start();
            string line;
            while ((line = Console.ReadLine()) != null && host.Execute(line))
            {
            }
        }
    }
}
