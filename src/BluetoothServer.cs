using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System;
using System.Net.Sockets;
using System.Threading;

namespace NotVPR_SideProjecktForVpr_FreeTime
{
    /// <summary>
    /// Accepts a single client over the Bluetooth serial-port service; received text is raised
    /// through MessageReceived on a background thread.
    /// </summary>
    public class BluetoothServer
    {
        private BluetoothListener? _listener;
        private BluetoothClient? _client;
        private NetworkStream? _stream;
        private Thread? _receiveThread;

        public event Action<string>? MessageReceived;      // Когда получено сообщение
        public event Action? ClientConnected;              // Когда подключился клиент
        public event Action<string>? ErrorOccurred;        // При ошибке

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Запускает сервер и ждёт подключения клиента.
        /// </summary>
        public void Init()
        {
            if (!BluetoothRadio.IsSupported)
                throw new NotSupportedException("Bluetooth adapter not found.");

            _listener = new BluetoothListener(BluetoothService.SerialPort);
            _listener.Start();

            Console.WriteLine("Waiting for Bluetooth client connection...");
            // Blocks the calling thread until a device connects, so the caller does not return
            // before then.
            _client = _listener.AcceptBluetoothClient(); // ждёт подключения
            _stream = _client.GetStream();
            IsRunning = true;

            Console.WriteLine("Client connected.");
            ClientConnected?.Invoke();

            // Reading runs on its own thread because Read blocks until data arrives; the caller
            // stays free to send.
            _receiveThread = new Thread(ReceiveLoop);
            _receiveThread.Start();
        }

        /// <summary>
        /// Цикл приёма сообщений от клиента.
        /// </summary>
        private void ReceiveLoop()
        {
            var reader = new System.IO.StreamReader(_stream!, System.Text.Encoding.UTF8);

            try
            {
                while (IsRunning && _stream!.CanRead)
                {
                    // One Read is not one message: a line may arrive split across reads or several
                    // may arrive together, so the stream is read a line at a time.
                    string? received = reader.ReadLine();
                    if (received != null)
                    {
                        MessageReceived?.Invoke(received);
                    }
                    else
                    {
                        // A null line means the peer closed the stream, so the loop ends.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Stop closing the stream while Read is blocked also lands here, so a receive
                // error is reported only while IsRunning, which Stop clears first.
                if (IsRunning)
                    ErrorOccurred?.Invoke("Receive error: " + ex.Message);
            }
        }

        /// <summary>
        /// Отправить строку клиенту.
        /// </summary>
        public void SendMessage(string message)
        {
            if (_stream == null || !_stream.CanWrite)
            {
                ErrorOccurred?.Invoke("Stream not writable.");
                return;
            }

            try
            {
                // Each outgoing message is terminated with a newline.
                byte[] data = System.Text.Encoding.UTF8.GetBytes(message + "\n");
                _stream.Write(data, 0, data.Length);
                _stream.Flush();
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke("Send error: " + ex.Message);
            }
        }

        /// <summary>
        /// Остановить сервер и закрыть всё.
        /// </summary>
        public void Stop()
        {
            // Clearing the flag first lets the receive loop exit instead of reading again after
            // the close.
            IsRunning = false;

            _stream?.Close();
            _client?.Close();
            _listener?.Stop();

            Console.WriteLine("Server stopped.");
        }
    }
}
