using System;

namespace NotVPR_SideProjecktForVpr_FreeTime
{
    class Program
    {
        static void Main()
        {
            var server = new BluetoothServer();

            server.ClientConnected += () => Console.WriteLine("Ready to communicate.");
            // Trim drops the spaces around the line, and the prompt is reprinted because
            // this runs on the receive thread mid-typing.
            server.MessageReceived += msg => Console.WriteLine($"\nReceived: {msg.Trim()}\n> ");
            server.ErrorOccurred += err => Console.WriteLine($"Error: {err}");

            try
            {
                server.Init();

                while (true)
                {
                    // Returns null at end of input, which ends the program as exit does.
                    string? input = Console.ReadLine();
                    if (input == null || input.Equals("exit", StringComparison.OrdinalIgnoreCase))
                        break;

                    server.SendMessage(input);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Startup failed: " + ex.Message);
            }
            finally
            {
                // Runs on exit, error or startup failure, so resources are released in every case.
                server.Stop();
            }
        }
    }
}
