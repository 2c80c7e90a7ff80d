/*
 * Keeps a Socket.IO connection to the command server at Url, logs its connect and welcome events,
 * and relays each received PCC frame back to that server as a service_status message. Url must be
 * set before Startup, and Startup must run before ProcessPackage, because socket is only created
 * there.
 */
using System;
using System.Collections.Generic;

using SocketIOClient;
using SocketIOClient.Messages;
using NLog;

namespace ZigbeeLib
{
    class NodeClient
    {
        private Logger logger = LogManager.GetLogger("WebSock");
        private Client socket;
        public String Url { get; set; }

        public void Startup()
        {
            socket = new Client(Url);
            socket.On("connect", (fn) =>
            {
                logger.Info("Conectado al servidor de comandos");
            });

            socket.On("welcome", (data) =>
            {
                logger.Warn("Se recibio un mensaje ");
            });
            
            //conectarse al websocket
            socket.Connect();
        }

        public delegate void CommandRequestReceivedEventHandler(object sender, 
            Dictionary<String, String> parameters);
        public event CommandRequestReceivedEventHandler CommandRequestReceivedEvent;

        protected void OnCommandRequestReceived(Dictionary<String, String> commands)
        {
            if (CommandRequestReceivedEvent != null)
                CommandRequestReceivedEvent(this, commands);
        }

        //Envia los paqueteas recibidos por el lazo de comunicacion de vuelta hacia el websocket
        public void ProcessPackage(object sender, PccPackage pcc)
        {
            // ProcessPackage matches the package-received handler signature, so it can be
            // subscribed directly; the frame text travels under the msg key.
            socket.Emit("service_status",  new { msg = pcc.FrameToString() });
        }
    }
}
