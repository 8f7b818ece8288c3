/*
 * Serves one HTTP request per TCP connection. process reads the request line and headers byte by
 * byte, then passes itself to the HttpServer's GET or POST handler. The handler reads http_url and
 * httpHeaders and writes its response through outputStream, usually after writeSuccess. A
 * malformed request, any other method, or any exception leads to writeFailure. Output is buffered
 * and sent only at the final flush, and then the socket is closed, so a processor cannot be
 * reused.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace IBM.ECM.EditClient.HttpServer
{
    /*
        public class HttpProcessor

        Reads one request from a connection, hands it to the server's handler and sends back
        what the handler wrote.
    */
    public class HttpProcessor
    {
        private readonly TcpClient socket;
        private readonly HttpServer srv;
        private Stream inputStream;

        public StreamWriter outputStream;
        public String http_method;
        public String http_url;
        public String http_protocol_versionstring;
        /// <summary>
        /// Header names match in any case, and a repeated header keeps its last value.
        /// </summary>
        public Hashtable httpHeaders = new Hashtable(StringComparer.OrdinalIgnoreCase);

        public HttpProcessor(TcpClient s, HttpServer srv)
        {
            this.socket = s;
            this.srv = srv;
        }

        /*
        public void process()

        Parses the request line and the headers, then runs handleGETRequest for a GET and
        handlePOSTRequest, with the body read by Content-Length, for a POST.
        */
        public void process()
        {
            inputStream = new BufferedStream(socket.GetStream());
            // The output is buffered until the flush at the end of process, and HTTP needs CRLF
            // line endings.
            outputStream = new StreamWriter(new BufferedStream(socket.GetStream()));
            outputStream.NewLine = "\r\n";
            try
            {
                string[] tokens = readLine().Split(' ');
                // "GET /open?id=1 HTTP/1.1" splits into 3 tokens, while a URL containing a space
                // gives more tokens and ends in a 404.
                if (tokens.Length != 3)
                {
                    throw new Exception("invalid http request line");
                }
                http_method = tokens[0].ToUpper();
                http_url = tokens[1];
                http_protocol_versionstring = tokens[2];
                string line;
                while ((line = readLine()) != "")
                {
                    int separator = line.IndexOf(':');
                    // This skips lines that have no colon or start with one. Splitting at the
                    // first colon keeps "Host: localhost:8080" as name Host and value
                    // "localhost:8080".
                    if (separator > 0)
                    {
                        httpHeaders[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                    }
                }
                if (http_method.Equals("GET"))
                {
                    srv.handleGETRequest(this);
                }
                else if (http_method.Equals("POST"))
                {
                    // A missing Content-Length means an empty body, and a non-numeric one throws
                    // and ends in a 404.
                    int length = httpHeaders.ContainsKey("Content-Length") ? Convert.ToInt32(httpHeaders["Content-Length"]) : 0;
                    byte[] body = new byte[length];
                    int read = 0;
                    // Read may return fewer bytes than asked for, and a connection that ends early
                    // leaves only the bytes that were read.
                    while (read < length)
                    {
                        int n = inputStream.Read(body, read, length - read);
                        if (n == 0) break;
                        read += n;
                    }
                    srv.handlePOSTRequest(this, new StreamReader(new MemoryStream(body, 0, read), Encoding.UTF8));
                }
                else
                {
                    writeFailure();
                }
            }
            catch (Exception)
            {
                writeFailure();
            }
            // A failed flush, for example when the client has gone, is ignored so that the socket
            // is still closed.
            try
            {
                outputStream.Flush();
            }
            catch (Exception)
            {
            }
            inputStream = null;
            outputStream = null;
            socket.Close();
        }

        /// <summary>
        /// Each byte becomes one char and CR is dropped. The stream ending with nothing read
        /// throws, while a partial line is returned as it is.
        /// </summary>
        private string readLine()
        {
            StringBuilder data = new StringBuilder();
            int next;
            while ((next = inputStream.ReadByte()) != '\n')
            {
                if (next == -1)
                {
                    if (data.Length == 0) throw new EndOfStreamException();
                    break;
                }
                if (next != '\r') data.Append((char)next);
            }
            return data.ToString();
        }

        /// <summary>
        /// This writes only the status line and headers, ending with the blank line, and the
        /// handler writes the body after it.
        /// </summary>
        public void writeSuccess()
        {
            outputStream.WriteLine("HTTP/1.0 200 OK");
            outputStream.WriteLine("Content-Type: text/html");
            outputStream.WriteLine("Connection: close");
            outputStream.WriteLine("");
        }

        public void writeFailure()
        {
            outputStream.WriteLine("HTTP/1.0 404 File not found");
            outputStream.WriteLine("Connection: close");
            outputStream.WriteLine("");
        }
    }
}
