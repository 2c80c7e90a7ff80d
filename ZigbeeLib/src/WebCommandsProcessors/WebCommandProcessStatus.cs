/*
 * Handles the status web command. ExecuteCommand sends ";CR;2;G;" to the PCC named by pcc.
 * ProcessPacakage turns a reply with G at part 3 into named status fields and sends them to the
 * web client, using the Sender that ExecuteCommand stored. Fields are filled by position, so a
 * short reply yields only the leading fields, and replies without G get no answer.
 */
using System;
using System.Collections.Generic;
using NLog;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessStatus : IWebCommandProcessor
    {
        Controller Sender;
        Logger logger = LogManager.GetLogger("CmdStatus");
        public void ExecuteCommand(Controller sender, Dictionary<String, String> parameters)
        {
            Sender = sender;
            if (parameters.ContainsKey("pcc"))
            {
                var zgtr = new ZigbeeTransmit(parameters["pcc"], sender.Port);
                zgtr.Transmit(";CR;2;G;");
            }
        }

        public void ProcessPacakage(object sender, PccPackage pcc)
        {
            string pktstr = pcc.FrameToString();
            if (pktstr.IndexOf("CR;") > 0)
            {
                var parametros = new Dictionary<String, String>();
                string[] parts = pktstr.Split(';');
                // At least four parts are needed to read part 3, and CR; must appear after the
                // first character; part 1 itself is not checked.
                if (parts.Length > 3)
                {
                    if (parts[3] == "G")
                    {
                        parametros = ConstructResponseStatus(parts, parametros);
                        // The answer identifies the PCC by the reply package's Pcc, added after
                        // the status fields.
                        parametros.Add("pcc", pcc.Pcc);
                        Sender.WebServer.AnswerToClient("Comando Status Procesado", false, parametros);
                        logger.Trace("Se recibio Respuesta: {0} al comando Status", pktstr);
                    }
                }
            }
        }

        /// <summary>
        /// Adds command = Status, then each field only if its part exists: parts 4–9 as
        /// statusface1–6, 10 as statusprint, 11 as pricespending, 12 as session, 13–18 as the sale
        /// and close positions and counts, and 19–24 as hoseface1–6. For example, a 12-part reply
        /// yields command, statusface1–6, statusprint and pricespending. Parts past 24 are ignored.
        /// </summary>
        private Dictionary<string, string> ConstructResponseStatus(string[] parts, Dictionary<String, String> data)
        {
            // Add throws ArgumentException if a key already exists in data. The catch logs it, and
            // the keys added before the failure are still returned.
            try
            {
                data.Add("command", "Status");
                if (parts.Length > 4)
                    data.Add("statusface1", parts[4]);
                if (parts.Length > 5)
                    data.Add("statusface2", parts[5]);
                if (parts.Length > 6)
                    data.Add("statusface3", parts[6]);
                if (parts.Length > 7)
                    data.Add("statusface4", parts[7]);
                if (parts.Length > 8)
                    data.Add("statusface5", parts[8]);
                if (parts.Length > 9)
                    data.Add("statusface6", parts[9]);
                if (parts.Length > 10)
                    data.Add("statusprint", parts[10]);
                if (parts.Length > 11)
                    data.Add("pricespending", parts[11]);
                if (parts.Length > 12)
                    data.Add("session", parts[12]);
                if (parts.Length > 13)
                    data.Add("possale", parts[13]);
                if (parts.Length > 14)
                    data.Add("poslastsale", parts[14]);
                if (parts.Length > 15)
                    data.Add("salesavailables", parts[15]);
                if (parts.Length > 16)
                    data.Add("posclose", parts[16]);
                if (parts.Length > 17)
                    data.Add("poslastclose", parts[17]);
                if (parts.Length > 18)
                    data.Add("closesavailables", parts[18]);
                if (parts.Length > 19)
                    data.Add("hoseface1", parts[19]);
                if (parts.Length > 20)
                    data.Add("hoseface2", parts[20]);
                if (parts.Length > 21)
                    data.Add("hoseface3", parts[21]);
                if (parts.Length > 22)
                    data.Add("hoseface4", parts[22]);
                if (parts.Length > 23)
                    data.Add("hoseface5", parts[23]);
                if (parts.Length > 24)
                    data.Add("hoseface6", parts[24]);
            }
            catch (Exception ex)
            {
                logger.Error("Ocurrio un error procesando la respuesta de la peticion de Estado. Favor revisar bitacoras");
                logger.Trace(ex.Message);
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
