// The replacement of the Carma service for Security: runs the server until Ctrl+C.
// Usage: dotnet run --project stubs/CarmaService -- [--port 8080] [--pipe carma]
namespace CarmaService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 8080;
            string pipe = "carma";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[i + 1]);
                else if (args[i] == "--pipe")
                    pipe = args[i + 1];
            }

            using var server = new CarmaServer(port, pipe);
            server.Start();
            Console.WriteLine($"Carma service replacement listening on http://127.0.0.1:{port}/ and pipe://localhost/{pipe}");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
        }
    }
}
