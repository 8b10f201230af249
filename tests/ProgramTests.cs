/*
 * Runs the program's entry point on a background thread, with console input fed through an
 * anonymous pipe and console output captured in a string writer. A TCP client on loopback port
 * 4353 plays the remote device. Each test polls the captured output for expected text, then writes
 * to or reads from the peer socket or the input pipe. Parallel runs are disabled because every
 * test swaps the process-wide console. A separate class calls SendMessage on a new BluetoothServer
 * and checks the error it raises.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NotVPR_SideProjecktForVpr_FreeTime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NotVPR_SideProjecktForVpr_FreeTime.Tests
{
    /// <summary>
    /// Runs Program.Main with the console redirected, and a TCP client on the stand-in's
    /// SerialPort port as the remote device.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly StringWriter _output = new StringWriter();
        private readonly StreamWriter _input;
        private readonly Thread _main;
        /// <summary>
        /// The 5000 ms receive timeout makes a peer read fail instead of blocking forever if the
        /// server never sends.
        /// </summary>
        private readonly TcpClient _peer = new TcpClient { ReceiveTimeout = 5000 };

        public ProgramTests()
        {
            // Disposing the writer closes the pipe's write end, so Console.In reaches end of
            // input, which EndOfInputExits relies on.
            var pipe = new AnonymousPipeServerStream(PipeDirection.Out);
            Console.SetIn(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, pipe.ClientSafePipeHandle)));
            _input = new StreamWriter(pipe) { AutoFlush = true };
            Console.SetOut(_output);
            // As a background thread, a Main still blocked on input cannot keep the test process
            // alive.
            _main = new Thread(() => typeof(BluetoothServer).Assembly.EntryPoint!.Invoke(null, null)) { IsBackground = true };
            _main.Start();
            WaitFor("Waiting for Bluetooth client connection...");
            _peer.Connect("127.0.0.1", 4353);
        }

        public void Dispose()
        {
            // Closing input first lets Main finish its console read and return within the 5 second
            // join.
            _input.Dispose();
            _main.Join(5000);
            _peer.Dispose();
        }

        // Console.Out writes under a lock on itself, so the output is read under the same lock.
        private string Output()
        {
            lock (Console.Out)
                return _output.ToString();
        }

        private void WaitFor(string text)
        {
            // Up to 100 polls 50 ms apart, about 5 seconds, before the assertion fails with the
            // output shown.
            for (int i = 0; i < 100 && !Output().Contains(text); i++)
                Thread.Sleep(50);
            Assert.Contains(text, Output());
        }

        [Fact]
        public void StartAndConnect()
        {
            WaitFor("Ready to communicate.");
            Assert.Contains("Waiting for Bluetooth client connection...\nClient connected.\nReady to communicate.\n", Output());
        }

        // One line; two lines in one write; one line in two writes; a line of over 1024 bytes.
        public static TheoryData<string[]> Writes => new()
        {
            new[] { "hello\n" },
            new[] { "привет\nworld\n" },
            new[] { "hel", "lo\n" },
            new[] { new string('ж', 600) + "\n" },
        };

        [Theory]
        [MemberData(nameof(Writes))]
        public void Receive(string[] writes)
        {
            foreach (string write in writes)
            {
                _peer.GetStream().Write(Encoding.UTF8.GetBytes(write));
                // The pause keeps separate writes apart, so a line split across two reads is
                // exercised.
                Thread.Sleep(100);
            }
            // For "hel" and "lo\n" the joined text "hello\n" yields the single line "hello". The
            // 600-character case is 1200 UTF-8 bytes.
            foreach (string line in string.Concat(writes).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                WaitFor($"Received: {line}\n> ");
        }

        [Fact]
        public void Send()
        {
            WaitFor("Ready to communicate.");
            _input.WriteLine("привет");
            var expected = Encoding.UTF8.GetBytes("привет\n");
            var buffer = new byte[expected.Length];
            // Blocks until all 13 bytes arrive (six two-byte letters and a newline), or throws on
            // timeout or a closed stream.
            _peer.GetStream().ReadExactly(buffer);
            Assert.Equal(expected, buffer);
        }

        [Fact]
        public void Exit()
        {
            WaitFor("Ready to communicate.");
            _input.WriteLine("EXIT");
            WaitFor("Server stopped.");
            // A read of zero bytes means the server closed its end.
            Assert.Equal(0, _peer.GetStream().Read(new byte[1]));
            Assert.True(_main.Join(5000));
            Thread.Sleep(500); // time for the receive thread to report, were it to
            Assert.DoesNotContain("Error:", Output());
        }

        [Fact]
        public void EndOfInputExits()
        {
            WaitFor("Ready to communicate.");
            _input.Dispose();
            WaitFor("Server stopped.");
            Assert.DoesNotContain("Startup failed", Output());
        }
    }

    public class BluetoothServerTests
    {
        [Fact]
        public void SendMessageBeforeInitReportsError()
        {
            var server = new BluetoothServer();
            string? error = null;
            server.ErrorOccurred += err => error = err;
            // No stream exists yet, so the failure arrives through ErrorOccurred.
            server.SendMessage("hello");
            Assert.Equal("Stream not writable.", error);
        }
    }
}
