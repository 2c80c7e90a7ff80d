/*
 * Sends a display price setup command to one pcc over Zigbee and turns the device's
 * acknowledgement into the web server's pending answer. ExecuteCommand stores the Controller so
 * that the later ProcessPacakage call can reach its WebServer.
 */
using System;
using System.Collections.Generic;
using NLog;
using Newtonsoft.Json;

using ZigbeeLib.PackagesTypes;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessDisplayPrice : IWebCommandProcessor
    {
        private Logger logger = LogManager.GetLogger("CmdDisplayPrice");
        Controller Sender;

        /// <summary>
        /// Transmits only when "pcc" is present. The other seven keys are read with the indexer, so
        /// a missing one throws KeyNotFoundException. With nFaces 2, nDisplays 4, nDigits 5,
        /// fraction 3, brightness 9, decimal 1 and product 1, the payload is
        /// ";CR;2;T;2;4;5;3;9;1;1;".
        /// </summary>
        public void ExecuteCommand(Controller sender, Dictionary<string, string> parameters)
        {
            this.Sender = sender;
            if (parameters.ContainsKey("pcc"))
            {
                ZigbeeTransmit zt = new ZigbeeTransmit(parameters["pcc"], sender.Port);
                zt.Transmit(string.Format(";CR;2;T;{0};{1};{2};{3};{4};{5};{6};",
                       parameters["nFaces"], parameters["nDisplays"], parameters["nDigits"], parameters["fraction"], parameters["brightness"],
                       parameters["decimal"], parameters["product"]));
            }
        }

        public void ProcessPacakage(object sender, PccPackage pcc)
        {
            string dataSTR = pcc.FrameToString();
            // IndexOf must be above zero, so a frame starting with "CR;" is skipped. ";CR;ACK;"
            // splits into "", "CR", "ACK" and is reported as processed. Any other CR frame of
            // three or more parts becomes an error answer. This relies on Sender having been
            // stored by ExecuteCommand.
            if (dataSTR.IndexOf("CR;") > 0)
            {
                Dictionary<String, String> data_msg = new Dictionary<String, String>();
                string[] partes = dataSTR.Split(';');
                if (partes.Length > 2)
                {
                    if ((partes[1] == "CR") && (partes[2] == "ACK"))
                    {
                        data_msg.Add("pcc", pcc.Pcc);
                        Sender.WebServer.AnswerToClient("Comando DisplayPrice Procesado", false, data_msg);
                        logger.Trace("Se recibio Respuesta: {0} al comando DisplayPrice", dataSTR);
                    }
                    else
                    {
                        Sender.WebServer.AnswerToClient("Comando DisplayPrice no pudo ser Procesado", true, null);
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
