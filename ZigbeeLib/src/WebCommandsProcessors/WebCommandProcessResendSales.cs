/*
 * Handles the resend-sales web command. ExecuteCommand sends ";CR;2;Z;" to the PCC named by pcc
 * and sends nothing without it. ProcessPacakage answers the web client from the reply using the
 * Sender stored by ExecuteCommand, which must therefore run first.
 */
using System;
using System.Collections.Generic;
using NLog;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessResendSales: IWebCommandProcessor
    {
        Controller Sender;
        Logger logger = LogManager.GetLogger("CmdResendSales");
        public void ExecuteCommand(Controller sender, Dictionary<String, String> parameters)
        {
            Sender = sender;
            if (parameters.ContainsKey("pcc"))
            {
                var zgtr = new ZigbeeTransmit(parameters["pcc"], sender.Port);
                zgtr.Transmit(";CR;2;Z;");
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
                    // Success needs CR at part 1 and ACK at part 2, as in "x;CR;ACK". Other
                    // replies of three or more parts that contain CR; after their first character
                    // get an error answer, and shorter ones get none.
                    if (parts[1] == "CR" && parts[2] == "ACK")
                    {
                        parametros.Add("pcc", pcc.Pcc);
                        Sender.WebServer.AnswerToClient("Comando ResendSales Procesado", false, parametros);
                        logger.Trace("Se recibio Respuesta: {0} al comando ResendSales", pktstr);
                    }
                    else
                    {
                        Sender.WebServer.AnswerToClient("Comando ResendSales no pudo ser Procesado", true);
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
