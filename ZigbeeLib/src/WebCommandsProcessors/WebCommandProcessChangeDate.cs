/*
 * Sends a date-change request to one device and relays its reply to the web client. ExecuteCommand
 * remembers the Controller and transmits the request. ProcessPacakage is then fed incoming frames:
 * it picks out replies whose fourth field is A, turns their fields into a key/value map, and
 * answers the web client through the remembered Controller. ProcessPacakage depends on
 * ExecuteCommand having run first, since Sender is null until then.
 */
using System;
using System.Collections.Generic;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessChangeDate : IWebCommandProcessor
    {

        /// <summary>
        /// Set by ExecuteCommand and read when a reply arrives; it stays null until a command is
        /// executed.
        /// </summary>
        private Controller Sender;

        private NLog.Logger logger = NLog.LogManager.GetLogger("CmdChangeDate");
        public void ExecuteCommand(Controller sender, Dictionary<string, string> parameters)
        {
            //Create the command
            Sender = sender;
            // Without a pcc entry nothing is sent; with one, a missing date entry throws
            // KeyNotFoundException.
            if (parameters.ContainsKey("pcc"))
            {
                ZigbeeTransmit transmit = new ZigbeeTransmit(parameters["pcc"], sender.Port);
                // The date text is inserted as given, so date=D produces the frame ;CR;2;3;D;.
                transmit.Transmit(String.Format(";CR;2;3;{0};",parameters["date"]));
            }
        }

        public void ProcessPacakage(object sender, PccPackage pcc)
        {
            String p = pcc.FrameToString();
            // A match must sit after the first character, so a frame starting with CR; is ignored,
            // as is one that lacks it.
            if (p.IndexOf("CR;") > 0)
            {
                Dictionary<string, string> data = new Dictionary<string, string>();
                string[] parts = p.Split(';');
                if (parts.Length > 3)
                {
                    // The reply is recognised by its fourth field; other CR replies pass through
                    // untouched.
                    if (parts[3] == "A")
                    {
                        data = ConstructResponseInfo(parts, data);
                        data.Add("pcc", pcc.Pcc);
                        Sender.WebServer.AnswerToClient("Comando ChangeDate Procesado", false, data);
                        logger.Trace("Se recibio Respuesta: {0} al comando ChangeDate", p);
                    }
                }
            }
        }

        /// <summary>
        /// Adds each key only when its field exists, so a short reply yields a partial map.
        /// dateformat slices field 4 as YYYYMMDDhhmmss into YYYY/MM/DD hh:mm:ss. If that field is
        /// under 14 characters, Substring throws, the exception is logged, and the returned map
        /// keeps only command and date.
        /// </summary>
        private Dictionary<string, string> ConstructResponseInfo(string[] parts, Dictionary<string, string> data)
        {
            try
            {
                data.Add("command", "info");
                if (parts.Length > 4) { data.Add("date", parts[4]); }
                if (parts.Length > 4) { data.Add("dateformat", String.Format("{0}/{1}/{2} {3}:{4}:{5}", parts[4].Substring(0, 4), parts[4].Substring(4, 2), parts[4].Substring(6, 2), parts[4].Substring(8, 2), parts[4].Substring(10, 2), parts[4].Substring(12, 2))); }
                if (parts.Length > 5) { data.Add("faces", parts[5]); }
                if (parts.Length > 6) { data.Add("hoses", parts[6]); }
                if (parts.Length > 7) { data.Add("products", parts[7]); }
                if (parts.Length > 8) { data.Add("confi1", parts[8]); }
                if (parts.Length > 9) { data.Add("confi2", parts[9]); }
                if (parts.Length > 10) { data.Add("print1", parts[10]); }
                if (parts.Length > 11) { data.Add("print2", parts[11]); }
                if (parts.Length > 12) { data.Add("cdg", parts[12]); }
                if (parts.Length > 13) { data.Add("vfirmware", parts[13]); }
                if (parts.Length > 14) { data.Add("datefirmware", parts[14]); }
                if (parts.Length > 15) { data.Add("timefirmware", parts[15]); }
                if (parts.Length > 16) { data.Add("mark", parts[16]); }
                if (parts.Length > 17) { data.Add("ModeConfigPre", parts[17]); }
            }
            catch (Exception e)
            {
                logger.Error("Ocurrio un error procesando la respuesta de la peticion Info. Favor revisar bitacoras");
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
