// Starts the Galnenor.io service stand-in: GalnenorService.exe http://127.0.0.1:PORT/
using System;
using System.Threading;

namespace GalnenorService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8901/";
            using (Service.Start(prefix))
            {
                Console.WriteLine("Galnenor.io service stand-in on " + prefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
