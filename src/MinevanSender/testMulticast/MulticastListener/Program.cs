/*
 * Joins a UDP multicast group on a chosen local interface, optionally as a source-specific
 * membership, and prints received datagrams until the process is killed. Settings come from
 * positional arguments or, with none given, from console prompts. Each datagram is decoded as
 * UTF-16 and its first 40 characters are written out.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;


namespace Minevan
{

    class Program
    {

        public static void Main(string[] args)
        {

            string version = "=={version 20180208a}==";
            string group = "127.0.0.1";
            int port = 44444;
            string localInt = "127.0.0.1";
            string ssmSource = "127.0.0.1";

            if (args.Length == 0)
            {
                Console.WriteLine(version);
                Console.WriteLine("\n[GROUP] [PORT] [INTERFACE] (SSMsrc)\n");
                group = Prompt("Group");
                port = Int32.Parse(Prompt("Port"));
                localInt = Prompt("Local Int");
                // An empty reply turns off source-specific membership, because the join below
                // checks for null or empty.
                ssmSource = Prompt("SSM Src (return for none)");
            }
            else
            {
                Console.WriteLine(version);
                // Arguments are group, port, interface, then an optional source, so at least three
                // are required.
                localInt = args[2];
                group = args[0];
                port = Int32.Parse(args[1]);
                ssmSource = args.Length > 3 ? args[3] : null;
            }
            

            UdpClient udpClient = new UdpClient();
            udpClient.ExclusiveAddressUse = false;

            IPAddress localAddress = IPAddress.Parse(localInt);


            // Binding to any address on the port lets group traffic reach the socket; the
            // interface is chosen by the join instead.
            IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, port);

            // Together with the ExclusiveAddressUse setting, this lets other listeners share the
            // port, and it must be set before Bind.
            udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

            udpClient.Client.Bind(localEndPoint);

            IPAddress multicastaddress = IPAddress.Parse(group);
            if (!String.IsNullOrEmpty(ssmSource))
            {
                IPAddress ssm = IPAddress.Parse(ssmSource);
                // The option value is the group, source and interface addresses in that order, 12
                // bytes for IPv4.
                List<byte> optionValue = new List<byte>();
                optionValue.AddRange(multicastaddress.GetAddressBytes());
                optionValue.AddRange(ssm.GetAddressBytes());
                optionValue.AddRange(localAddress.GetAddressBytes());
                udpClient.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddSourceMembership, optionValue.ToArray());

            }
            else
            {
                udpClient.JoinMulticastGroup(multicastaddress, localAddress);
            }

            Console.WriteLine("Listening this will never quit so you will need to ctrl-c it");

            while (true)
            {

                // Receive overwrites this with the sender's endpoint.
                var remoteEp = localEndPoint;

                byte[] data = udpClient.Receive(ref remoteEp);
                string text = Encoding.Unicode.GetString(data);

                // Math.Min keeps Substring in range, so a 10-byte datagram prints all 5
                // characters.
                Console.WriteLine(text.Substring(0, Math.Min(40, text.Length)));


            }
        }

        static string Prompt(string text)
        {
            Console.Out.Write(text + ": ");
            return Console.In.ReadLine();
        }
    }
}
