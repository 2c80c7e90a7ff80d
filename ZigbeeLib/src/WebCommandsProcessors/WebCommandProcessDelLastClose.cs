/*
 * Handles the delete-last-close web command. ExecuteCommand sends ";CR;2;W;" to the PCC named by
 * pcc and sends nothing without it. ProcessPacakage answers the web client from the reply through
 * the Sender that ExecuteCommand stored, so ExecuteCommand must run first.
 */
using System;
using System.Collections.Generic;
using NLog;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessDelLastClose: IWebCommandProcessor
    {
        Controller Sender;
        Logger logger = LogManager.GetLogger("CmdDelLastClose");

        public void ExecuteCommand(Controller sender, Dictionary<String, String> parameters)
        {
            Sender = sender;
            if (parameters.ContainsKey("pcc"))
            {
                var zgtr = new ZigbeeTransmit(parameters["pcc"], sender.Port);
                zgtr.Transmit(";CR;2;W;");
            }
        }

        public void ProcessPacakage(object sender, PccPackage pcc)
        {
            string pktstr = pcc.FrameToString();
            if (pktstr.IndexOf("CR;") > 0)
            {
                var parametros = new Dictionary<String, String>();
                string[] parts = pktstr.Split(';');
                if (parts.Length > 2)
                {
                    // Success needs CR at part 1 and ACK at part 2, as in "x;CR;ACK". Any other
                    // reply with three or more parts and CR; after its first character gets an
                    // error answer.
                    if (parts[1] == "CR" && parts[2] == "ACK")
                    {
                        parametros.Add("pcc", pcc.Pcc);
                        Sender.WebServer.AnswerToClient("Comando DelLastClose Procesado", false, parametros);
                        logger.Trace("Se recibio Respuesta: {0} al comando DelLastClose", pktstr);
                    }
                    else
                    {
                        Sender.WebServer.AnswerToClient("Comando DelLastClose no pudo ser Procesado", true);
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
