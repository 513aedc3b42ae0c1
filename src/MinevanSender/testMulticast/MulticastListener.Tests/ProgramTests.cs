using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Minevan
{

    public class ProgramTests
    {

        [Fact]
        public void ArgumentsPrintEachDatagramCutTo40Characters()
        {
            // 43 characters long, so the test also checks that a line of exactly its first 40
            // characters appears.
            string text = new string('x', 40) + "cut";
            var lines = Listen(44451, "239.1.2.3 44451 127.0.0.1", "", ("127.0.0.2", text), ("127.0.0.2", "short"));

            Assert.Contains("=={version 20180208a}==", lines);
            Assert.Contains(text.Substring(0, 40), lines);
        }

        [Fact]
        public void SsmSourcePrintsOnlyThatSource()
        {
            var lines = Listen(44452, "239.1.2.3 44452 127.0.0.1 127.0.0.1", "", ("127.0.0.2", "from two"), ("127.0.0.1", "from one"));

            Assert.DoesNotContain("from two", lines);
        }

        [Fact]
        public void PromptsWithEmptySsmJoinAnySource()
        {
            // The answers are the group, port and interface, then an empty line for the source;
            // the test passes once "prompted" is printed.
            Listen(44453, "", "239.1.2.3\n44453\n127.0.0.1\n\n", ("127.0.0.2", "prompted"));
        }

        // Starts the program, sends each datagram once it listens, and returns its lines once the last is printed.
        static List<string> Listen(int port, string arguments, string answers, params (string Source, string Text)[] datagrams)
        {
            var lines = new List<string>();
            // The working directory is the test output folder, so the relative dll name resolves
            // there.
            var start = new ProcessStartInfo("dotnet", "MulticastListener.dll " + arguments) { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                try
                {
                    process.StandardInput.Write(answers);
                    process.StandardInput.Flush();
                    WaitFor(process, lines, "Listening");
                    foreach (var datagram in datagrams)
                    {
                        // Binding to the source address with port 0 (any free port) makes that
                        // address the datagram's source.
                        using (var sender = new UdpClient(new IPEndPoint(IPAddress.Parse(datagram.Source), 0)))
                        {
                            sender.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
                            // UTF-16 gives two bytes per character, so 43 characters become 86
                            // bytes.
                            byte[] data = Encoding.Unicode.GetBytes(datagram.Text);
                            sender.Send(data, data.Length, new IPEndPoint(IPAddress.Parse("239.1.2.3"), port));
                        }
                    }
                    WaitFor(process, lines, datagrams[datagrams.Length - 1].Text);
                }
                finally
                {
                    // This runs in finally, so the child is stopped even when an assert or timeout
                    // throws.
                    process.Kill();
                    process.WaitForExit();
                }
            }
            return lines;
        }

        static void WaitFor(Process process, List<string> lines, string text)
        {
            // Lines already read count as a match, so text printed earlier ends the loop at once.
            while (!lines.Exists(line => line.Contains(text)))
            {
                var read = process.StandardOutput.ReadLineAsync();
                // A null result means stdout closed; each read gets 30 seconds.
                Assert.True(read.Wait(30000) && read.Result != null, "no line with " + text);
                lines.Add(read.Result);
            }
        }
    }
}
