// Stand-in for the game ZalmeLio.exe, which these machines lack: it only writes how it was
// started (its arguments, then its working folder) to played.txt in its own folder.
using System;
using System.IO;

namespace ZalmeLio.Stubs
{
    static class Game
    {
        static void Main(string[] args)
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "played.txt"),
                string.Join(" ", args) + "\n" + Environment.CurrentDirectory + "\n");
        }
    }
}
