/*
 * Starts the connection layer program, connects to it over TCP on the local machine as a device
 * and checks the reply to each message on that same connection, including the refusal of a wrong
 * first field. It then waits for the program's output to show the last message's text as a whole
 * line. Output lines arrive on a background reader and are guarded by a lock, and the server is
 * killed however the test ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    public class ServerTests
    {
        [Fact]
        public void DeviceGetsEachReplyOnItsOwnConnection()
        {
            using (Process server = BuiltPrograms.Start("GPRSConnectionLayer.exe", BuiltPrograms.NewDirectory()))
            {
                List<string> output = new List<string>();
                server.OutputDataReceived += (sender, e) => { lock (output) output.Add(e.Data); };
                server.BeginOutputReadLine();
                try
                {
                    using (TcpClient device = Connect())
                    {
                        NetworkStream stream = device.GetStream();
                        // Each Read fails after 30 seconds instead of blocking forever when no
                        // reply comes.
                        stream.ReadTimeout = 30000;
                        Assert.Equal("BENR,0000,##,1000,158",
                            Exchange(stream, "BENR,0000,358123456789,08637860,#!TRG#,0001,nnn"));
                        Assert.Equal("BENR,0000,##,1001,159",
                            Exchange(stream, "XXXX,0000,358123456789,08637860,#!TRG#,0001,nnn"));
                        Assert.Equal("BENR,0000,##,1000,158",
                            Exchange(stream, "BENR,0000,358123456789,08637860,#!LOC+51.5#,0001,nnn"));
                        Assert.True(SpinWait.SpinUntil(() => { lock (output) return output.Contains(" message=!LOC+51.5"); }, 30000));
                    }
                }
                finally
                {
                    server.Kill();
                }
            }
        }

        static TcpClient Connect()
        {
            // Retries every half second while the server starts; once attempt reaches 120, about a
            // minute, the filter is false and the SocketException propagates.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new TcpClient("127.0.0.1", 8484);
                }
                catch (SocketException) when (attempt < 120)
                {
                    Thread.Sleep(500);
                }
            }
        }

        static string Exchange(NetworkStream stream, string message)
        {
            byte[] data = Encoding.ASCII.GetBytes(message);
            stream.Write(data, 0, data.Length);
            byte[] reply = new byte[1024];
            return Encoding.ASCII.GetString(reply, 0, stream.Read(reply, 0, reply.Length));
        }
    }
}
