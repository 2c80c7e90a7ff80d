/*
 * Forwards a raw command string from the web request to a pcc and reports whatever frame comes
 * back. ExecuteCommand transmits the "cmd" value unchanged. ProcessPacakage treats any incoming
 * frame as the reply, without checking its command type.
 */
using System;
using System.Collections.Generic;
using NLog;
using Newtonsoft.Json;

using ZigbeeLib.PackagesTypes;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessManual : IWebCommandProcessor
    {
        private Logger logger = LogManager.GetLogger("CmdManual");
        Controller Sender;

        public void ExecuteCommand(Controller sender, Dictionary<string, string> parameters)
        {
            this.Sender = sender;
            if (parameters.ContainsKey("pcc"))
            {
                ZigbeeTransmit zt = new ZigbeeTransmit(parameters["pcc"], sender.Port);
                zt.Transmit(parameters["cmd"]);
            }
        }

        public void ProcessPacakage(object sender, PccPackage pcc)
        {
            Dictionary<String, String> data_msg = new Dictionary<String, String>();
            string dataSTR = pcc.FrameToString();
            // A frame containing "NACK" anywhere becomes an error answer with no data. Every other
            // frame is a success that carries the pcc.
            if (dataSTR.IndexOf("NACK") != -1)
            {
                Sender.WebServer.AnswerToClient("Respuesta: " + dataSTR, true, null);
                return;
            }
            data_msg.Add("pcc", pcc.Pcc);
            Sender.WebServer.AnswerToClient("Respuesta: " + dataSTR, false, data_msg);
            logger.Trace("Se recibio Respuesta: {0} al comando Manual", dataSTR);
        }

        public void GetStatus(object sender)
        {

        }

        public void CancelCommand(object sender)
        {

        }
    }
}
