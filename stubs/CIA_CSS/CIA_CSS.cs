// Stand-in for the CSS host program's COM interop types (namespace CIA_CSS), which can't be had here.
// Only the members that BEHC32Service calls; the session writes each fired event to standard output
// as one line, "<name>: <data>".
using System;

namespace CIA_CSS
{
    public interface ICSS_Session
    {
        void EventFireLocal(string eventName, string eventData);
    }

    public interface ICSS_Server
    {
        ICSS_Session Session { get; }
    }

    public class CSS_ServerClass : ICSS_Server
    {
        private readonly ICSS_Session session = new CSS_Session();

        public ICSS_Session Session
        {
            get { return session; }
        }
    }

    class CSS_Session : ICSS_Session
    {
        public void EventFireLocal(string eventName, string eventData)
        {
            Console.WriteLine(eventName + ": " + eventData);
        }
    }
}
