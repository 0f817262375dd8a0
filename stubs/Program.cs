// Stand-in for the Evrador server, another program that is not in this project:
// it prints one line with what it was started with, then runs until it is ended.
using System;
using System.Diagnostics;
using System.Threading;

class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("pid={0} args={1} EVRADOR_WINDOWS_SERVICE={2}", Process.GetCurrentProcess().Id,
            string.Join(" ", args), Environment.GetEnvironmentVariable("EVRADOR_WINDOWS_SERVICE"));
        Thread.Sleep(Timeout.Infinite);
    }
}
