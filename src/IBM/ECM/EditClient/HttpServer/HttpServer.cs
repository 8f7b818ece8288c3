using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace IBM.ECM.EditClient.HttpServer
{
    /*
        public abstract class HttpServer

        Http server to handle incoming requests
    */
    public abstract class HttpServer
    {
        protected int port;
        TcpListener listener;
        bool is_active = true;

        /*
        Handles an incoming GET request
        */
        public abstract void handleGETRequest(HttpProcessor p);
        /*
        Handles an incoming POST request
        */
        public abstract void handlePOSTRequest(HttpProcessor p, StreamReader inputData);

        /*
        public HttpServer(int port)

        Creates and initializes an instance of class HttpServer.

        @param port The port number to listen.
        */
        public HttpServer(int port)
        {
            this.port = port;
        }

        /*
        public void listen()

        Starts the http server and waits for incoming connections. It listens to the
        port specified in the constructor.
        */
        public void listen()
        {
            // Binds to loopback only, so only processes on this machine can connect.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (is_active)
            {
                // Blocks until a client connects.
                TcpClient s = listener.AcceptTcpClient();
                HttpProcessor processor = new HttpProcessor(s, this);
                // One thread per connection. They are background threads, so open connections do
                // not keep the process alive.
                Thread thread = new Thread(new ThreadStart(processor.process));
                // Request threads take on the listener's culture, so they format and look up text
                // the same way.
                thread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
                thread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
                thread.IsBackground = true;
                thread.Start();
                Thread.Sleep(1);
            }
        }
    }
}
