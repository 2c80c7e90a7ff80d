/*
 * Answers the server-time web command without any PCC traffic. It asks the controller for
 * server_time with no parameters and, on success, relays the controller's Response to the web
 * client. On failure it logs a warning and sends an error answer.
 */
using System;
using System.Collections.Generic;
using NLog;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessServerTime : IWebCommandProcessor
    {
        Controller Sender;
        Logger logger = LogManager.GetLogger("CmdServerTime");

        public void ExecuteCommand(Controller sender, Dictionary<String,String> parameters)
        {
            Sender = sender;
            if (!Sender.MakeRequest("server_time", new Dictionary<String, String>(), false))
            {
                logger.Warn("No se pudo consultar la hora del servidor para sincronizarla con los PCCs");
                Sender.WebServer.AnswerToClient("No se pudo consultar la hora del servidor para sincronizarla con los PCCs",
                    true);
                return;
            }
            // Reached only when MakeRequest returned true.
            Sender.WebServer.AnswerToClient(Sender.Response, false);
        }

        public void ProcessPacakage(object sender, PccPackage pcc)
        {
            
        }

        public void GetStatus(object sender)
        {
            
        }

        public void CancelCommand(object sender)
        {
            
        }
    }
}
