/*
 * Handles the change-receipt web command. ExecuteCommand sends ";CR;2;H;<receipt>;" to the PCC
 * named by pcc, and ProcessPacakage answers the web client from received replies. ExecuteCommand
 * must run first, because ProcessPacakage answers through the Sender it stores.
 */
using System;
using System.Collections.Generic;
using NLog;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessChangeReceipt : IWebCommandProcessor
    {
        Controller Sender;
        Logger logger = LogManager.GetLogger("CmdChangeReceipt");
        public void ExecuteCommand(Controller sender, Dictionary<String, String> parameters)
        {
            Sender = sender;
            if (parameters.ContainsKey("pcc"))
            {
                var zgtr = new ZigbeeTransmit(parameters["pcc"], sender.Port);
                // A request with pcc but no receipt throws KeyNotFoundException.
                zgtr.Transmit(String.Format(";CR;2;H;{0};", parameters["receipt"]));
            }
        }

        public void ProcessPacakage(object sender, PccPackage pcc)
        {
            string pktstr = pcc.FrameToString();
            // CR; must occur after the first character. Success needs CR at part 1 and K at part
            // 3, as in "x;CR;2;K". Other replies of three or more parts get an error answer, and
            // shorter ones get none.
            if (pktstr.IndexOf("CR;") > 0)
            {
                var parametros = new Dictionary<String, String>();
                string[] parts = pktstr.Split(';');
                if (parts.Length > 2)
                {
                    if (parts[1] == "CR" && parts.Length > 3 && parts[3] == "K")
                    {
                        parametros.Add("pcc", pcc.Pcc);
                        Sender.WebServer.AnswerToClient("Comando ChangeReceipt Procesado", false, parametros);
                        logger.Trace("Se recibio Respuesta: {0} al comando ChangeReceipt", pktstr);
                    }
                    else
                    {
                        Sender.WebServer.AnswerToClient("Comando ChangeReceipt no pudo ser Procesado", true);
                    }
                }
            }
        }
        public void GetStatus(object sender)
        {
            
        }

        public void CancelCommand(object sender)
        {
           
        }
    }
}
