using System;
using System.IO;
using Resto.Front.Api;
using Resto.Front.Api.ProtelPlugin.Helpers;
using Xunit;

public class Probe
{
    class Log : ILog
    {
        public void Info(string m) => Console.WriteLine(m);
        public void InfoFormat(string f, params object[] a) => Console.WriteLine(f, a);
        public void Warn(string m) => Console.WriteLine(m);
        public void Error(string m) => Console.WriteLine(m);
        public void Error(string m, Exception e) => Console.WriteLine(m + e);
    }
    class Integ : IIntegrationService { public string GetDataStorageDirectoryPath() => "/tmp/probe-data"; }

    [Fact]
    public void Run()
    {
        PluginContext.Log = new Log();
        PluginContext.Integration = new Integ();
        var s = new Resto.Front.Api.ProtelPlugin.Storage.Storage();
        var a = Guid.NewGuid(); var b = Guid.NewGuid();
        Console.WriteLine(TaxHelper.GetTaxClassification(a, s));
        Console.WriteLine(TaxHelper.GetTaxClassification(b, s));
        Console.WriteLine(TaxHelper.GetTaxClassification(a, s));
    }
}
