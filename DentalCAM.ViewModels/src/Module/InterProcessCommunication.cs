/*
 * Passes a mill time between processes over the local named pipe ColumnsPipe. NotifyMainProcess is
 * the sending side, while ListenForColumnsUpdate runs a background loop that serves one connection
 * at a time and forwards each received time to the UI thread through the Mediator. A message is
 * two lines: the word AddColumn followed by the time.
 */
using System;
using System.IO.Pipes;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module
{
    public static class InterProcessCommunication
    {
        public static void NotifyMainProcess(string time)
        {
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", "ColumnsPipe", PipeDirection.Out))
            {
                // Connect gives up after a short wait when no listener has created the pipe.
                try
                {
                    client.Connect(1000);
                }
                catch (TimeoutException)
                {
                    // Returning here drops the time without any retry.
                    return;
                }
                using (StreamWriter writer = new StreamWriter(client))
                {
                    writer.AutoFlush = true;
                    writer.WriteLine("AddColumn");
                    writer.WriteLine(time);
                }
            }
        }
        public static void ListenForColumnsUpdate()
        {
            // The loop never ends, so the task lasts for the life of the process, and each pass
            // creates a new server instance for a single client.
            Task.Run(() => {
                while (true)
                {
                    // While another server answers on the pipe, this loop only polls every 100 ms
                    // instead of opening its own instance.
                    if (IsPipeInUse("ColumnsPipe"))
                    {
                        Thread.Sleep(100); 
                        continue; 
                    }

                    using (NamedPipeServerStream server = new NamedPipeServerStream("ColumnsPipe", PipeDirection.In))
                    {
                        server.WaitForConnection();

                        // to ensure its disposed when no longer needed
                        var reader = new StreamReader(server);
                        try
                        {
                            // A client that sends anything else, or closes without writing, gets
                            // no reply and is disconnected. Invoke blocks this thread until the UI
                            // thread has handled the message.
                            if (reader.ReadLine() == "AddColumn")
                            {
                                string time = reader.ReadLine();

                                System.Windows.Application.Current.Dispatcher.Invoke(() => {
                                    Mediator.Instance.Send("MainUpdateCurrentJobMillTime", time);
                                });
                            }
                            server.Disconnect();
                        }
                        finally
                        {
                            reader.Dispose();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Probes by connecting as a client with no wait. A successful probe reaches that server
        /// and closes without writing, which the serving loop treats as an unknown message.
        /// </summary>
        private static bool IsPipeInUse(string pipeName)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    //try to connect without waiting
                    client.Connect(0);
                    return true; // connection was successful, pipe is in use
                }
            }
            catch (IOException)
            {
                // pipe is busy 
                return true;
            }
            catch (TimeoutException)
            {
                // timeout means no process is currently using the pipe
                return false;
            }
    }
    }
}
