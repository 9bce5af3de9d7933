// Stand-in, voor tests en lokaal draaien, voor de accountdienst, de publieke API en de downloadsite
// die de launcher aanroept; niet de echte diensten. Zie ../shared/PROTOCOL.md.
// Dit deel: het programma. mono StandIn.exe --port N --data MAP draait tot het gestopt wordt.
using System;
using System.Threading;

namespace StandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int poort = 0;
            string data = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out poort)) i++;
                else if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                else { Console.Error.WriteLine("gebruik: StandIn.exe --port N --data MAP"); return 2; }
            }
            if (data == null || poort < 0 || poort > 65535) { Console.Error.WriteLine("gebruik: StandIn.exe --port N --data MAP"); return 2; }
            var klaar = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; klaar.Set(); };
            using (var server = new Server(data, poort))
            {
                server.Start();
                Console.WriteLine("StandIn luistert op " + server.Basis);
                Console.Out.Flush();
                klaar.WaitOne();
            }
            return 0;
        }
    }
}
