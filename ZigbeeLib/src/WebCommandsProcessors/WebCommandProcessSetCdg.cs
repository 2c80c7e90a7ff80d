/*
 * Sets a pcc's CDG codes and numbering and turns the device's "A" and "K" replies into answers for
 * the web client. ExecuteCommand fills missing keys and sends a "C" command. ProcessPacakage maps
 * "A" replies through ConstructResponseInfo and "K" replies through ConstructResponseNumbering,
 * adds the pcc and stores the dictionary as the web server's answer. Replies of other types are
 * ignored.
 */
using System;
using System.Collections.Generic;
using NLog;
using Newtonsoft.Json;

using ZigbeeLib.PackagesTypes;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessSetCdg : IWebCommandProcessor
    {
        private Logger logger = LogManager.GetLogger("CmdSetCdg");
        Controller Sender;

        public void ExecuteCommand(Controller sender, Dictionary<string, string> parameters)
        {
            this.Sender = sender;
            if (parameters.ContainsKey("pcc"))
            {
                ZigbeeTransmit zt = new ZigbeeTransmit(parameters["pcc"], sender.Port);
                // Missing keys are added as null so that the indexer below does not throw;
                // string.Format writes null as empty text. These additions stay in the caller's
                // dictionary.
                if (!parameters.ContainsKey("cdg"))
                {
                    parameters.Add("cdg", null);
                }
                if (!parameters.ContainsKey("cdg2"))
                {
                    parameters.Add("cdg2", null);
                }
                if (!parameters.ContainsKey("prefix"))
                {
                    parameters.Add("prefix", null);
                }
                if (!parameters.ContainsKey("start"))
                {
                    parameters.Add("start", null);
                }
                if (!parameters.ContainsKey("end"))
                {
                    parameters.Add("end", null);
                }

                // The field order is cdg, prefix, start, end, cdg2. With only cdg "CDG1" and cdg2
                // "CDG2" given, the payload is ";CR;2;C;CDG1;;;;CDG2;".
                zt.Transmit(string.Format(";CR;2;C;{0};{1};{2};{3};{4};",
                        parameters["cdg"], parameters["prefix"],
                        parameters["start"], parameters["end"],
                        parameters["cdg2"]));
            }
        }

        /// <summary>
        /// Relies on Sender having been stored by ExecuteCommand. Only frames with "CR;" after
        /// their first character are examined.
        /// </summary>
        public void ProcessPacakage(object sender, PccPackage pcc)
        {
            string dataSTR = pcc.FrameToString();
            if (dataSTR.IndexOf("CR;") > 0)
            {
                Dictionary<String, String> data_msg = new Dictionary<String, String>();
                string[] partes = dataSTR.Split(';');
                // For a reply like ";CR;2;A;..." the split gives "", "CR", "2", "A", so index 3
                // holds the reply type. "A" and "K" are tested separately, and at most one can
                // match.
                if (partes.Length > 3)
                {
                    if (partes[3] == "A")
                    {
                        data_msg = ConstructResponseInfo(partes, data_msg);
                        data_msg.Add("pcc", pcc.Pcc);
                        Sender.WebServer.AnswerToClient("Comando Info Procesado", false, data_msg);
                        logger.Trace("Se recibio Respuesta: {0} al comando Info", dataSTR);
                    }
                    if (partes[3] == "K")
                    {
                        data_msg = ConstructResponseNumbering(partes, data_msg);
                        data_msg.Add("pcc", pcc.Pcc);
                        Sender.WebServer.AnswerToClient("Comando SetCdg Procesado", false, data_msg);
                        logger.Trace("Se recibio Respuesta: {0} al comando SetCdg", dataSTR);
                    }
                }

            }
        }

        /// <summary>
        /// Positions map to fixed keys and are added only when present. The date at index 4 is
        /// expected as fourteen characters, so "AAAABBCCDDEEFF" becomes "AAAA/BB/CC DD:EE:FF" under
        /// dateformat. A shorter date makes Substring throw ArgumentOutOfRangeException; the catch
        /// logs it, and only command and date are returned. Index 18 is checked before 13 to 17,
        /// which changes only the order of insertion.
        /// </summary>
        private Dictionary<string, string> ConstructResponseInfo(string[] parts, Dictionary<string, string> data)
        {
            try
            {
                data.Add("command", "info");
                if (parts.Length > 4){
                    data.Add("date", parts[4]);//Date format YYYYMMDDhhmmss
                }
                if (parts.Length > 4){
                    data.Add("dateformat", string.Format("{0}/{1}/{2} {3}:{4}:{5}", parts[4].Substring(0,4), parts[4].Substring(4, 2), parts[4].Substring(6,2), parts[4].Substring(8, 2), parts[4].Substring(10,2), parts[4].Substring(12, 2)));//Date format YYYYMMDDhhmmss
                }
                if (parts.Length > 5){
                    data.Add("faces", parts[5]);
                }
                if (parts.Length > 6){
                    data.Add("hoses", parts[6]);
                }
                if (parts.Length > 7){
                    data.Add("products", parts[7]);
                }
                if (parts.Length > 8){
                    data.Add("confi1", parts[8]);
                }
                if (parts.Length > 9){
                    data.Add("confi2", parts[9]);
                }
                if (parts.Length > 10){
                    data.Add("print1", parts[10]);
                }
                if (parts.Length > 11){
                    data.Add("print2", parts[11]);
                }
                if (parts.Length > 12){
                    data.Add("cdg", parts[12]);
                }
                if (parts.Length > 18){
                    data.Add("cdg2", parts[18]);
                }
                if (parts.Length > 13){
                    data.Add("vfirmware", parts[13]);
                }
                if (parts.Length > 14){
                    data.Add("datefirmware", parts[14]);
                }
                if (parts.Length > 15){
                    data.Add("timefirmware", parts[15]);
                }
                if (parts.Length > 16){
                    data.Add("mark", parts[16]);
                }

                if (parts.Length > 17)
                {
                    data.Add("ModeConfigPre", parts[17]);
                }
            }
            catch (Exception ef)
            {
                logger.Error("Ocurrio un error procesando la respuesta de la peticion Info. Favor revisar bitacoras");
                logger.Trace(ef.Message);
            }
            return data;
        }

        /// <summary>
        /// Maps a "K" reply: index 4 goes to nextreceipt, 5 to startrange, 6 to endrange, 7 to
        /// nextbill and 8 to prefix. Missing positions are left out. The prefix sits at a different
        /// position from the one ExecuteCommand uses when sending it.
        /// </summary>
        private Dictionary<string, string> ConstructResponseNumbering(string[] parts, Dictionary<string, string> data)
        {
            try
            {
                data.Add("command", "numbering");
                if (parts.Length > 4)
                {
                    data.Add("nextreceipt", parts[4]);
                }
                if (parts.Length > 5)
                {
                    data.Add("startrange", parts[5]);
                }
                if (parts.Length > 6)
                {
                    data.Add("endrange", parts[6]);
                }
                if (parts.Length > 7)
                {
                    data.Add("nextbill", parts[7]);
                }
                if (parts.Length > 8)
                {
                    data.Add("prefix", parts[8]);
                }
            }
            catch (Exception ef)
            {
                logger.Error("Ocurrio un error procesando la respuesta de la Numeracion de Factura. Favor revisar bitacoras");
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
