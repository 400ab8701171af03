/*
 * Runs a TCP listener, visible to COM, that accepts HTTP POSTs carrying multipart/related
 * messages, splits them into parts, answers with an HTTP status and reports the outcome to a COM
 * session through local events. BEHC32TcpService gets the session when constructed, and GetIpPort
 * starts an AsynchronousSocketListener on a background thread bound to a port the system picks;
 * the two coordinate through three ManualResetEvents and a shared C32ServiceContext. Each accepted
 * connection gets its own StateObject, and RequestCallback moves it through stages: find the POST
 * line, read headers, then gather the body until Content-Length bytes have arrived.
 * ProcessBodyContent then cuts the body at the boundary. With more than one part it writes the
 * second part as XML plus two XSLT renderings, each DES-encrypted under C:\c32\, and fires
 * C32Data; with one part it reads an error code and text from it and fires C32Error.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.ComponentModel;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Security.Cryptography;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BEHC32Transform;
using System.Text.RegularExpressions;
using CIA_CSS;

namespace BEHC32Service
{
    /// <summary>
    /// Contract exposed to COM callers: start or restart the listener on an address and get back
    /// "address:port", and release everything when done.
    /// </summary>
    public interface IBEHC32TcpService
    {
        void Dispose();
        string GetIpPort(IPAddress ipAddress);
    }

    /// <summary>
    /// Owns the listener thread and the three events it shares with the listener; the COM session
    /// lives in the shared context.
    /// </summary>
    [ProgId("BEHC32Service.BEHC32TcpService"), Guid("B2CE30B4-D711-45d4-AEEB-420A14465B55"), ProvideProperty("BEHC32TcpService 1.0", "BEHC32TcpService"), ComVisible(true)]
    public class BEHC32TcpService : IDisposable, IBEHC32TcpService
    {
        public string GetIpPort(IPAddress ipAddress)
        {
            if (tStarted)
            {
                needStop.Set();
                stopped.WaitOne();
                t.Join();
                t = null;
                // The old listener's accept event is closed here; the new listener below creates
                // its own.
                csc.listener.allDone.Close();
                ListenerStarted.Reset();
                needStop.Reset();
                stopped.Reset();
            }
            csc.ipAddress = ipAddress;
            csc.listener = new AsynchronousSocketListener(needStop, ListenerStarted, stopped, csc);
            // pgmDirectory is later joined directly with "xml.xsl", so a trailing backslash is
            // added when missing, e.g. "C:\app" becomes "C:\app\".
            csc.pgmDirectory = Directory.GetCurrentDirectory();
            if (!csc.pgmDirectory.EndsWith(@"\"))
                csc.pgmDirectory = csc.pgmDirectory + @"\";
            t = new Thread(new ThreadStart(csc.listener.StartListening));
            t.Start();
            // StartListening sets this event after Bind has recorded csc.Port, and again when it
            // exits, so this wait returns whether binding succeeded or failed.
            ListenerStarted.WaitOne();
            tStarted = true;
            return csc.ipAddress.ToString() + ":" + csc.Port;
        }

        /// <summary>
        /// Takes the Session from a CSS_ServerClass COM object and then releases the server object,
        /// keeping only the session reference. Throws if no session comes back, so a constructed
        /// instance always has gSession set.
        /// </summary>
        public BEHC32TcpService()
        {
            csc = new C32ServiceContext();
            CIA_CSS.ICSS_Server css = new CSS_ServerClass();

            csc.gSession = css.Session;
            if (Marshal.IsComObject(css))
                Marshal.ReleaseComObject(css);
            if (csc.gSession == null)
            {
                throw new ApplicationException("BEHC32TcpSerice: Unable to access Session object.");
            }
        }

        /// <summary>
        /// Shared with the listener, which writes Port into it and reads ipAddress, pgmDirectory
        /// and gSession from it.
        /// </summary>
        C32ServiceContext csc;
        Thread t;
        /// <summary>
        /// Becomes true after the first start and is never cleared; both GetIpPort and Dispose use
        /// it to decide whether a running thread must be stopped.
        /// </summary>
        bool tStarted = false;
        /// <summary>
        /// Separate flags for the Dispose path and the finalizer path, so each path runs at most
        /// once.
        /// </summary>
        bool disposedT = false;
        bool disposedF = false;
        /// <summary>
        /// ListenerStarted is set by the listener once it is bound; needStop is set here to end the
        /// accept loop; stopped is set by the listener after its socket is closed.
        /// </summary>
        private ManualResetEvent ListenerStarted = new ManualResetEvent(false);
        private ManualResetEvent needStop = new ManualResetEvent(false);
        private ManualResetEvent stopped = new ManualResetEvent(false);

        /// <summary>
        /// Dispose(false) only marks disposedF; all release work happens on the disposing path.
        /// </summary>
        ~BEHC32TcpService()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Take yourself off the Finalization queue
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managed cleanup runs only when disposing is true: stop the thread, close the events, and
        /// release the COM session.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Check to see if Dispose has already been called.
                if (disposedT)
                    return;

                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                disposedT = true;
            }
            else
            {
                // Check to see if the finalizer has already run.
                if (disposedF)
                    return;

                disposedF = true;
            }

            if (disposing)
            {
                // Dispose unmanaged managed resources.
                try
                {
                    // Same stop order as in GetIpPort; the events must still be open while the
                    // thread waits on them, so they are closed only after Join.
                    if (tStarted)
                    {
                        needStop.Set();
                        stopped.WaitOne();
                        t.Join();
                    }
                    t = null;

                    needStop.Close();
                    stopped.Close();
                    ListenerStarted.Close();

                    needStop = null;
                    stopped = null;
                    csc.listener = null;

                    // A failure to release the session is shown in a message box, and the finally
                    // still clears the reference.
                    if (csc.gSession != null)
                    {
                        try
                        {
                            if (Marshal.IsComObject(csc.gSession))
                                Marshal.ReleaseComObject(csc.gSession);
                        }
                        catch (Exception ex)
                        {
                            string msg = "BEHC32TcpService:Marshal.ReleaseComObject:Session: " + ex.Message;
                            MessageBox.Show(msg, "BEHC32TcpService Dispose Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                        finally
                        {
                            csc.gSession = null;
                        }
                    }
                    GC.SuppressFinalize(this);
                }
                catch (Exception ex)
                {
                    // Any failure during disposal is shown to the user and not rethrown.
                    string msg = "BEHC32TcpService.Dispose(): " + ex.Message;
                    MessageBox.Show(msg, "BEHC32TcpService Dispose Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
        }

    }

    /// <summary>
    /// Context passed from the service to the listener. Port is written as text on the listener
    /// thread after Bind and read by GetIpPort after the started event.
    /// </summary>
    public class C32ServiceContext
    {
        public AsynchronousSocketListener listener;
        public string pgmDirectory;
        public string Port;
        public ICSS_Session gSession;
        public IPAddress ipAddress;
    }

    // State object for reading client data asynchronously
    public class StateObject
    {
        // Client  socket.
        public Socket workSocket = null;
        // Size of receive buffer.
        public const int BufferSize = 1024;
        // Receive buffer.
        public byte[] buffer = new byte[BufferSize];
        /// <summary>
        /// Holds decoded text not yet consumed; each parsing stage removes what it has recognized
        /// from the front.
        /// </summary>
        public StringBuilder sb = new StringBuilder();
        // Decodes the UTF-8 bytes, keeping a character split across reads until its end arrives.
        public Decoder decoder = Encoding.UTF8.GetDecoder();
        // These contain the pieces of the Multipart/Related
        // message text (headers, contents, and attachments)
        public List<string> headers = new List<string>();
        /// <summary>
        /// cids and attachments are filled in parallel, so the same index gives a part's Content-Id
        /// and its body.
        /// </summary>
        public List<string> cids = new List<string>();
        public List<string> attachments = new List<string>();

        //These control how the buffer is processed
        public int receiverState = 0;
        /// <summary>
        /// receiverState is 0 while looking for the POST line, 1 while reading headers, 3 while
        /// waiting for more body, and 4 when the message is finished. contentLength comes from the
        /// header; bodyLengthLeft counts body bytes not yet received and may go below zero.
        /// </summary>
        public int contentLength = 0;
        public int bodyLengthLeft = 0;
        /// <summary>
        /// boundaryString holds the delimiter with its leading "--"; startcid comes from the start
        /// parameter; msgId comes from the first part's RelatesTo and names the output files and
        /// prefixes each event payload.
        /// </summary>
        public string boundaryString;
        public string startcid;
        public string msgId;
    }

    /// <summary>
    /// The accept loop runs on the service's background thread; reads, parsing and sends for each
    /// connection run on asynchronous callbacks.
    /// </summary>
    public class AsynchronousSocketListener : IDisposable
    {
        private C32ServiceContext csc;
        // Thread signal.
        public ManualResetEvent allDone = new ManualResetEvent(false);
        private ManualResetEvent needStop;
        private ManualResetEvent stopped;
        private ManualResetEvent started;
        /// <summary>
        /// Set once needStop wins the wait; AcceptCallback checks it so the accept still pending
        /// when the socket closes is ignored.
        /// </summary>
        private bool stopping = false;
        private Socket listenerSocket;

        /// <summary>
        /// The events are created by the service; the listener sets started and stopped and waits
        /// on needStop.
        /// </summary>
        public AsynchronousSocketListener(ManualResetEvent needStopEvent, ManualResetEvent startedEvent, ManualResetEvent stoppedEvent, C32ServiceContext context)
        {
            needStop = needStopEvent;
            stopped = stoppedEvent;
            started = startedEvent;
            csc = context;
        }

        public void Dispose()
        {
            Dispose(true);
            // Take yourself off the Finalization queue
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The null checks mean the shared events and the socket are closed at most once through
        /// this method.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // If disposing equals true, dispose all managed
            // and unmanaged resources.
            if (disposing)
            {
                allDone.Close();
                if (needStop != null)
                {
                    needStop.Close();
                    needStop = null;
                }
                if (stopped != null)
                {
                    stopped.Close();
                    stopped = null;
                }
                if (listenerSocket != null)
                {
                    listenerSocket.Close();
                    listenerSocket = null;
                }
            }
        }


        /// <summary>
        /// Port 0 lets the system choose a free port, and the real number is read from
        /// LocalEndPoint after Bind. Each loop pass posts one BeginAccept and then waits until
        /// either AcceptCallback sets allDone or the service sets needStop.
        /// </summary>
        public void StartListening()
        {
            // Bind the socket to the local endpoint and 
            // listen for incoming connections.
            IPEndPoint localEndPoint = new IPEndPoint(csc.ipAddress, 0);

            // Create a TCP/IP socket.
            listenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // Bind the socket to the local end point and listen for incoming connections.
            try
            {
                listenerSocket.Bind(localEndPoint);
                // Written before started is set, so GetIpPort reads a filled-in port once its wait
                // returns.
                csc.Port = ((IPEndPoint)listenerSocket.LocalEndPoint).Port.ToString();
                listenerSocket.Listen(10);
                started.Set();

                while (!stopping)
                {
                    // Set the event to nonsignaled state.
                    allDone.Reset();

                    // Start an asynchronous socket to listen for connections.
                    listenerSocket.BeginAccept(new AsyncCallback(AcceptCallback), listenerSocket);

                    // Wait until a connection is made before continuing.
                    WaitHandle[] wh = new WaitHandle[2];
                    wh[0] = allDone;
                    wh[1] = needStop;
                    // WaitAny gives the index of the signaled handle: 0 means a connection was
                    // taken, so the loop posts the next accept; 1 means stop. needStop is
                    // manual-reset and stays set, so even if a connection wins that race, the next
                    // pass still ends the loop.
                    int whId = WaitHandle.WaitAny(wh);
                    if (whId == 1)
                        stopping = true;
                }
            }
            catch (Exception e)
            {
                // Failures in Bind, Listen or BeginAccept are shown in a message box, and the exit
                // steps below still run.
                MessageBox.Show(e.Message, "GARRALIN C32Service Listener Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

            // started is set here too so that GetIpPort's wait cannot hang when binding failed;
            // stopped tells the service that the socket is closed.
            listenerSocket.Close();
            started.Set();
            stopped.Set();
        }

        /// <summary>
        /// Runs on a pool thread. It sets allDone first so the accept loop can post the next accept
        /// while this connection is served. Each connection gets a new StateObject, so connections
        /// never share parse state.
        /// </summary>
        public void AcceptCallback(IAsyncResult ar)
        {
            // Signal the main thread to continue.
            if (!stopping)
            {
                allDone.Set();

                // Get the socket that handles the client request.
                Socket listener = (Socket)ar.AsyncState;
                Socket handler = listener.EndAccept(ar);

                // Create the state object.
                StateObject state = new StateObject();
                state.workSocket = handler;
                // Resets fields on a new object; msgId and boundaryString start as "" and not
                // null.
                state.receiverState = 0;
                state.sb.Length = 0;
                state.headers.Clear();
                state.cids.Clear();
                state.attachments.Clear();
                state.msgId = "";
                state.boundaryString = "";
                // The first read takes up to 1024 bytes; RequestCallback then handles this and
                // every later read on the connection.
                handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                    new AsyncCallback(RequestCallback), state);
            }
        }

        /// <summary>
        /// Each completed read is decoded and appended to sb. The loop then runs stages until one
        /// needs more data or the message is done. A stage that needs more data posts another read
        /// and returns, either directly or through ProcessBodyContent. States 3 and 4 end the loop;
        /// state 4 clears the object for a next message.
        /// </summary>
        public void RequestCallback(IAsyncResult ar)
        {
            String content = String.Empty;
            // Must match exactly, including the path, the protocol version and the CRLF.
            string postHeader = "POST /C32ReplyServiceSpace HTTP/1.1\r\n";

            StateObject state = (StateObject)ar.AsyncState;
            Socket handler = state.workSocket;
            // A result of 0 means the peer closed the connection.
            int bytesRead = handler.EndReceive(ar);

            //Process the data
            if (bytesRead > 0)
            {
                // The decoder keeps an incomplete multibyte sequence for the next read.
                // GetMaxCharCount sizes the array for the worst case, e.g. 1024 bytes allow at
                // most 1025 chars.
                char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bytesRead)];
                int charsRead = state.decoder.GetChars(state.buffer, 0, bytesRead, chars, 0);
                state.sb.Append(chars, 0, charsRead);
                content = state.sb.ToString();
                do
                {
                    switch (state.receiverState)
                    {
                        // Once the POST line is found, it and everything before it are dropped.
                        // Without it, the buffered text is kept and another read is posted.
                        case 0:
                            //Look for HttpHeader
                            int postAt = content.IndexOf(postHeader);
                            if (postAt > -1)
                            {
                                state.sb.Remove(0, postAt + postHeader.Length);
                                content = state.sb.ToString();
                                state.receiverState = 1;
                            }
                            else
                            {
                                try
                                {
                                    handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                                        new AsyncCallback(RequestCallback), state);
                                }
                                catch (Exception ex)
                                {
                                    // If posting the read failed and the socket is still
                                    // connected, the code replies 400 and fires C32Error. The
                                    // payload has the form msgId^code^text, with code -1.
                                    if (handler.Connected)
                                    {
                                        SendResponse(handler, "HTTP/1.1 400 Bad Request: Missing Post action for message.\r\n\r\n");
                                        csc.gSession.EventFireLocal("C32Error",
                                            state.msgId + "^" + "-1" + "^Missing Post action in response message caused exception: " + ex.Message);
                                    }
                                }
                                return;
                            }
                            break;
                        
                        // Takes one header line per pass and removes it along with its CRLF. A
                        // CRLF at position 0 is the blank line that ends the headers. No CRLF yet
                        // (-1) means waiting for more data.
                        case 1:
                            //read headers
                            int headerLength = content.IndexOf("\r\n");
                            if (headerLength > 0)
                            {
                                string headerStr = content.Substring(0, headerLength);
                                state.headers.Add(headerStr);
                                state.sb.Remove(0, headerLength + 2);
                                content = state.sb.ToString();
                                string conLenHead = "Content-Length: ";
                                if (headerStr.Length > conLenHead.Length)
                                {
                                    // The prefix comparison is case-sensitive, so "content-length:
                                    // " is not recognized.
                                    if (headerStr.Substring(0, conLenHead.Length).CompareTo(conLenHead) == 0)
                                    {
                                        // A failed parse leaves contentLength at 0. State 3 ends
                                        // the loop without posting another read, so the 400 reply
                                        // is the last thing sent.
                                        if (!Int32.TryParse(headerStr.Substring(conLenHead.Length), out state.contentLength))
                                        {
                                            state.receiverState = 3;
                                            SendResponse(handler, "HTTP/1.1 400 Bad Request: Content-Length\r\n\r\n");
                                        }
                                        state.bodyLengthLeft = state.contentLength;
                                    }
                                }
                                string conTypeHead = "Content-Type: ";
                                if (headerStr.Length > conTypeHead.Length)
                                {
                                    if (headerStr.Substring(0, conTypeHead.Length).CompareTo(conTypeHead) == 0)
                                    {
                                        // The boundary value must be followed by ';'. For
                                        // "boundary=abc; start=..." the capture is "abc", but a
                                        // boundary given as the last parameter does not match and
                                        // gets a 400. The start parameter must be quoted, or the
                                        // header is also rejected.
                                        Regex rxCT = new Regex(@"boundary\s*=\s*(?<1>([^;]*));", RegexOptions.Compiled);
                                        Regex rxStart = new Regex(@"start\s*=\s*""(?<1>(([^""])|(\""))*"")", RegexOptions.Compiled);
                                        Match ctMatch = rxCT.Match(headerStr);
                                        if (ctMatch.Success)
                                        {
                                            // Delimiter lines in the body are "--" plus the
                                            // boundary, e.g. boundary MIMEBoundary gives
                                            // "--MIMEBoundary".
                                            state.boundaryString = "--" + ctMatch.Groups[1].ToString();
                                            ctMatch = rxStart.Match(headerStr);
                                            if (ctMatch.Success)
                                            {
                                                state.startcid = ctMatch.Groups[1].ToString();
                                            }
                                            else
                                            {
                                                // State 4 ends the loop after the 400, and the reset
                                                // below clears the object.
                                                state.receiverState = 4;
                                                SendResponse(handler, "HTTP/1.1 400 Bad Request: Content-Type start\r\n\r\n");
                                            }
                                        }
                                        else
                                        {
                                            state.receiverState = 4;
                                            SendResponse(handler, "HTTP/1.1 400 Bad Request: Content-Type boundary\r\n\r\n");
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (headerLength == 0)
                                {
                                    // Removes the blank line, leaving the start of the body in sb.
                                    // bodyLengthLeft subtracts the UTF-8 size of the body text
                                    // already here, e.g. 2000 - 700 = 1300. ProcessBodyContent
                                    // returns false after posting a read (state 3) and true when
                                    // the message is finished (state 4).
                                    state.sb.Remove(0, 2);
                                    state.bodyLengthLeft = state.contentLength - Encoding.UTF8.GetByteCount(state.sb.ToString());
                                    state.receiverState = ProcessBodyContent(ar) ? 4 : 3;
                                }
                                else
                                {
                                    handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                                        new AsyncCallback(RequestCallback), state);
                                    return;
                                }
                            }
                            break;

                        case 3:
                            // Only this read's characters count, since earlier body text was
                            // subtracted already. E.g. 1300 - 1024 = 276; the next read brings the
                            // count to 0 or below.
                            state.bodyLengthLeft -= Encoding.UTF8.GetByteCount(chars, 0, charsRead);
                            if (ProcessBodyContent(ar))
                                state.receiverState = 4;
                            break;

                        default:
                            break;
                    }
                } while (state.receiverState < 3);
                // After a finished message, the buffer, lengths and parts are cleared and parsing
                // starts over at state 0.
                if (state.receiverState == 4)
                {
                    state.sb.Length = 0;
                    state.bodyLengthLeft = 0;
                    state.contentLength = 0;
                    state.attachments.Clear();
                    state.receiverState = 0;
                }
            }
            else
            {
                // the client closed the connection
                handler.Close();
            }
        }

        /// <summary>
        /// Returns false after posting another read while body bytes remain. Otherwise it parses
        /// every part in sb, replies, acts on the parts and returns true. A part without Content-Id
        /// or header end gets a 400 reply and also returns true.
        /// </summary>
        public bool ProcessBodyContent(IAsyncResult ar)
        {
            string content = String.Empty;
            StateObject state = (StateObject)ar.AsyncState;
            Socket handler = state.workSocket;
            if (state.bodyLengthLeft > 0)
            {
                handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                    new AsyncCallback(RequestCallback), state);
                return false;
            }
            int attNum = 0;
            do
            {
                content = state.sb.ToString();
                attNum++;
                // Each pass drops everything up to and including the next delimiter. Text after it
                // that starts with "--" (the closing delimiter), or is shorter than 2 characters,
                // ends the parsing.
                int boundaryOffset = content.IndexOf(state.boundaryString);
                if (boundaryOffset > -1)
                {
                    state.sb.Remove(0, boundaryOffset + state.boundaryString.Length);
                    content = state.sb.ToString();
                    if (content.Length < 2 || content.Substring(0, 2).CompareTo("--") == 0)
                        break; //eof
                    // The match is case-sensitive and takes the first run of non-space characters,
                    // e.g. "Content-Id: <part1@x>" gives "<part1@x>".
                    Regex rxCid = new Regex(@"Content-Id:\s*(?<1>\S+)\s*", RegexOptions.Compiled);
                    Match cidMatch = rxCid.Match(content);
                    // The part's headers end at the first blank line; the part needs both that
                    // line and a Content-Id, or it gets a 400 naming the part number.
                    int headOffset = content.IndexOf("\r\n\r\n");
                    if (cidMatch.Success && headOffset > -1)
                    {
                        string cid = cidMatch.Groups[1].ToString();
                        state.sb.Remove(0, headOffset + 4);
                        content = state.sb.ToString();
                        string cBody;
                        // The part body runs up to the next delimiter, which stays in sb for the
                        // next pass, so the body keeps the CRLF before it. With no further
                        // delimiter the rest is the body and sb is emptied, ending the loop.
                        int cEnd = content.IndexOf(state.boundaryString);
                        if (cEnd > -1)
                        {
                            cBody = content.Substring(0, cEnd);
                            state.sb.Remove(0, cEnd);
                        }
                        else
                        {
                            cBody = content;
                            content = "";
                            state.sb.Length = 0;
                        }
                        state.attachments.Add(cBody);
                        state.cids.Add(cid);
                        // Only the first part is searched for a wsa:RelatesTo urn:uuid value; if
                        // none is found, msgId keeps its earlier value.
                        if (attNum == 1)
                        {
                            Regex rxMsgId = new Regex(@"\<wsa:RelatesTo\>(?<1>urn:uuid:[0-9a-fA-F-]+)\</wsa:RelatesTo\>", RegexOptions.Compiled);
                            Match msgIdMatch = rxMsgId.Match(cBody);
                            if (msgIdMatch.Success)
                            {
                                state.msgId = msgIdMatch.Groups[1].ToString();
                            }
                        }
                    }
                    else
                    {
                        SendResponse(handler, "HTTP/1.1 400 Bad Request: Content-Id #" + attNum.ToString() + "\r\n\r\n");
                        return true;
                    }
                }
                else
                {
                    // Text with no delimiter is thrown away, ending the loop.
                    content = "";
                    state.sb.Length = 0;
                }
            } while (state.sb.Length > 0);
            // The 202 goes out before any file work, and SendCallback closes the connection after
            // sending it.
            SendResponse(handler, "HTTP/1.1 202 Accepted\r\n\r\n");
            state.workSocket = null;


            // More than one part means a data message, and part index 1 is the document written
            // out. One part is handled as an error reply.
            if (state.attachments.Count > 1)
            {
                FileStream fs = null;
                DESCryptoServiceProvider objDES = null;
                ICryptoTransform desEncryptor = null;
                CryptoStream cs = null;
                MemoryStream memStrm = null;
                XslCompiledTransform xsl = null;
                XPathDocument xPathDoc = null;

                byte[] clearBytes = null;

                try
                {
                    string fileName;
                    // The file name is the text after the last colon, e.g. "urn:uuid:0a1b..."
                    // gives "0a1b...".
                    int nameIdx = state.msgId.LastIndexOf(':');
                    fileName = state.msgId.Substring(nameIdx + 1);

                    //write xml file to local hard drive
                    StringBuilder xmlStr = new StringBuilder();
                    // The XML declaration and a stylesheet instruction are put before the part.
                    // The same bytes are encrypted to the .xml file and then parsed for the
                    // transforms.
                    xmlStr.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\r\n");
                    xmlStr.Append("<?xml-stylesheet type=\"text/xsl\" href=\"CCD.xsl\"?>\r\n");
                    
                    xmlStr.Append(state.attachments[1]);
                    clearBytes = Encoding.UTF8.GetBytes(xmlStr.ToString());

                    //encrypt it
                    try
                    {
                        objDES = new DESCryptoServiceProvider();
                        try
                        {
                            fs = new FileStream(@"C:\c32\" + fileName + ".xml", FileMode.Create, FileAccess.Write);
                            // Set the secret key for the DES algorithm.
                            // Set the initialization vector for the DES algorithm.
                            int keyLen = (fileName.Length+1) >> 1;
                            // The key takes half the file name rounded up, capped at 8 characters;
                            // the IV takes the rest, capped at 8. Both are padded with '*' to the
                            // 8 bytes DES needs. A 36-character name gives a key from characters
                            // 0-7 and an IV from 8-15. "abc" gives "ab******" and "c*******".
                            if (keyLen > 8)
                                keyLen = 8;
                            int ivLen = fileName.Length - keyLen;
                            if (ivLen > 8)
                                ivLen = 8;
                            objDES.Key = Encoding.ASCII.GetBytes(fileName.Substring(0,keyLen).PadRight(8, '*'));
                            objDES.IV = Encoding.ASCII.GetBytes(fileName.Substring(keyLen,ivLen).PadRight(8, '*'));

                            // Create a DES encryptor from the DES instance.
                            desEncryptor = objDES.CreateEncryptor();

                            // Write the encrypted bytes to the CryptoStream;
                            //  closing the stream ends the encryption process.
                            try
                            {
                                // Disposing the CryptoStream writes the final padded block and
                                // also closes fs.
                                cs = new CryptoStream(fs, desEncryptor, CryptoStreamMode.Write);
                                cs.Write(clearBytes, 0, clearBytes.Length);
                            }
                            finally
                            {
                                if (cs != null)
                                {
                                    cs.Dispose();
                                    cs.Close();
                                    cs = null;
                                }
                            }
                        }
                        finally
                        {
                            if (fs != null)
                            {
                                fs.Dispose();
                                fs.Close();
                                fs = null;
                            }
                        }

                        //document via xml
                        MemoryStream memDoc = null;
                        xPathDoc = null;
                        try
                        {
                            // The document for the transforms is parsed from the plaintext bytes
                            // in memory, not from the encrypted file.
                            memDoc = new MemoryStream(clearBytes);
                            xPathDoc = new XPathDocument(memDoc);
                        }
                        finally
                        {
                            if (memDoc != null)
                            {
                                memDoc.Dispose();
                                memDoc.Close();
                                memDoc = null;
                            }
                        }

                        //reuse the write xml byte array pointer
                        // The GARRALIN custom xsl currently gets embedded in the BEHC32Transform
                        //   resource file.
                        // Run the C32 transform to the stylesheet on the loaded document
                        xsl = new XslCompiledTransform(true);
                        // The first transform uses the compiled stylesheet type from
                        // BEHC32Transform; its whole output is read back into clearBytes.
                        xsl.Load(typeof(GARRALIN_CCDStyleSheet));
                        clearBytes = null;
                        try
                        {
                            memStrm = new MemoryStream();
                            xsl.Transform(xPathDoc, null, memStrm);
                            memStrm.Position = 0;
                            clearBytes = new byte[memStrm.Length];
                            memStrm.Read(clearBytes, 0, (int) memStrm.Length);
                        }
                        finally
                        {
                            if (memStrm != null)
                            {
                                memStrm.Dispose();
                                memStrm.Close();
                                memStrm = null;
                            }
                        }

                        // Write encrypted document to file with extension html
                        try
                        {
                            fs = new FileStream(@"C:\c32\" + fileName + ".html", FileMode.Create, FileAccess.Write);
                            try
                            {
                                // each file is encrypted from the key and IV: a transform that can't be reused is taken anew
                                if (!desEncryptor.CanReuseTransform)
                                    desEncryptor = objDES.CreateEncryptor();
                                cs = new CryptoStream(fs, desEncryptor, CryptoStreamMode.Write);
                                cs.Write(clearBytes, 0, clearBytes.Length);
                            }
                            finally
                            {
                                cs.Close();
                                cs.Dispose();
                                cs = null;
                            }
                        }
                        finally
                        {
                            fs.Close();
                            fs.Dispose();
                            fs = null;
                        }

                        xsl = new XslCompiledTransform(true);
                        // The second transform loads xml.xsl from the program directory recorded
                        // in GetIpPort.
                        xsl.Load(csc.pgmDirectory + "xml.xsl");
                        clearBytes = null;
                        try
                        {
                            memStrm = new MemoryStream();
                            xsl.Transform(xPathDoc, null, memStrm);
                            xPathDoc = null;
                            memStrm.Position = 0;
                            clearBytes = new byte[memStrm.Length];
                            memStrm.Read(clearBytes, 0, (int) memStrm.Length);
                        }
                        finally
                        {
                            if (memStrm != null)
                            {
                                memStrm.Dispose();
                                memStrm.Close();
                                memStrm = null;
                            }
                        }

                        // Write encrypted lists to file with extension html
                        try
                        {
                            // Three files share the same name and the same key and IV: name.xml,
                            // name.html and Xml-name.html.
                            fs = new FileStream(@"C:\c32\Xml-" + fileName + ".html", FileMode.Create, FileAccess.Write);
                            try
                            {
                                // each file is encrypted from the key and IV: a transform that can't be reused is taken anew
                                if (!desEncryptor.CanReuseTransform)
                                    desEncryptor = objDES.CreateEncryptor();
                                cs = new CryptoStream(fs, desEncryptor, CryptoStreamMode.Write);
                                cs.Write(clearBytes, 0, clearBytes.Length);
                            }
                            finally
                            {
                                cs.Close();
                                cs.Dispose();
                                cs = null;
                            }
                        }
                        finally
                        {
                            if (fs != null)
                            {
                                fs.Close();
                                fs.Dispose();
                                fs = null;
                            }
                        }

                        clearBytes = null;
                        desEncryptor.Dispose();
                    }
                    finally
                    {
                        // Setting objDES to null here makes the outer finally skip a second
                        // release.
                        if (objDES != null)
                        {
                            objDES.Clear();
                            objDES.Dispose();
                            objDES = null;
                        }
                    }

                    //inform css
                    csc.gSession.EventFireLocal("C32Data", state.msgId + "^" + fileName);
                }
                catch (Exception ex)
                {
                    // A failure anywhere in writing or transforming skips C32Data. It shows a
                    // message box and fires C32Error with code -1.
                    MessageBox.Show(string.Format("Exception: {0} Inner exception: {1}.",
                        ex.Message,
                        (ex.InnerException != null && !string.IsNullOrEmpty(ex.InnerException.Message)) ?
                        ex.InnerException.Message : ""),
                        "CCD/CCR Web Service", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    csc.gSession.EventFireLocal("C32Error", state.msgId + "^" + "-1" + "^" + ex.Message);
                }
                finally
                {
                    if (objDES != null)
                    {
                        objDES.Clear();
                        objDES.Dispose();
                        objDES = null;
                    }
                }

            }
            else //it's the negative ack
            {
                try
                {
                    // With one part, that part is parsed as XML and ErrorText and ErrorCode are
                    // found by local name. If either is missing, its null result throws, and the
                    // catch reports the exception message with code -1.
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(state.attachments[0]);

                    XmlNode rsNode = FindElement(doc.DocumentElement, "ErrorText");
                    string errorText = rsNode.FirstChild.Value;
                    rsNode = FindElement(doc.DocumentElement, "ErrorCode");
                    string errorCode = rsNode.FirstChild.Value;
                    doc = null;

                    // Payload form: msgId^errorCode^errorText.
                    csc.gSession.EventFireLocal("C32Error", state.msgId + "^" + errorCode + "^" + errorText);
                }
                catch (Exception ex)
                {
                    csc.gSession.EventFireLocal("C32Error", state.msgId + "^" + "-1" + "^" + ex.Message);
                }
            }
            return true;
        }

        /// <summary>
        /// Sends asynchronously; SendCallback then shuts down and closes the socket, so each
        /// connection ends after one response.
        /// </summary>
        private void SendResponse(Socket handler, String data)
        {
            // Convert the string data to byte data using UTF8 encoding.
            byte[] byteData = Encoding.UTF8.GetBytes(data);

            // Begin sending the data to the remote device.
            handler.BeginSend(byteData, 0, byteData.Length, 0,
                new AsyncCallback(SendCallback), handler);
        }

        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket handler = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.
                handler.EndSend(ar);
                // Shutdown and Close after the send end the connection; a failure here is only
                // shown in a message box.
                handler.Shutdown(SocketShutdown.Both);
                handler.Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "GARRALIN C32Service Message Response Exception.", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Depth-first search using a stack, comparing the part of each name after the last colon,
        /// case-sensitively, e.g. "soap:ErrorCode" matches "ErrorCode". The next sibling of each
        /// popped node is pushed as well, so the search also covers siblings that follow. Returns
        /// null when nothing matches.
        /// </summary>
        private XmlNode FindElement(XmlNode node, string elementName)
        {
            Stack<XmlNode> stack = new Stack<XmlNode>();
            stack.Push(node);
            while (stack.Count > 0)
            {
                XmlNode newNode = stack.Pop();
                int indx = newNode.Name.LastIndexOf(':');
                indx++;
                if (newNode.Name.Substring(indx).CompareTo(elementName) == 0)
                {
                    stack.Clear();
                    return newNode;
                }
                foreach (XmlNode child in newNode.ChildNodes)
                {
                    stack.Push(child);
                }
                if (newNode.NextSibling != null)
                    stack.Push(newNode.NextSibling);
            }
            return null;
        }
    }
}
