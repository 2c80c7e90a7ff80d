/*
 * Sends a change-mark request to one PCC and turns the PCC's reply into a keyed dictionary for the
 * web client. ExecuteCommand stores the controller in Sender, and ProcessPacakage answers through
 * it, so ExecuteCommand has to run before any reply is handled. Replies whose fourth field is "A"
 * are expanded by ConstructResponseInfo into named fields tagged "info", and the pcc id is then
 * added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessChangeMark : IWebCommandProcessor
    {
        private Controller Sender;

        /// <summary>
        /// Logger And its file configuration is NLog.config
        /// </summary>
        private Logger logger = LogManager.GetLogger("CmdChangeMark");

        /// <summary>
        /// Execute command web interface and make the change mark command to a pcc per parameter
        /// </summary>
        /// <param name="sender">controller</param>
        /// <param name="parameters">list parameters</param>
        public void ExecuteCommand(Controller sender, Dictionary<string, string> parameters)
        {
            Sender = sender;
            if (parameters.ContainsKey("pcc"))
            {
                ZigbeeTransmit cmdModoPrg = new ZigbeeTransmit(parameters["pcc"], sender.Port);
                // A request with "pcc" but no "codMark" throws KeyNotFoundException here. With
                // codMark "05" the frame sent is ";CR;2;J;05;".
                cmdModoPrg.Transmit(string.Format(";CR;2;J;{0};", parameters["codMark"]));
            }

        }

        /// <summary>
        /// process packages from the pccs 
        /// </summary>
        /// <param name="sender">package recived</param>
        /// <param name="pcc">package</param>
        public void ProcessPacakage(object sender, PccPackage pcc)
        {
            string frame = pcc.FrameToString();
            // A "CR;" found at index 0 is rejected by "> 0"; only a match preceded by at least one
            // character passes.
            if (frame.IndexOf("CR;") > 0)
            {
                Dictionary<string, string> resp_copy = new Dictionary<string, string>();
                string[] partes = frame.Split(';'); 
                // At least four parts are needed before index 3 is read. Shorter frames, and
                // frames whose fourth part is not "A", get no answer.
                if (partes.Length > 3)
                {
                    if (partes[3] == "A")
                    {
                        resp_copy = ConstructResponseInfo(partes, resp_copy);
                        // ConstructResponseInfo never adds "pcc", so this Add cannot hit a
                        // duplicate key.
                        resp_copy.Add("pcc", pcc.Pcc);
                        Sender.WebServer.AnswerToClient("Comando Info Procesado", false, resp_copy);
                        logger.Trace("Se recibio Respuesta: {0} al comando Info", frame);
                    }
                }
            }
        }


        /// <summary>
        /// Maps split positions 4 to 17 onto fixed keys. Each key is guarded by the array length,
        /// so a short frame simply yields fewer keys. Any exception is logged and swallowed, and
        /// the dictionary filled so far is returned.
        /// </summary>
        private Dictionary<string, string> ConstructResponseInfo(string[] parts, Dictionary<string, string> data)
        {
            try
            {
                data.Add("command", "info");
                if (parts.Length > 4)
                    data.Add("date", parts[4]);

                // Reformats a 14-digit stamp, for example "12345678901234" becomes "1234/56/78
                // 90:12:34". If part 4 has fewer than 14 characters, Substring throws, and the
                // catch returns with only "command" and "date" set.
                if (parts.Length > 4)
                    data.Add("dateformat", parts[4].Substring(0, 4) + "/" + parts[4].Substring(4, 2) + "/" + parts[4].Substring(6, 2) + " " +
                                            parts[4].Substring(8, 2) + ":" + parts[4].Substring(10, 2) + ":" + parts[4].Substring(12, 2));
                if (parts.Length > 5)
                    data.Add("faces", parts[5]);

                if (parts.Length > 6)
                    data.Add("hoses", parts[6]);

                if (parts.Length > 7)
                    data.Add("products", parts[7]);

                if (parts.Length > 8)
                    data.Add("confi1", parts[8]);

                if (parts.Length > 9)
                    data.Add("confi2", parts[9]);

                if (parts.Length > 10)
                    data.Add("print1", parts[10]);

                if (parts.Length > 11)
                    data.Add("print2", parts[11]);

                if (parts.Length > 12)
                    data.Add("cdg", parts[12]);

                if (parts.Length > 13)
                    data.Add("vfirmware", parts[13]);

                if (parts.Length > 14)
                    data.Add("datefirmware", parts[14]);

                if (parts.Length > 15)
                    data.Add("timefirmware", parts[15]);

                if (parts.Length > 16)
                    data.Add("mark", parts[16]);

                if (parts.Length > 17)
                    data.Add("ModeConfigPre", parts[17]);
            }
            catch (Exception ex)
            {
                logger.Error("Ocurrio un error procesando la respuesta de la peticion Info. Favor revisar bitacoras");
                logger.Trace(ex.Message);
            }
            return data;
        }

        /// <summary>
        /// Both methods are no-ops because this command has no running state to poll or cancel.
        /// </summary>
        public void GetStatus(object sender)
        {
        }
        public void CancelCommand(object sender)
        {
        }
    }
}
