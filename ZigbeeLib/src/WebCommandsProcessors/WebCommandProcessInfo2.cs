/*
 * Requests a pcc's "M" information record and returns its fields to the web client. ExecuteCommand
 * sends ";CR;2;M;" and keeps the Controller. ProcessPacakage later picks out replies whose fourth
 * part is "M", maps their positions to named keys through ConstructResponseInfoZegbee, adds the
 * pcc and stores the result as the web server's answer. Replies of any other kind produce no
 * answer.
 */
using System;
using System.Collections.Generic;
using NLog;
using Newtonsoft.Json;

using ZigbeeLib.PackagesTypes;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessInfo2 : IWebCommandProcessor
    {
        private Logger logger = LogManager.GetLogger("CmdInfo2");
        Controller Sender;

        public void ExecuteCommand(Controller sender, Dictionary<string, string> parameters)
        {
            this.Sender = sender;
            if (parameters.ContainsKey("pcc"))
            {
                ZigbeeTransmit zt = new ZigbeeTransmit(parameters["pcc"], sender.Port);
                zt.Transmit(";CR;2;M;");
            }
        }

        public void ProcessPacakage(object sender, PccPackage pcc)
        {
            string dataSTR = pcc.FrameToString();
            if (dataSTR.IndexOf("CR;") > 0)
            {
                Dictionary<String, String> data_msg = new Dictionary<String, String>();
                string[] partes = dataSTR.Split(';');
                if (partes.Length > 3)
                {
                    if (partes[3] == "M")
                    {
                        data_msg = ConstructResponseInfoZegbee(partes, data_msg);
                        data_msg.Add("pcc", pcc.Pcc);
                        Sender.WebServer.AnswerToClient("Comando Info2 Procesado", false, data_msg);
                        logger.Trace("Se recibio Respuesta: {0} al comando Info2", dataSTR);
                    }
                }

            }
        }

        /// <summary>
        /// Each key is added only when its position exists, so a short reply yields fewer keys
        /// rather than an exception. For ";CR;2;M;a;b;c;d;e" the parts are "", "CR", "2", "M", "a"
        /// to "e", giving vZegbee a, Nsutidor b, IdEmployee c, cdg2 d and Config3 e. If an Add
        /// fails, the error is logged and the dictionary is returned as filled so far.
        /// </summary>
        private Dictionary<string, string> ConstructResponseInfoZegbee(string[] parts, Dictionary<string, string> data)
        {
            try
            {
                data.Add("command", "Info2");
                if (parts.Length > 4)
                {
                    data.Add("vZegbee", parts[4]);
                }
                if (parts.Length > 5)
                {
                    data.Add("Nsutidor", parts[5]);
                }
                if (parts.Length > 6)
                {
                    data.Add("IdEmployee", parts[6]);
                }
                if (parts.Length > 7)
                {
                    data.Add("cdg2", parts[7]);
                }
                if (parts.Length > 8)
                {
                    data.Add("Config3", parts[8]);
                }
            }
            catch (Exception ef)
            {
                logger.Error("Ocurrio un error procesando la respuesta de la peticion Info2. Favor revisar bitacoras");
                logger.Trace(ef.Message);
            }
            return data;
        }

        public void GetStatus(object sender)
        {

        }

        public void CancelCommand(object sender)
        {

        }
    }
}
