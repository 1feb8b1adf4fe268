// Stand-in of the Protel hotel system's interface server, which is not to be had here: written from
// what the Protel client sends and reads. It keeps the reservations of a data file in memory, serves
// FindReservationByRoom, CloseInvoice and ReOpenInvoice on 127.0.0.1, and prints a line a request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Protel;

namespace ProtelServer
{
    public sealed class Server
    {
        private static readonly XmlSerializer ReservationSerializer = new XmlSerializer(typeof(ReservationRequest));
        private static readonly XmlSerializer InvoiceSerializer = new XmlSerializer(typeof(InvoiceRequest));
        private readonly TcpListener _listener;
        private readonly Reservation[] _reservations;

        public Server(string reservationsFile, int port)
        {
            using (var file = File.OpenRead(reservationsFile))
                _reservations = ((ReservationRequest)ReservationSerializer.Deserialize(file)).Reservation;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            var file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reservations.xml");
            var port = args.Length > 1 ? int.Parse(args[1]) : 5029;
            new Server(file, port);
            Console.WriteLine("Protel server replacement on 127.0.0.1:{0}, reservations from {1}", port, file);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Serves one connection at a time, each for as many requests as the client sends.</summary>
        private void Serve()
        {
            while (true)
            {
                using (var client = _listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    try { while (Answer(stream)) { } }
                    catch (IOException) { }
                }
            }
        }

        private bool Answer(Stream stream)
        {
            var head = new List<string>();
            for (var line = ReadLine(stream); line != ""; line = ReadLine(stream))
            {
                if (line == null) return false;
                head.Add(line);
            }
            var headers = head.Skip(1).Select(a => a.Split(new[] { ':' }, 2)).ToDictionary(a => a[0].Trim(), a => a.Length > 1 ? a[1].Trim() : "");
            var method = head[0].Split(' ').ElementAtOrDefault(1);
            headers.TryGetValue("Transaction", out var transaction);
            headers.TryGetValue("Content-length", out var length);
            var body = new byte[int.TryParse(length, out var n) ? n : 0];
            for (var read = 0; read < body.Length; read += n)
                if ((n = stream.Read(body, read, body.Length - read)) == 0) return false;

            string success = "0", outcome, content = "";
            try
            {
                var text = Encoding.UTF8.GetString(body);
                switch (method)
                {
                    case "FindReservationByRoom":
                        var room = ((ReservationRequest)ReservationSerializer.Deserialize(new StringReader(text))).Room;
                        var found = _reservations.Where(a => a.Room == room).ToArray();
                        content = Write(new ReservationRequest { Reservation = found });
                        outcome = $"{found.Length} reservation(s) in room {room}";
                        break;
                    case "CloseInvoice":
                    case "ReOpenInvoice":
                        outcome = Post((InvoiceRequest)InvoiceSerializer.Deserialize(new StringReader(text)));
                        break;
                    default:
                        throw new InvalidOperationException($"Unknown method {method}");
                }
            }
            catch (Exception e)
            {
                success = "1";
                outcome = "refused: " + (e.InnerException ?? e).Message;
                content = Write(new ReservationRequest { Error = outcome });
            }

            Console.WriteLine("{0} transaction {1}: {2}", method, transaction, outcome);
            var reply = Encoding.UTF8.GetBytes(
                $"HTTP/1.1 200 OK\r\nTransaction: {transaction}\r\nSuccess: {success}\r\nContent-length: {Encoding.UTF8.GetByteCount(content)}\r\n\r\n{content}");
            stream.Write(reply, 0, reply.Length);
            return true;
        }

        /// <summary>
        /// Each payment with a ResNo moves that reservation's balance by its amount; nothing is
        /// posted when one of them names an unknown or blocked reservation.
        /// </summary>
        private string Post(InvoiceRequest invoice)
        {
            var items = invoice.Items ?? new Item[0];
            var charges = items.OfType<Payment>().Where(a => a.ResNo != null)
                .Select(a => new { a.TotalAmount, Reservation = _reservations.FirstOrDefault(r => r.ResNo == a.ResNo) ?? throw new InvalidOperationException($"No reservation {a.ResNo}") })
                .ToList();
            var blocked = charges.FirstOrDefault(a => a.Reservation.Blocked == "1");
            if (blocked != null) throw new InvalidOperationException($"Reservation {blocked.Reservation.ResNo} is blocked");
            var outcome = $"{items.Length} item(s), {items.OfType<Revenue>().Sum(a => a.TotalAmount):0.00} revenue";
            foreach (var charge in charges)
            {
                var reservation = charge.Reservation;
                reservation.Balance = (decimal.Parse(reservation.Balance, CultureInfo.InvariantCulture) + charge.TotalAmount).ToString("0.00", CultureInfo.InvariantCulture);
                outcome += $", reservation {reservation.ResNo} balance {reservation.Balance}";
            }
            return outcome;
        }

        private static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            for (var b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b < 0) return null;
                bytes.Add((byte)b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        private static string Write(ReservationRequest body)
        {
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", "");
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                ReservationSerializer.Serialize(writer, body, namespaces);
            return text.ToString();
        }
    }
}
