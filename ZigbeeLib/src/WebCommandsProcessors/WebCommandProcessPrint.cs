/*
 * Reprints a stored sale. The request is checked for four parameters, the sale is downloaded from
 * the integration server, turned into printer commands through PrintJob, and queued on the chosen
 * printer. MakeRequest leaves the downloaded text in Sender.Response, and PrintSale reads it from
 * there, so PrintSale depends on a preceding successful MakeRequest. Every failure answers the web
 * client with an error and stops. ProcessPacakage does nothing because no PCC reply is involved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using ZigbeeLib.Exceptions;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessPrint : IWebCommandProcessor
    {
        private Controller Sender;
        
        /// <summary>
        /// Logger And its file configuration is NLog.config
        /// </summary>
        private Logger logger = LogManager.GetLogger("CmdPrint");

        /// <summary>
        /// Execute command web interface search and order a printer command and put in queue to be imprimed
        /// </summary>
        /// <param name="sender">Controller</param>
        /// <param name="param">list parameters to recive html</param>
        public void ExecuteCommand(Controller sender, Dictionary<string, string> param)
        {
            Sender = sender;

            // Gathers every missing key into one message. For example, missing prt and password
            // gives " No se especificó impresora. No se especificó contraseña", and Trim drops the
            // leading space.
            string toLog = string.Empty;

            if (!param.ContainsKey("sale"))
                toLog += "No se especificó venta a imprimir.";

            if (!param.ContainsKey("prt"))
                toLog += " No se especificó impresora.";

            if (!param.ContainsKey("username"))
                toLog += " No se especificó usuario.";

            if (!param.ContainsKey("password"))
                toLog += " No se especificó contraseña";

            if (toLog != string.Empty){
                logger.Warn(toLog.Trim());
                Sender.WebServer.AnswerToClient(toLog.Trim(), true);
                return;
            }

            // MakeRequest has already answered the client when it returns false.
            if (!MakeRequest(param))
                return;

            // The result is not checked because PrintSale answers the client itself in every case.
            this.PrintSale(param["prt"]);
        }


        /// <summary>
        /// process packages from the pccs
        /// </summary>
        /// <param name="sender">package recived</param>
        /// <param name="pcc">package</param>
        public void ProcessPacakage(object sender, PccPackage pcc)
        {
        }

        /// <summary>
        /// ejecutar peticion al servidor integraciones
        /// </summary>
        private bool MakeRequest(Dictionary<string, string> parameters)
        {
            // The whole parameter dictionary, including username and password, goes to the
            // request. On failure, Sender.Response is used as the error text.
            if (!Sender.MakeRequest("get_printable_sale", parameters, false))
            {
                Sender.WebServer.AnswerToClient(Sender.Response, true);
                logger.Error(Sender.Response);
                return false;
            }

            // String == does not throw on null, so a null response still reaches the third
            // comparison and is rejected.
            if (Sender.Response == string.Empty || Sender.Response == "" || Sender.Response == null)
            {
                Sender.WebServer.AnswerToClient(string.Format(
                    "No se encontro la venta {0}. No se envia nada a la impresora",
                    parameters["sale"]), true);
                logger.Warn("No se encontro la venta {0}. No se envia nada a la impresora", parameters["sale"]);
                return false;
            }

            logger.Info("Se descargo la venta {0} para su reimpresion. Enviando a la impresora {1}",
                parameters["sale"], parameters["prt"]);
            return true;
        }

        /// <summary>
        /// print the downloaded sale on the given printer
        /// </summary>
        /// <param name="printer">printer</param>
        /// <returns>true if the sale was sent to the printer</returns>
        private bool PrintSale(string printer)
        {
            Dictionary<string, string> sale = new Dictionary<string, string>();
            try
            {
                // A parse failure returns with a generic message; the exception details are not
                // logged.
                sale = PrintJob.CsvSaleInfoToDictionary(Sender.Response);
                // The printer from the request replaces any "prt" value from the parsed sale.
                sale["prt"] = printer;
            }
            catch (Exception ex)
            {
                logger.Error("Error al parsear la venta descargada");
                Sender.WebServer.AnswerToClient(string.Format(
                    "Error al parsear la venta. Hay un dato con formato erroneo"), true);
                return false;
            }

            string ticket = string.Empty;
            try
            {
                // Two stages run here: the template is filled, then converted to commands. If
                // either fails, every sale field is logged at Trace as "key: value, " pairs.
                ticket = PrintJob.SaleDictionaryToPrintableTemplate(sale);
                ticket = PrintJob.PrintableTemplateToCommands(ticket);
            }
            catch (Exception ex)
            {
                string data = "";
                foreach (KeyValuePair<string, string> param in sale)
                {
                    data += string.Format("{0}: {1}, ", param.Key, param.Value);
                }
                logger.Error(
                    "Ocurrio un error al intentar reimprimir una venta. Verificar que la plantilla no este vacia. Mas informacion en la bitacora");
                Sender.WebServer.AnswerToClient(string.Format(
                    "Ocurrio un error al intentar reimprimir la venta. Verificar que la plantilla no este vacia. Mas informacion en la bitacora"), true);
                logger.Trace(ex.Message);
                logger.Trace(data);
                return false;
            }

            PrintJob PrinterInterface = new PrintJob(sale["prt"], Sender.Port);
            try
            {
                PrinterInterface.Print(ticket);
            }
            catch (PrintAttemptsExceededException ex)
            {
                // This handler precedes the general catch because the more specific type has to
                // come first.
                logger.Error("Numero de intentos de impresion excedido en la impresora " + sale["prt"]);
                Sender.WebServer.AnswerToClient(string.Format(
                    "Numero de intentos de impresion excedido en la impresora {0} ", sale["prt"]), true);
                return false;
            }
            catch (Exception ex)
            {
                logger.Error("Ocurrio un error al tratar de enviar la venta a la cola de impresion. Verifique que se halla escogido una impresora valida");
                Sender.WebServer.AnswerToClient(string.Format(
                    "Ocurrio un error al tratar de enviar la venta a la cola de impresion. Verifique que {0} sea valida", sale["prt"]), true);
                return false;
            }

            // Success is reported only after Print returns without an exception.
            Sender.WebServer.AnswerToClient(string.Format(
                    "Venta impresa en la {0}", sale["prt"]), false);

            logger.Info("Venta impresa en la {0}", sale["prt"]);
            return true;
        }

        public void GetStatus(object sender)
        {
        }
        public void CancelCommand(object sender)
        {
        }
    }
}
