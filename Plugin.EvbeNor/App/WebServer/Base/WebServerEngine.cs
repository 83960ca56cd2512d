/*
 * Serves HTTP/1.1 over a raw TCP socket. Start binds and listens, then a background thread polls
 * twice a second and hands each accepted socket to the thread pool. There HandleClient reads the
 * headers and any body, parses the target into RequestParams and raises OnRoute, whose subscriber
 * replies through Send_Ok, SendOkResponse or SendError. The socket is then closed, so each
 * connection carries one request. Stop clears the running flag, waits up to five seconds for the
 * accept thread, then closes the listener.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Handlers;

namespace Plugin.EvbeNor.App.WebServer.Base
{
    public delegate void RouteEventHandler(WebServerEngine webServer, Socket clientSocket, RouteEventArgs args);

    public delegate void ErrorEventHandler(WebServerEngine webServer, ErrorEventArgs args);

    public delegate void InfoEventHandler(WebServerEngine webServer, InfoEventArgs args);

    /// <summary>
    /// HTTP/1.1 сервер на сокете: один запрос на соединение, ответ обработчика и закрытие соединения
    /// </summary>
    public class WebServerEngine
    {
        /// <summary>
        /// Header reading stops once this many bytes arrive without a blank line; one 8,192-byte
        /// receive can overshoot it before the check.
        /// </summary>
        private const int MaxHeaderSize = 64 * 1024;
        private const string JsonContentType = "application/json; charset=utf-8";

        private Socket _listener;
        private Thread _acceptThread;
        private volatile bool _isRunning;

        public event RouteEventHandler OnRoute;

        public event ErrorEventHandler OnError;

        public event InfoEventHandler OnInfo;

        public void Start(IPAddress address, int port, int backlog)
        {
            var listener = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Bind(new IPEndPoint(address, port));
                listener.Listen(backlog);
            }
            catch
            {
                // A socket that fails to bind or listen is closed and the error rethrown; the
                // fields are set only after success.
                listener.Close();
                throw;
            }

            _listener = listener;
            _isRunning = true;
            // Captures the local listener, so clearing _listener in Stop does not change the
            // loop's socket.
            _acceptThread = new Thread(() => AcceptLoop(listener))
            {
                IsBackground = true,
                Name = "Plugin.EvbeNor web server"
            };
            _acceptThread.Start();
            RaiseInfo($"Веб-сервер запущен на {address}:{port}");
        }

        public void Stop()
        {
            _isRunning = false;
            // The loop polls every half second, so it normally ends within the wait. If it does
            // not, closing the listener makes a later Poll or Accept throw, which the loop ignores
            // because _isRunning is false.
            _acceptThread?.Join(TimeSpan.FromSeconds(5));
            _acceptThread = null;
            _listener?.Close();
            _listener = null;
            RaiseInfo("Веб-сервер остановлен");
        }

        public void SendError(Socket clientSocket, string requestId, HttpStatusCode statusCode, string message)
        {
            RaiseInfo($"[RequestId-{requestId}] {(int)statusCode}: {message}");
            Send(clientSocket, statusCode, Encoding.UTF8.GetBytes(message ?? string.Empty), "text/plain; charset=utf-8");
        }

        public void SendError(Socket clientSocket, string requestId, HttpStatusCode statusCode, TemplateResponce response)
        {
            RaiseInfo($"[RequestId-{requestId}] {(int)statusCode}: {response?.ErrorMessage}");
            Send(clientSocket, statusCode, Encoding.UTF8.GetBytes(response.ToJson()), JsonContentType);
        }

        public void Send_Ok(Socket clientSocket, object response)
        {
            SendOkResponse(clientSocket, Encoding.UTF8.GetBytes(response.ToJson()), JsonContentType);
        }

        public void SendOkResponse(Socket clientSocket, byte[] body, string contentType)
        {
            Send(clientSocket, HttpStatusCode.OK, body, contentType);
        }

        private void AcceptLoop(Socket listener)
        {
            while (_isRunning)
            {
                try
                {
                    // 500,000 microseconds is 0.5 s; Poll returns false when nothing is pending,
                    // so the loop rechecks _isRunning instead of blocking in Accept.
                    if (!listener.Poll(500000, SelectMode.SelectRead))
                    {
                        continue;
                    }

                    var clientSocket = listener.Accept();
                    // A slow client ties up only its pool thread, not the accept loop.
                    ThreadPool.QueueUserWorkItem(state => HandleClient(clientSocket));
                }
                catch (Exception ex)
                {
                    // Errors after Stop come from the closed listener and are dropped. Otherwise
                    // the error is reported and the loop waits 500 ms before retrying.
                    if (_isRunning)
                    {
                        RaiseError(ex, $"Ошибка приема соединения: {ex.Message}");
                        Thread.Sleep(500);
                    }
                }
            }
        }

        private void HandleClient(Socket clientSocket)
        {
            var requestId = Guid.NewGuid().ToString("N");
            try
            {
                // 10,000 ms limits: a client that stops sending makes Receive throw, which the
                // outer catch turns into a 500 attempt and a close.
                clientSocket.ReceiveTimeout = 10000;
                clientSocket.SendTimeout = 10000;

                var requestTarget = ReadRequestTarget(clientSocket);
                if (requestTarget == null)
                {
                    SendError(clientSocket, requestId, HttpStatusCode.BadRequest, "Bad request.");
                    return;
                }

                RaiseInfo($"[RequestId-{requestId}] Запрос {requestTarget.Split('?')[0]}");

                RequestParams requestParams;
                try
                {
                    requestParams = RequestParams.Parse(requestTarget, requestId);
                }
                catch (Exception ex)
                {
                    SendError(clientSocket, requestId, HttpStatusCode.BadRequest, ex.Message);
                    return;
                }

                // RequestParams is disposed when OnRoute returns, so subscribers must use it and
                // reply synchronously; with no subscriber nothing is sent and the connection just
                // closes.
                using (requestParams)
                {
                    OnRoute?.Invoke(this, clientSocket, new RouteEventArgs { RequestParams = requestParams });
                }
            }
            catch (Exception ex)
            {
                RaiseError(ex, $"[RequestId-{requestId}] Ошибка обработки запроса: {ex.Message}");
                // The error reply can itself fail if the socket is already broken, hence the inner
                // catch.
                try
                {
                    SendError(clientSocket, requestId, HttpStatusCode.InternalServerError, ex.Message);
                }
                catch (Exception)
                {
                    // соединение уже закрыто
                }
            }
            finally
            {
                CloseClient(clientSocket);
            }
        }

        /// <summary>
        /// Прочитать запрос (заголовки и тело) и вернуть его цель: путь с параметрами
        /// </summary>
        private static string ReadRequestTarget(Socket clientSocket)
        {
            var buffer = new byte[8192];
            var received = new MemoryStream();
            var headerEnd = -1;

            while (headerEnd < 0 && received.Length < MaxHeaderSize)
            {
                var count = clientSocket.Receive(buffer);
                if (count == 0)
                {
                    break;
                }

                received.Write(buffer, 0, count);
                // The whole received data is searched each time because the blank line can
                // straddle two reads; Length bounds the search since GetBuffer can be longer.
                headerEnd = IndexOfHeaderEnd(received.GetBuffer(), (int)received.Length);
            }

            if (headerEnd < 0)
            {
                return null;
            }

            // A request line such as "GET /orders?id=5 HTTP/1.1" splits into three parts, and the
            // middle one is returned.
            var lines = Encoding.UTF8.GetString(received.GetBuffer(), 0, headerEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
            var requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3 || !requestLine[2].StartsWith("HTTP/", StringComparison.Ordinal))
            {
                return null;
            }

            var contentLength = lines
                .Skip(1)
                .Select(line => line.Split(new[] { ':' }, 2))
                .Where(pair => pair.Length == 2 && pair[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                .Select(pair => int.TryParse(pair[1].Trim(), out var length) ? length : 0)
                .FirstOrDefault();

            // Body bytes already read are the total minus headerEnd minus the 4-byte blank line.
            // With Content-Length 100, 300 bytes read and headerEnd 250, 46 are read and 54 left.
            // The rest is read and discarded; handlers get only the target.
            var bodyLeft = contentLength - ((int)received.Length - headerEnd - 4);
            while (bodyLeft > 0)
            {
                var count = clientSocket.Receive(buffer);
                if (count == 0)
                {
                    break;
                }

                bodyLeft -= count;
            }

            return requestLine[1];
        }

        private static int IndexOfHeaderEnd(byte[] data, int length)
        {
            // The bound i + 3 < length keeps the four reads inside the data; for GET / HTTP/1.1
            // followed by CRLF CRLF the result is 14.
            for (var i = 0; i + 3 < length; i++)
            {
                if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n')
                {
                    return i;
                }
            }

            return -1;
        }

        private static void Send(Socket clientSocket, HttpStatusCode statusCode, byte[] body, string contentType)
        {
            body = body ?? new byte[0];
            // Content-Length counts body bytes, not characters; Connection: close matches
            // CloseClient ending the connection.
            var header = new StringBuilder()
                .AppendFormat("HTTP/1.1 {0} {1}\r\n", (int)statusCode, GetReasonPhrase(statusCode))
                .AppendFormat("Content-Type: {0}\r\n", contentType)
                .AppendFormat("Content-Length: {0}\r\n", body.Length)
                .Append("Connection: close\r\n")
                .Append("\r\n")
                .ToString();

            clientSocket.Send(Encoding.ASCII.GetBytes(header));
            clientSocket.Send(body);
        }

        private static string GetReasonPhrase(HttpStatusCode statusCode)
        {
            // Inserts a space before each capital that follows a lowercase letter: NotFound gives
            // "Not Found", InternalServerError gives "Internal Server Error", and OK stays "OK".
            return Regex.Replace(statusCode.ToString(), "(?<=[a-z])([A-Z])", " $1");
        }

        private static void CloseClient(Socket clientSocket)
        {
            try
            {
                clientSocket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
                // соединение уже закрыто
            }

            clientSocket.Close();
        }

        private void RaiseError(Exception exception, string message)
        {
            // Events run on the raising thread, whether the caller's, the accept thread or a pool
            // thread, so subscribers can run on several threads at once.
            OnError?.Invoke(this, new ErrorEventArgs { Exception = exception, Message = message });
        }

        private void RaiseInfo(string message)
        {
            OnInfo?.Invoke(this, new InfoEventArgs { Message = message });
        }
    }
}
