using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using FrontHost;
using Protel;
using Resto.Front.Api.ProtelPlugin.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProtelPlugin.Tests
{
    /// <summary>
    /// The plug-in keeps static state, so as in the till it is created once a process: the till
    /// stand-in, the real plug-in, and the Protel server replacement in-process on 127.0.0.1.
    /// </summary>
    internal static class Front
    {
        public static readonly Till Till;
        public static readonly Resto.Front.Api.ProtelPlugin.ProtelPlugin Plugin;
        private static readonly StringWriter Output = new StringWriter();
        private static int _lastOrder;

        static Front()
        {
            new ProtelServer.Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reservations.xml"), Settings.Default.Port);
            Till = new Till(new ConsoleView(null, Output), Path.Combine(Path.GetTempPath(), "protel-tests-" + Guid.NewGuid()));
            Till.Start();
            // Under Mono the settings come from the entry program's config, here the test host's,
            // so the tests point Server at this machine themselves, as the till's App.config does.
            Settings.Default["Server"] = "127.0.0.1";
            Plugin = new Resto.Front.Api.ProtelPlugin.ProtelPlugin();
        }

        /// <summary>Runs a till command with the answers to its dialogs, and returns what it printed.</summary>
        public static string Run(string command, params string[] answers)
        {
            Till.View.Input = new StringReader(string.Join("\n", answers));
            return During(() => Till.Run(command));
        }

        /// <summary>What the till printed and logged while the action ran.</summary>
        public static string During(Action action)
        {
            var start = Output.GetStringBuilder().Length;
            action();
            return Output.ToString().Substring(start);
        }

        /// <summary>Takes a new order of these items and returns it.</summary>
        public static Order NewOrder(string items)
        {
            Run($"order {++_lastOrder} {items}");
            return Till.Orders.Last();
        }

        /// <summary>The invoice the plug-in last sent by this method, read back from its log; null if none.</summary>
        public static InvoiceRequest Sent(string output, string method)
        {
            var request = output.LastIndexOf($"POST {method} ", StringComparison.Ordinal);
            if (request < 0) return null;
            var body = output.IndexOf("\r\n\r\n", request, StringComparison.Ordinal) + 4;
            var end = output.IndexOf("</Body>", body, StringComparison.Ordinal) + 7;
            return (InvoiceRequest)new XmlSerializer(typeof(InvoiceRequest)).Deserialize(new StringReader(output.Substring(body, end - body)));
        }

        public static decimal Balance(int room, string resNo) =>
            decimal.Parse(global::Protel.Protel.FindReservationbyRoom(room).Single(a => a.ResNo == resNo).Balance, CultureInfo.InvariantCulture);
    }
}
