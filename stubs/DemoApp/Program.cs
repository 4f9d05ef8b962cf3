// A stand-in app for stubs/appsaccess.py to serve: it records its parameter string in started.txt beside itself.
using System;
using System.IO;

namespace DemoApp
{
    static class Program
    {
        static void Main(string[] args)
        {
            // Under Mono a path that the launcher joins with backslashes reaches here unsplit.
            string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location.Replace('\\', '/'));
            File.AppendAllText(Path.Combine(folder, "started.txt"), string.Join(" ", args) + Environment.NewLine);
        }
    }
}
