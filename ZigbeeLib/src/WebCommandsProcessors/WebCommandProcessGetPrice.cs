/*
 * Asks one device for its current prices and relays the reply to the web client. ExecuteCommand
 * keeps the Controller and transmits the fixed request ;CR;2;D;. ProcessPacakage picks out
 * incoming replies whose fourth field is D, maps their fields to named keys and answers through
 * that Controller, so ExecuteCommand must have run first.
 */
using System;
using System.Collections.Generic;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessGetPrice : IWebCommandProcessor
    {

        private Controller Sender;

        private NLog.Logger logger = NLog.LogManager.GetLogger("CmdGetPrices");
        public void ExecuteCommand(Controller sender, Dictionary<string, string> parameters)
        {
            //Create the command
            Sender = sender;
            if (parameters.ContainsKey("pcc"))
            {
                // Nothing is sent when the parameters lack pcc; the request carries no other
                // argument.
                ZigbeeTransmit transmit = new ZigbeeTransmit(parameters["pcc"], sender.Port);
                transmit.Transmit(";CR;2;D;");
            }
        }

        public void ProcessPacakage(object sender, PccPackage pcc)
        {
            String p = pcc.FrameToString();
            // Only frames containing CR; after their first character are considered.
            if (p.IndexOf("CR;") > 0)
            {
                Dictionary<string, string> data = new Dictionary<string, string>();
                string[] parts = p.Split(';');
                if (parts.Length > 3)
                {
                    if (parts[3] == "D")
                    {
                        data = ConstructResponsePrices(parts, data);
                        data.Add("pcc", pcc.Pcc);
                        Sender.WebServer.AnswerToClient("Comando GetPrice Procesado", false, data);
                        logger.Trace("Se recibio Respuesta: {0} al comando GetPrice", p);
                    }
                }
            }
        }

        /// <summary>
        /// Field 4 gives faces, field 5 gives hoses, and fields 6 to 15 become price1 to price10;
        /// fields beyond 15 are dropped and missing ones leave their keys out. For example, a
        /// 9-field reply yields command, faces, hoses, price1, price2 and price3.
        /// </summary>
        private Dictionary<string, string> ConstructResponsePrices(string[] parts, Dictionary<string, string> data)
        {
            try
            {
                data.Add("command", "getPrice");
                if (parts.Length > 4) { data.Add("faces", parts[4]); }
                if (parts.Length > 5) { data.Add("hoses", parts[5]); }
                if (parts.Length > 6) { data.Add("price1", parts[6]); }
                if (parts.Length > 7) { data.Add("price2", parts[7]); }
                if (parts.Length > 8) { data.Add("price3", parts[8]); }
                if (parts.Length > 9) { data.Add("price4", parts[9]); }
                if (parts.Length > 10) { data.Add("price5", parts[10]); }
                if (parts.Length > 11) { data.Add("price6", parts[11]); }
                if (parts.Length > 12) { data.Add("price7", parts[12]); }
                if (parts.Length > 13) { data.Add("price8", parts[13]); }
                if (parts.Length > 14) { data.Add("price9", parts[14]); }
                if (parts.Length > 15) { data.Add("price10", parts[15]); }
            }
            catch (Exception e)
            {
                // On any exception the keys added so far are still returned and sent to the
                // client.
                logger.Error("Ocurrio un error procesando la respuesta de la peticion de Precios. Favor revisar bitacoras");
                logger.Trace(e.Message);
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
