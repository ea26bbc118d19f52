/*
 * Integration tests that run the start script found four directories above the test binaries, poll
 * the service's WSDL until it answers, then send SOAP 1.1 requests and read back the single Result
 * element. xUnit shares one Service across all LANVADEXTests facts through IClassFixture, so the
 * process starts once and is killed when the fixture is disposed. Each fact works on its own work
 * order, WO1 to WO5.
 */
using System.Diagnostics;
using System.Text;
using System.Xml.Linq;
using Xunit;

/// <summary>Runs ./start (service, nginx and the MES database stand-in) and calls the service by SOAP 1.1.</summary>
public sealed class Service : IDisposable
{
    const string Url = "http://127.0.0.1:8080/LANVADEX.asmx";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };
    readonly Process start = Process.Start(Path.Combine(AppContext.BaseDirectory, "../../../../start"))!;

    public Service()
    {
        // Tries once per second, 180 times (about three minutes); while the service is down,
        // .Result wraps the connection failure in an AggregateException, which just means not
        // ready yet.
        for (var second = 0; second < 180; second++, Thread.Sleep(1000))
        {
            try { if (Http.GetAsync(Url + "?wsdl").Result.IsSuccessStatusCode) return; }
            catch (AggregateException) { }
        }
        // A constructor that throws leaves no object to dispose, so the script is stopped here
        // before failing.
        Dispose();
        throw new TimeoutException("the service did not answer");
    }

    public string Call(string method, params (string Name, object Value)[] args)
    {
        // Each argument becomes a child element in the same namespace, with its value written as
        // text, e.g. ("icount", 2) gives an icount element holding 2.
        var body = new XElement(XName.Get(method, "http://tempuri.org/"), args.Select(a => new XElement(XName.Get(a.Name, "http://tempuri.org/"), a.Value)));
        XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        var request = new HttpRequestMessage(HttpMethod.Post, Url)
        {
            Content = new StringContent(new XElement(soap + "Envelope", new XElement(soap + "Body", body)).ToString(), Encoding.UTF8, "text/xml")
        };
        request.Headers.Add("SOAPAction", $"\"http://tempuri.org/{method}\"");
        var answer = XDocument.Parse(Http.Send(request).Content.ReadAsStringAsync().Result);
        // Single throws unless exactly one such element exists, so a SOAP fault fails the test.
        return answer.Descendants(XName.Get(method + "Result", "http://tempuri.org/")).Single().Value;
    }

    public void Dispose()
    {
        // Signals only the script's own process, then waits for it to end.
        Process.Start("kill", start.Id.ToString()).WaitForExit();
        start.WaitForExit();
    }
}

public class LANVADEXTests(Service service) : IClassFixture<Service>
{
    [Fact]
    public void CheckMESWOExistGivesPartAndModelOrZero()
    {
        Assert.Equal("PN-100;MODEL-A", service.Call("CheckMESWOExist", ("swo", "WO1")));
        Assert.Equal("0", service.Call("CheckMESWOExist", ("swo", "NO-SUCH-WO")));
        var answers = new string[200];
        // One barrier participant per thread, so all 200 calls are released at once and reach the
        // service concurrently.
        var ready = new Barrier(answers.Length);
        var together = answers.Select((_, i) => new Thread(() => { ready.SignalAndWait(); answers[i] = service.Call("CheckMESWOExist", ("swo", "WO1")); })).ToList();
        together.ForEach(thread => thread.Start());
        together.ForEach(thread => thread.Join());
        Assert.All(answers, answer => Assert.Equal("PN-100;MODEL-A", answer));
    }

    [Fact]
    public void GetMESWONotPrintSNCountsUnsentPieces()
    {
        Assert.Equal("2", service.Call("GetMESWONotPrintSN", ("swo", "WO2")));
    }

    [Fact]
    public void SendSMTSNHandsOutSNs()
    {
        Assert.Equal("SN3-1;SN3-2", service.Call("SendSMTSN", ("swo", "WO3"), ("sTerminalID", "P1"), ("icount", 2)));
        // Two pieces were just handed out, so WO3's unsent count is now 1.
        Assert.Equal("1", service.Call("GetMESWONotPrintSN", ("swo", "WO3")));
    }

    [Fact]
    public void UploadMESSNTakesOnlySentSNs()
    {
        var sent = service.Call("SendSMTSN", ("swo", "WO4"), ("sTerminalID", "P1"), ("icount", 2));
        Assert.Equal("OK", service.Call("UploadMESSN", ("sSNList", sent), ("sTerminalID", "P1")));
        // SN4-3 was not among the two SNs sent above, so the upload is refused.
        Assert.Equal("NG", service.Call("UploadMESSN", ("sSNList", "SN4-3"), ("sTerminalID", "P1")));
    }

    [Fact]
    public void GetMESWOSNPrintStatusGivesUnprintedSNOnly()
    {
        Assert.Equal("SN5-1", service.Call("GetMESWOSNPrintStatus", ("sSN", "SN5-1")));
        // Sending and uploading SN5-1 is what makes its status change to "0".
        service.Call("UploadMESSN", ("sSNList", service.Call("SendSMTSN", ("swo", "WO5"), ("sTerminalID", "P1"), ("icount", 1))), ("sTerminalID", "P1"));
        Assert.Equal("0", service.Call("GetMESWOSNPrintStatus", ("sSN", "SN5-1")));
    }
}
