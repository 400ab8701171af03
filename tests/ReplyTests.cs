/*
 * Sends hand-built HTTP requests with multipart/related bodies to the service's listener and
 * checks three things: the raw status line, the event lines on standard output and the encrypted
 * files under C:/c32. Each test gets a new instance, so the constructor redirects Console into
 * events and opens a listener, and Dispose closes it. Post writes a whole request and reads until
 * the service closes the connection. PostParts frames parts with the boundary and a byte-counted
 * Content-Length. WaitForEvent polls because events can appear after the 202 reply.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BEHC32Service;
using Xunit;

// Replies POSTed to the service's listener; the stand-in session prints the events to the console.
public class ReplyTests : IDisposable
{
    /// <summary>
    /// Goes into the RelatesTo header; events echo it, stored files are named after it, and Decrypt
    /// derives the DES key and IV from it.
    /// </summary>
    const string Id = "0f8fad5b-d9cb-469f-a165-70867728950e";
    /// <summary>
    /// The {0} slot takes the Body content through string.Format.
    /// </summary>
    const string Soap = "<soapenv:Envelope xmlns:soapenv=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wsa=\"http://www.w3.org/2005/08/addressing\">"
        + "<soapenv:Header><wsa:RelatesTo>urn:uuid:" + Id + "</wsa:RelatesTo></soapenv:Header><soapenv:Body>{0}</soapenv:Body></soapenv:Envelope>";
    /// <summary>
    /// Declares the boundary and start Content-Id that PostParts' parts rely on; the
    /// malformed-reply test removes these pieces one at a time.
    /// </summary>
    const string ContentType = "Content-Type: multipart/related; boundary=MIMEBoundary_1; start=\"<0.soap@c32>\"; type=\"application/xop+xml\"\r\n";

    readonly StringWriter events = new StringWriter();
    readonly BEHC32TcpService service;
    readonly string ipPort;

    public ReplyTests()
    {
        Directory.CreateDirectory("C:/c32");
        // Synchronized so the test can read events while the service writes to Console.
        Console.SetOut(TextWriter.Synchronized(events));
        service = new BEHC32TcpService();
        ipPort = service.GetIpPort(IPAddress.Loopback);
    }

    public void Dispose()
    {
        service.Dispose();
    }

    string Post(string headers, string body)
    {
        using (TcpClient client = new TcpClient())
        {
            client.Connect(IPAddress.Loopback, int.Parse(ipPort.Split(':')[1]));
            client.ReceiveTimeout = 10000;
            byte[] request = Encoding.UTF8.GetBytes("POST /C32ReplyServiceSpace HTTP/1.1\r\nHost: " + ipPort + "\r\n" + headers + "\r\n" + body);
            client.GetStream().Write(request, 0, request.Length);
            // ReadToEnd finishes only when the service closes the connection, so the whole reply
            // is captured; the timeout turns a hang into an exception.
            return new StreamReader(client.GetStream()).ReadToEnd();
        }
    }

    string PostParts(params string[] parts)
    {
        string body = "";
        foreach (string part in parts)
            body += "--MIMEBoundary_1\r\n" + part + "\r\n";
        body += "--MIMEBoundary_1--\r\n";
        // Counts UTF-8 bytes rather than characters, because the Greek text in the CCD takes two
        // bytes per letter.
        return Post(ContentType + "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n", body);
    }

    void WaitForEvent(string line)
    {
        // Up to 200 polls of 50 ms, about ten seconds, before the final assertion fails.
        for (int i = 0; i < 200 && !events.ToString().Contains(line); i++)
            Thread.Sleep(50);
        Assert.Contains(line, events.ToString());
    }

    static string Decrypt(string file)
    {
        DES des = DES.Create();
        // DES needs an 8-byte key and IV: the first eight ASCII characters of Id form the key and
        // the next eight form the IV.
        des.Key = Encoding.ASCII.GetBytes(Id.Substring(0, 8));
        des.IV = Encoding.ASCII.GetBytes(Id.Substring(8, 8));
        using (CryptoStream cs = new CryptoStream(File.OpenRead(file), des.CreateDecryptor(), CryptoStreamMode.Read))
            return new StreamReader(cs, Encoding.UTF8).ReadToEnd();
    }

    [Fact]
    public void CcdReplyIsAcceptedStoredEncryptedAndReported()
    {
        StringBuilder ccd = new StringBuilder("<ClinicalDocument xmlns=\"urn:hl7-org:v3\"><title>Continuity of Care Document</title>"
            + "<recordTarget><patientRole><patient><name><given>Ada</given><family>Lovelace</family></name></patient></patientRole></recordTarget>"
            + "<component><structuredBody>");
        // multi-byte UTF-8: in the first read, and one character split across reads (at byte 4096 of the request)
        for (int i = 1; i <= 30; i++)
            ccd.Append("<component><section><title>Section " + i + "</title><text>Narrative of section " + i + ", Ιστορικό.</text></section></component>");
        ccd.Append("</structuredBody></component></ClinicalDocument>");
        // Keeps the document long enough that the request crosses the read boundary the comment
        // above describes.
        Assert.True(ccd.Length > 3 * 1024);

        string response = PostParts("Content-Type: application/xop+xml\r\nContent-Id: <0.soap@c32>\r\n\r\n" + string.Format(Soap, ""),
            "Content-Type: text/xml\r\nContent-Id: <1.ccd@c32>\r\n\r\n" + ccd);

        Assert.Equal("HTTP/1.1 202 Accepted\r\n\r\n", response);
        WaitForEvent("C32Data: urn:uuid:" + Id + "^" + Id + Environment.NewLine);
        // The stored document is the posted CCD with an XML declaration and a stylesheet line in
        // front and CRLF after it.
        Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\r\n<?xml-stylesheet type=\"text/xsl\" href=\"CCD.xsl\"?>\r\n" + ccd + "\r\n",
            Decrypt("C:/c32/" + Id + ".xml"));
        string html = Decrypt("C:/c32/" + Id + ".html");
        Assert.Contains("<h1>Continuity of Care Document</h1>", html);
        Assert.Contains("Patient: Ada Lovelace", html);
        Assert.Contains("<h3>Section 30</h3>", html);
        Assert.Contains("<div>Narrative of section 30, Ιστορικό.</div>", html);
        // The Xml- file lists the document's elements, including the root and the nested sections.
        string lists = Decrypt("C:/c32/Xml-" + Id + ".html");
        Assert.Contains("<li><b>ClinicalDocument</b>", lists);
        Assert.Contains("<li><b>section</b>", lists);
    }

    [Fact]
    public void NegativeAckIsAcceptedAndReportedAsC32Error()
    {
        string ack = string.Format(Soap, "<Ack><ErrorCode>42</ErrorCode><ErrorText>Patient not found</ErrorText></Ack>");

        string response = PostParts("Content-Type: application/xop+xml\r\nContent-Id: <0.soap@c32>\r\n\r\n" + ack);

        Assert.Equal("HTTP/1.1 202 Accepted\r\n\r\n", response);
        WaitForEvent("C32Error: urn:uuid:" + Id + "^42^Patient not found" + Environment.NewLine);

        // When the Ack has no ErrorCode, the event reports code -1.
        Assert.Equal("HTTP/1.1 202 Accepted\r\n\r\n", PostParts("Content-Type: application/xop+xml\r\nContent-Id: <0.soap@c32>\r\n\r\n"
            + string.Format(Soap, "<Ack><ErrorText>Patient not found</ErrorText></Ack>")));
        WaitForEvent("C32Error: urn:uuid:" + Id + "^-1^");

        // The final boundary lacks its closing "--", yet the reply is still accepted;
        // unclosed.Length equals its byte count because it is all ASCII.
        string unclosed = "--MIMEBoundary_1\r\nContent-Id: <0.soap@c32>\r\n\r\n"
            + string.Format(Soap, "<Ack><ErrorCode>7</ErrorCode><ErrorText>Record locked</ErrorText></Ack>") + "\r\n--MIMEBoundary_1";
        Assert.Equal("HTTP/1.1 202 Accepted\r\n\r\n", Post(ContentType + "Content-Length: " + unclosed.Length + "\r\n", unclosed));
        WaitForEvent("C32Error: urn:uuid:" + Id + "^7^Record locked" + Environment.NewLine);

        // A body with no boundary at all is still answered 202 and reported with an empty id and
        // code -1.
        Assert.Equal("HTTP/1.1 202 Accepted\r\n\r\n", Post(ContentType + "Content-Length: 5\r\n", "parts"));
        WaitForEvent("C32Error: ^-1^");
    }

    [Fact]
    public void MalformedRepliesAreRefusedWithTheReason()
    {
        // The part has no Content-Id, so the request with complete headers fails on that check in
        // the last assertion.
        string body = "--MIMEBoundary_1\r\nContent-Type: application/xop+xml\r\n\r\n" + string.Format(Soap, "") + "\r\n--MIMEBoundary_1--\r\n";
        string length = "Content-Length: " + body.Length + "\r\n";

        // Each request breaks one header, and the 400 status line names the check that failed.
        Assert.Equal("HTTP/1.1 400 Bad Request: Content-Type boundary\r\n\r\n",
            Post("Content-Type: multipart/related; start=\"<0.soap@c32>\"\r\n" + length, body));
        Assert.Equal("HTTP/1.1 400 Bad Request: Content-Type start\r\n\r\n",
            Post("Content-Type: multipart/related; boundary=MIMEBoundary_1;\r\n" + length, body));
        Assert.Equal("HTTP/1.1 400 Bad Request: Content-Length\r\n\r\n",
            Post(ContentType + "Content-Length: many\r\n", body));
        Assert.Equal("HTTP/1.1 400 Bad Request: Content-Id #1\r\n\r\n",
            Post(ContentType + length, body));
    }
}
