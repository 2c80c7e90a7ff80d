/*
 * Runs a minimal HTTP endpoint that turns query-string requests into command dictionaries and
 * replies with a JSONP payload. A background thread in StartListen accepts one connection at a
 * time. For each request it parses the line with ParseRequestUri, raises
 * CommandRequestReceivedEvent, then polls the shared jsonAnswer for about five seconds. Command
 * processors fill jsonAnswer through AnswerToClient; the listener then serializes it as
 * callbackFunc(...) and closes the connection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using NLog;
using Newtonsoft.Json;

namespace ZigbeeLib
{
    public class WebServer
    {
        private TcpListener myListener;
        private int port = 50505;
        private Logger logger = LogManager.GetLogger("WebServer");

        public delegate void CommandRequestReceivedEventHandler(Object sender, Dictionary<string, string> parameters);
        public event CommandRequestReceivedEventHandler CommandRequestReceivedEvent;
        /// <summary>
        /// Handlers run synchronously on the listener thread, so an answer they store is already
        /// visible at the first poll.
        /// </summary>
        protected void OnCommandRequestReceived(Dictionary<string, string> commands)
        {
            if (CommandRequestReceivedEvent != null)
            {
                CommandRequestReceivedEvent(this, commands);
            }
        }

        /// <summary>
        /// The single answer slot shared by the listener and the AnswerToClient callers. Every
        /// access is made under a lock on this object, and a null message means no answer yet.
        /// </summary>
        private JsonMessage jsonAnswer = new JsonMessage();

        /// <summary>
        /// Start can fail, for example when the port is in use. The exception is logged and
        /// swallowed, so the object exists without a listening thread. The thread is a background
        /// thread and does not keep the process alive.
        /// </summary>
        public WebServer(int portnumber = 50505, string address = "127.0.0.1")
        {
            port = portnumber;
            try
            {
                this.myListener = new TcpListener(IPAddress.Parse(address), port);
                this.myListener.Start();
                logger.Trace("Servidor Web escuchando por conexiones en el puerto {0}", port);
                Thread th = new Thread(delegate()
                {
                    try
                    {
                        this.StartListen();
                    }
                    catch (Exception exception)
                    {
                        logger.Fatal("Ocurrió un error la iniciar la escucha en el puerto. {0}: {1}", port, exception.Message);
                        // The rethrow leaves the exception unhandled on this thread, which in .NET
                        // ends the process.
                        throw exception;
                    }
                });
                th.IsBackground = true;
                th.Start();
            }
            catch (SocketException)
            {
                logger.Error("No se pudo iniciar el servidor por problemas en el Socket. Verifique que no haya otra aplicacion utilizandolo");
            }
            catch (Exception e)
            {
                logger.Error("Error desconocido: " + e.ToString());
            }
        }

        /// <summary>
        /// The status line joins the version and the code directly, so the code needs its leading
        /// space: "HTTP/1.1" plus " 200 OK". The body is sent as ASCII, one byte per character, so
        /// a character count passed as iTotBytes matches the bytes sent.
        /// </summary>
        public void SendHeader(string sHttpVersion, string sMIMEHeader, int iTotBytes, string sStatusCode, ref Socket mySocket)
        {
            String sBuffer = "";

            // if Mime type is not provided set default to text/html
            if (sMIMEHeader.Length == 0)
            {
                sMIMEHeader = "text/html";  // Default Mime Type is text/html
            }
            sBuffer = sBuffer + sHttpVersion + sStatusCode + "\r\n";
            sBuffer += "Server: OblaNor\r\n";
            sBuffer = sBuffer + "Content-Type: " + sMIMEHeader + "\r\n";
            sBuffer += "Accept-Ranges: bytes\r\n";
            sBuffer = sBuffer + "Content-Length: " + iTotBytes + "\r\n";
            sBuffer += "Connection: close\r\n\r\n";

            Byte[] bSendData = Encoding.ASCII.GetBytes(sBuffer);
            SendToBrowser(bSendData, ref mySocket);
        }

        public void SendToBrowser(String sData, ref Socket mySocket)
        {
            SendToBrowser(Encoding.ASCII.GetBytes(sData), ref mySocket);
        }

        /// <summary>
        /// Nothing is sent on a disconnected socket. Send failures are logged and not rethrown.
        /// </summary>
        public void SendToBrowser(Byte[] bSendData, ref Socket mySocket)
        {
            try
            {
                if(mySocket.Connected){
                    if (mySocket.Send(bSendData, bSendData.Length, 0) == -1)
                    {
                        logger.Error("Error en el socket del servidor web, no se pudo enviar el paquete");
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Ocurrio un error intentando enviar datos al navegaodor: {0} ", e.Message);
            }
        }

        public void StartListen()
        {
            while (true)
            {
                // Accepting and polling happen on this one thread, so the next client waits until
                // the current one is answered or its wait runs out. Only one Receive of up to 4096
                // bytes is read.
                Socket mySocket = myListener.AcceptSocket();

                if (mySocket.Connected)
                {
                    // Create a byte buffer that will contain the
                    // incoming HTTP Request.
                    Byte[] bReceive = new Byte[4096];
                    mySocket.Receive(bReceive, bReceive.Length, 0);

                    // The request is now in the byte buffer called
                    // bReceive.  But we need to convert it into
                    // an ASCII string from the byte buffer.
                    string sBuffer = Encoding.ASCII.GetString(bReceive).Trim();

                    // Support Get and Post Requests Only
                    if (sBuffer.Substring(0, 3) != "GET" && sBuffer.Substring(0, 4) != "POST")
                    {
                        mySocket.Close();
                        continue;
                    }

                    // We got a request
                    int iVersionStart = sBuffer.IndexOf("HTTP", 1);
                    if (iVersionStart < 1) // Not fount
                    {
                        logger.Warn("No se encontro version de HTTP en la peticion. Se ignora la peticion");
                        mySocket.Close();
                        continue;
                    }

                    string sHttpVersion = sBuffer.Substring(iVersionStart, Math.Min(8, sBuffer.Length - iVersionStart));
                    string sRequest = sBuffer.Substring(0, iVersionStart - 1).Trim();

                    JsonMessage defaultAnswer = new JsonMessage();
                    defaultAnswer.data.Add("command","none");
                    defaultAnswer.message = "Peticion recibida el " + DateTime.Now;
                    defaultAnswer.error = true;
                    defaultAnswer.timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                    // Replacing data leaves the serialized default with an empty data dictionary,
                    // so the "command" entry added above does not survive. error stays true, so an
                    // unanswered request is reported as failed.
                    defaultAnswer.data = new Dictionary<string, string>();
                    string answer = "callbackFunc(" + JsonConvert.SerializeObject(defaultAnswer) + ")";
                    Dictionary<string, string> parameters = ParseRequestUri(sRequest);
                    //Una respuesta que llego despues de la espera de la peticion anterior no es de esta peticion
                    this.AnswerToClient(null, false, new Dictionary<string, string>());

                    if (parameters.ContainsKey("command"))
                    {
                        // A "status" request without a pcc is renamed "service_status", which is
                        // also kept out of the trace log.
                        if (parameters["command"] == "status" && !parameters.ContainsKey("pcc"))
                        {
                            parameters["command"] = "service_status";
                        }

                        if (parameters["command"] != "service_status")
                        {
                            logger.Trace("Se recibio el comando web {0} desde {1}", parameters["command"], mySocket.RemoteEndPoint);
                        }
                        OnCommandRequestReceived(parameters);
                    }

                    string mimeType = "text/html";
                    // Up to ten rounds of 50 ms plus 450 ms, about five seconds. A found message
                    // is serialized, cleared with AnswerToClient(null) so that it is not sent
                    // again, and sent as application/json. If no message is found, the default
                    // answer goes out as text/html.
                    for (int x = 0; x < 10; x++)
                    {
                        Thread.Sleep(50);

                        lock (this.jsonAnswer)
                        {
                            if (this.jsonAnswer.message != null)
                            {
                                answer = "callbackFunc(" + JsonConvert.SerializeObject(this.jsonAnswer) + ")";
                                mimeType = "application/json";
                                this.AnswerToClient(null);
                                break;
                            }
                        }
                        Thread.Sleep(450);
                    }

                    SendHeader(sHttpVersion, mimeType, answer.Length, " 200 OK", ref mySocket);
                    SendToBrowser(answer, ref mySocket);
                    mySocket.Close();
                }
            }
        }

        /// <summary>
        /// Keeps only the text after the first "?"; with no "?" the index is -1 and the whole
        /// string is used. "&amp;amp;" becomes "&amp;", backslashes are dropped and "==" becomes
        /// "=", with no percent-decoding. Pieces like "a=b=c" or "flag" are skipped. A repeated key
        /// keeps its first value because Add throws and the exception is caught. "GET
        /// /?command=manual&amp;pcc=7" gives command "manual" and pcc "7".
        /// </summary>
        public static Dictionary<string, string> ParseRequestUri(string request)
        {
            Dictionary<string, string> tmp = new Dictionary<string, string>();
            int qindex = request.IndexOf("?");
            
            request = request.Substring(qindex + 1).Replace("&amp;", "&").Replace("\\","").Replace("==","=");

            string[] paths = request.Split('&');
            string[] data;
            foreach (string pair in paths)
            {
                data = pair.Split('=');
                if (data.Length == 2)
                {
                    try
                    {
                        tmp.Add(data[0], data[1]);
                    }
                    catch(Exception){ }
                }
            }
            return tmp;
        }

        /// <summary>
        /// Encodes with Encoding.Default and decodes the bytes as UTF-8, so the text stays
        /// unchanged only where both encodings agree, as with plain ASCII. This overload leaves
        /// data as the previous call set it, and a null message empties the slot.
        /// </summary>
        internal void AnswerToClient(String message, Boolean is_error = false)
        {
            if (message != null)
            {
                Byte[] bytes_in_utf8;
                bytes_in_utf8 = Encoding.Default.GetBytes(message);
                message = Encoding.UTF8.GetString(bytes_in_utf8);
            }
            lock (jsonAnswer)
            {
                jsonAnswer.message = message;
                jsonAnswer.error = is_error;
                jsonAnswer.timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            }
        }

        /// <summary>
        /// Works like the two-argument form but also replaces data; a null data is serialized as
        /// null.
        /// </summary>
        internal void AnswerToClient(String message, Boolean is_error, Dictionary<String, String> data)
        {
            if (message != null)
            {
                Byte[] bytes_in_utf8;
                bytes_in_utf8 = Encoding.Default.GetBytes(message);
                message = Encoding.UTF8.GetString(bytes_in_utf8);
            }
            lock (jsonAnswer)
            {
                jsonAnswer.message = message;
                jsonAnswer.error = is_error;
                jsonAnswer.timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                jsonAnswer.data = data;
            }
        }
    }
}
