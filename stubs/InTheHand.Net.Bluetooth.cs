// Stand-in for the Bluetooth radio and RFCOMM sockets that the InTheHand.Net.Bluetooth package
// reaches, for machines without a Bluetooth adapter: a service is served over loopback TCP, on the
// port numbered by its 16-bit short UUID (4353 for SerialPort). Only the members the program calls.
// Built in place of the package with -p:BluetoothStandIn=true.
using System;
using System.Net;
using System.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
    public class BluetoothRadio
    {
        public static BluetoothRadio Default { get; } = new BluetoothRadio();
    }

    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothListener
    {
        private readonly TcpListener _listener;

        public BluetoothListener(Guid service)
        {
            int port = Convert.ToInt32(service.ToString().Substring(4, 4), 16);
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start() => _listener.Start();

        public BluetoothClient AcceptBluetoothClient() => new BluetoothClient(_listener.AcceptTcpClient());

        public void Stop() => _listener.Stop();
    }

    public class BluetoothClient
    {
        private readonly TcpClient _client;

        internal BluetoothClient(TcpClient client) => _client = client;

        public NetworkStream GetStream() => _client.GetStream();

        public void Close() => _client.Close();
    }
}
