/*
 * Sends configuration command "5" to a pcc and reports whether the device acknowledged it.
 * ExecuteCommand stores the Controller and transmits. ProcessPacakage answers the web client from
 * the reply that follows, and this relies on Sender already being set.
 */
using System;
using System.Collections.Generic;
using NLog;
using Newtonsoft.Json;

using ZigbeeLib.PackagesTypes;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessSetConfig : IWebCommandProcessor
    {
        private Logger logger = LogManager.GetLogger("CmdSetConfig");
        Controller Sender;

        public void ExecuteCommand(Controller sender, Dictionary<string, string> parameters)
        {
            this.Sender = sender;
            if (parameters.ContainsKey("pcc"))
            {
                ZigbeeTransmit zt = new ZigbeeTransmit(parameters["pcc"], sender.Port);
                // The placeholders are reordered, so the wire order is nFaces, nHoses, hoses,
                // conf1, conf2, and all five keys must exist. With 2, 4, "X", "a", "b" and
                // ConfigPre "P", the payload becomes ";CR;2;5;2;4;X;a;b;P;".
                string payload = string.Format(";CR;2;5;{3};{4};{2};{0};{1};",
                       parameters["conf1"], parameters["conf2"], parameters["hoses"],
                       parameters["nFaces"], parameters["nHoses"]);
                if (parameters.ContainsKey("ConfigPre"))
                {
                    payload += parameters["ConfigPre"] + ";";
                }
                zt.Transmit(payload);
            }
        }

        public void ProcessPacakage(object sender, PccPackage pcc)
        {
            string dataSTR = pcc.FrameToString();
            if (dataSTR.IndexOf("CR;") > 0)
            {
                Dictionary<String, String> data_msg = new Dictionary<String, String>();
                string[] partes = dataSTR.Split(';');
                // A CR reply of three or more parts that does not start with "", "CR", "ACK" is
                // answered as a failure with no data.
                if (partes.Length > 2)
                {
                    if ((partes[1] == "CR") && (partes[2] == "ACK"))
                    {
                        data_msg.Add("pcc", pcc.Pcc);
                        Sender.WebServer.AnswerToClient("Comando SetConfig Procesado", false, data_msg);
                        logger.Trace("Se recibio Respuesta: {0} al comando SetConfig", dataSTR);
                    }
                    else
                    {
                        Sender.WebServer.AnswerToClient("Comando SetConfig no pudo ser Procesado", true, null);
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
