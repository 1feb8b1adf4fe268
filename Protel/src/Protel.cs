/*
 * Talks to a Protel server over one shared TCP socket, sending HTTP-style POST messages with XML
 * bodies. The public calls build a ReservationRequest or InvoiceRequest. Send serializes it and
 * adds Transaction and Content-length headers. SendData writes the message and reads until
 * IsComplete sees the whole reply. Send then splits the reply into header fields and a body read
 * back as the request's own type. Server, Port and OnLog must be set before the first call,
 * because the socket connects on first use and every message is logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace Protel
{
    public static class Protel
    {
        /// <summary>
        /// Receives each outgoing message and each decoded reply; SendData invokes it without a
        /// null check, so it must be assigned first.
        /// </summary>
        public static Action<string> OnLog { get; set; }
        public static string Server { get; set; }
        public static int Port { get; set; }

        private static Socket _sock;
        private static Socket Sock
        {
            get
            {
                // A null _sock makes the left side null, which is not equal to false, so only an
                // existing socket that reports itself disconnected is dropped and replaced.
                if (_sock?.Connected == false) _sock = null;
                if (_sock == null)
                {
                    _sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // Connecting happens here, so a bad Server or Port surfaces on the first
                    // request rather than when the settings are assigned.
                    _sock.Connect(Server, Port);
                }
                return _sock;
            }
        }

        private static string SendData(string data)
        {
            OnLog(data);
            Sock.Send(Encoding.UTF8.GetBytes(data));
            var buffer = new byte[1000];
            // Raw bytes are collected and decoded once at the end, so a multi-byte UTF-8 character
            // split across two reads still decodes correctly.
            var received = new MemoryStream();
            int count;
            // A reply may be longer than the buffer and come in several pieces, so receiving goes
            // on until it is complete or the server closes the connection.
            do
            {
                // Receive returns 0 when the server closes the connection, which ends the loop
                // with whatever has arrived.
                count = Sock.Receive(buffer);
                received.Write(buffer, 0, count);
            } while (count > 0 && !IsComplete(received.ToArray()));
            var response = Encoding.UTF8.GetString(received.ToArray());
            OnLog(response);

            return response;
        }

        /// <summary>
        /// True once the reply holds its header block and as many body bytes as its Content-length
        /// gives; a reply without that header is taken as it is.
        /// </summary>
        private static bool IsComplete(byte[] reply)
        {
            // ASCII decoding yields one char per byte, so the index of the blank line is also a
            // byte offset. Example: headers ending at index 36 put the body at byte 40; with
            // Content-length: 120, a 100-byte reply holds 60 body bytes and is incomplete, while a
            // 160-byte one is complete.
            var text = Encoding.ASCII.GetString(reply);
            var end = text.IndexOf("\r\n\r\n");
            if (end < 0) return false;
            // The match is case-sensitive, so a differently spelled header counts as absent and
            // the reply is complete as soon as its headers arrive.
            var length = Regex.Match(text.Substring(0, end), @"Content-length:\s*(\d+)");
            return !length.Success || reply.Length - end - 4 >= int.Parse(length.Groups[1].Value);
        }

        private static Response Send(string method, Body body, string transaction = "1")
        {
            // Only the two request types get a serializer, and the same one later reads the reply,
            // so the reply body must have the request's type.
            XmlSerializer serializer = null;

            if (body is ReservationRequest) serializer = new XmlSerializer(typeof(ReservationRequest));
            if (body is InvoiceRequest) serializer = new XmlSerializer(typeof(InvoiceRequest));
            StringBuilder builder = new StringBuilder();
            serializer.Serialize(new StringWriter(builder), body);
            var content = builder.ToString();

            // Counted in UTF-8 bytes, matching how SendData encodes the message, not in
            // characters.
            var contentLength = Encoding.UTF8.GetBytes(content).Length;

            var response = SendData($"POST {method} HTTP/1.1\r\nTransaction: {transaction}\r\nContent-length: {contentLength}\r\n\r\n{content}");

            // A reply with no blank line after its headers makes IndexOf return -1 and Substring
            // throw.
            var head = response.Substring(0, response.IndexOf("\r\n\r\n"));
            var data = response.Remove(0, response.IndexOf("\r\n\r\n")).TrimStart('\r', '\n', ' ');
            // The status line is skipped. Only the text between the first and second colon is
            // kept, so Transaction: 12:30 yields 12. A line without a colon throws when index 1 is
            // read.
            var headers = head.Split(new[] { "\r\n" }, StringSplitOptions.None).Skip(1).Select(a => new
            {
                header = a.Split(':')[0],
                value = a.Split(':')[1].TrimStart()
            }).ToList();

            Response resp = new Response();
            // Names match exactly; a missing header gives null.
            resp.Contentlength = headers.FirstOrDefault(a => a.header == "Content-length")?.value;
            resp.Transaction = headers.FirstOrDefault(a => a.header == "Transaction")?.value;
            resp.TransactionSource = headers.FirstOrDefault(a => a.header == "TransactionSource")?.value;
            resp.Success = headers.FirstOrDefault(a => a.header == "Success")?.value;


            // A reply holding only headers has no body to deserialize.
            if (!string.IsNullOrWhiteSpace(data))
            {
                resp.Body = serializer.Deserialize(new StringReader(data)) as Body;
            }


            return resp;
        }

        public static Reservation[] FindReservationbyRoom(int room)
        {
            var req = new ReservationRequest
            {
                Room = room.ToString()
            };

            // The transaction value is the local time of day with milliseconds, so 14:03:07.250
            // gives 140307250.
            var resp = Send("FindReservationByRoom", req, DateTime.Now.ToString("HHmmssfff"));
            // Success is compared as text. Only "0" with a body returns, and the array is null if
            // the body held no Reservation elements.
            if (resp.Success == "0")
            {
                if (resp.Body != null)
                {
                    return ((ReservationRequest)resp.Body).Reservation;
                }
            }

            // Any other outcome throws, carrying the reply's Errortext when there is one, else the
            // word Error.
            throw new Exception((resp.Body as ReservationRequest)?.Error ?? "Error");
        }

        public static Response CloseInvoice(string outlet, string user, string invoice, string resNo, List<Revenue> revenues, List<Payment> payments = null)
        {
            // The charge posts the revenue total to the reservation; revenues of 12.50 and 7.50
            // give a 20.00 charge.
            var charge = new Payment
            {
                TotalAmount = revenues.Sum(a => a.TotalAmount),
                ResNo = resNo
            };

            List<Item> items = new List<Item>();
            items.AddRange(revenues);
            // When resNo is set, the supplied payments are ignored; when both are null, only the
            // revenues are sent.
            if (resNo != null)
                items.Add(charge);
            else
                if (payments!=null)
                items.AddRange(payments);

            var req = new InvoiceRequest()
            {
                Items = items.ToArray(),
                Outlet = outlet,
                Creation = DateTime.Now.ToString("yyyyMMddHHmmss"),
                User = user,
                Invoice = invoice
            };

            // The reply is returned without checking Success, so callers must inspect it
            // themselves.
            return Send("CloseInvoice", req, DateTime.Now.ToString("HHmmssfff"));
        }


        public static Response Reopen(string outlet, string user, string invoice, string resNo, List<Revenue> revenues, List<Payment> payments=null)
        {
            // Negated, so the 20.00 example in CloseInvoice becomes -20.00 against the
            // reservation.
            var charge = new Payment
            {
                TotalAmount =-revenues.Sum(a => a.TotalAmount),
                ResNo = resNo
            };

            List<Item> items = new List<Item>();
            items.AddRange(revenues);
            if (resNo != null)
                items.Add(charge);
            else
                if (payments!=null)
                items.AddRange(payments);

            var req = new InvoiceRequest()
            {
                Items = items.ToArray(),
                Outlet = outlet,
                Creation = DateTime.Now.ToString("yyyyMMddHHmmss"),
                User = user,
                Invoice = invoice
            };

            return Send("ReOpenInvoice", req, DateTime.Now.ToString("HHmmssfff"));
        }
    }

    /// <summary>
    /// Header values stay strings; Body remains null when the reply carried no body text.
    /// </summary>
    public class Response
    {
        public string Success { get; set; }
        public string Transaction { get; set; }
        public string TransactionSource { get; set; }
        public string Contentlength { get; set; }
        public Body Body { get; set; }
    }

    /// <summary>
    /// Both request types share the Body root element name, which is why Send picks the serializer
    /// from the runtime type.
    /// </summary>
    [XmlInclude(typeof(InvoiceRequest)), XmlInclude(typeof(ReservationRequest))]
    [XmlRoot(ElementName = "Body")]
    public class Body
    {

    }

    [XmlRoot(ElementName = "Body")]
    public class InvoiceRequest : Body
    {
        public string Creation { get; set; }
        public string Outlet { get; set; }
        public string User { get; set; }
        public string Invoice { get; set; }
        public string Table { get; set; }
        public string MPEHotel { get; set; }
        public string Shift { get; set; }
        /// <summary>
        /// Written as repeated Item elements with no wrapping element; the XmlInclude on Item lets
        /// Revenue and Payment entries appear there.
        /// </summary>
        [XmlElement(ElementName = "Item")]
        public Item[] Items { get; set; }
    }

    [XmlInclude(typeof(Revenue)), XmlInclude(typeof(Payment))]
    [XmlRoot(ElementName = "Item")]
    public class Item
    {
        public decimal TotalAmount { get; set; }
        public string Type { get; set; }
        public string Text { get; set; }
    }

    public class Revenue : Item
    {
        public int Productgroup { get; set; }
        public string TaxClassification { get; set; }
        public string Article { get; set; }
        public string SingleAmount { get; set; }
        public string Quantity { get; set; }
        /// <summary>
        /// This field hides the inherited Type property, so code holding the object as an Item sees
        /// the property, not this value.
        /// </summary>
        public string Type = "Revenue";
    }

    public class Payment : Item
    {
        public string ResNo { get; set; }
        /// <summary>
        /// C# forbids a member named like its enclosing class, so the property is renamed and the
        /// attribute restores the Payment element name.
        /// </summary>
        [XmlElement(ElementName = "Payment")]
        public string _Payment { get; set; }
        public string Comment { get; set; }
        public string Type = "Payment";
    }

    [XmlRoot(ElementName = "Body")]
    public class ReservationRequest : Body
    {
        [XmlElement(ElementName = "Room")]
        public string Room { get; set; }
        [XmlElement(ElementName = "Reservation")]
        public Reservation[] Reservation { get; set; }
        /// <summary>
        /// Filled from the reply's Errortext element; FindReservationbyRoom uses it as the
        /// exception message.
        /// </summary>
        [XmlElement(ElementName = "Errortext")]
        public string Error { get; set; }
    }

    /// <summary>
    /// Every value, dates and amounts included, stays a string as received, so callers parse them
    /// as needed.
    /// </summary>
    [XmlRoot(ElementName = "Reservation")]
    public class Reservation
    {
        [XmlElement(ElementName = "ResNo")]
        public string ResNo { get; set; }
        [XmlElement(ElementName = "Blocked")]
        public string Blocked { get; set; }
        [XmlElement(ElementName = "Room")]
        public string Room { get; set; }
        [XmlElement(ElementName = "MPEHotel")]
        public string MPEHotel { get; set; }
        [XmlElement(ElementName = "Profile")]
        public string Profile { get; set; }
        [XmlElement(ElementName = "FirstName")]
        public string FirstName { get; set; }
        [XmlElement(ElementName = "LastName")]
        public string LastName { get; set; }
        [XmlElement(ElementName = "Arrival")]
        public string Arrival { get; set; }
        [XmlElement(ElementName = "Departure")]
        public string Departure { get; set; }
        [XmlElement(ElementName = "RoomRate")]
        public string RoomRate { get; set; }
        [XmlElement(ElementName = "Balance")]
        public string Balance { get; set; }
        [XmlElement(ElementName = "CreditLimit")]
        public string CreditLimit { get; set; }
    }
}
