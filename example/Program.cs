using System;

// The start: does the mod loader's and the game's part for the ArenaPvP plug-in.
static class Program
{
    static int Main(string[] args)
    {
        Console.WriteLine("ArenaPvP example host");
        return 0;
    }
}
