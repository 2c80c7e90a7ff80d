/*
 * Sends a receipt or bill format to a pcc while its CDG codes are set to CDG000, then puts the old
 * codes back. ExecuteCommand asks for the "A" and "M" records. ProcessPacakage saves the codes
 * from their replies, sends the CDG000 change, starts WorkerSendFormat once an "A" reply shows
 * CDG000, and reports completion when a later "A" reply shows the saved code again. The worker's
 * completion handler sends the restore command. cdgSaved and WorkerSendFormat mark how far the
 * sequence has gone.
 */
using System;
using System.Collections.Generic;
using NLog;
using Newtonsoft.Json;
using System.ComponentModel;

using ZigbeeLib.PackagesTypes;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessProgramReceipt : IWebCommandProcessor
    {
        private Logger logger = LogManager.GetLogger("CmdPrgReceipt");
        Controller Sender;
        /// <summary>
        /// This is the same dictionary object the caller passed, so entries the worker adds change
        /// the caller's copy too.
        /// </summary>
        Dictionary<String, String> Parameters;
        /// <summary>
        /// Refilled on each progress report. The completion branch of ProcessPacakage uses its own
        /// local of the same name.
        /// </summary>
        Dictionary<String, String> resp = new Dictionary<String, String>();
        /// <summary>
        /// Set once the CDG000 change has been sent. It blocks a second change and further code
        /// saving until the next ExecuteCommand.
        /// </summary>
        bool cdgSaved = false;

        public BackgroundWorker WorkerSendFormat;
        /// <summary>
        /// Hold the codes read from index 12 of the "A" reply and index 7 of the "M" reply.
        /// ExecuteCommand does not clear them, so they carry over into the next run.
        /// </summary>
        string oldCdg = string.Empty;
        string oldCdg2 = string.Empty;

        public void ExecuteCommand(Controller sender, Dictionary<string, string> parameters)
        {
            this.Sender = sender;
            this.Parameters = parameters;
            if (parameters.ContainsKey("pcc"))
            {
                if (parameters.ContainsKey("cancelReceipt"))
                {
                    this.CancelCommand(sender);
                    return;
                }
                if (parameters.ContainsKey("statusReceipt"))
                {
                    this.GetStatus(sender);
                    return;
                }
                // Resetting cdgSaved and the worker makes ProcessPacakage start again from code
                // saving. The "A" and "M" requests then go out 100 ms apart.
                cdgSaved = false;
                WorkerSendFormat = null;
                ZigbeeTransmit zt = new ZigbeeTransmit(parameters["pcc"], Sender.Port);
                zt.Transmit(";CR;2;A;");
                System.Threading.Thread.Sleep(100);
                zt.Transmit(";CR;2;M;");
            }
        }

        public void ProcessPacakage(object sender, PccPackage pcc)
        {
            string dataSTR = pcc.FrameToString();
            string[] partes = dataSTR.Split(';');
            ZigbeeTransmit zt = new ZigbeeTransmit(pcc.Pcc, Sender.Port);
            // An "A" reply with a CDG field and more than twelve parts gives the first code and
            // returns at once. An "M" reply gives the second code and falls through, so the same
            // call can send the CDG000 change once both codes are known.
            if ((dataSTR.IndexOf("CR;2;A") > 0) && (dataSTR.IndexOf(";CDG") > 0) && WorkerSendFormat == null && cdgSaved == false && partes.Length > 12)
            {
                if (partes[12] == "CDG000")
                {
                    this.logger.Debug("El CDG ya se encontraba con el codigo CDG000, debe realizar el cambio manual cuando finalice el envio");
                }
                this.oldCdg = partes[12];
                this.logger.Debug("Guardando codigo de CDG antes de enviar el formato");
                return;
            }
            else if ((dataSTR.IndexOf("CR;2;M") > 0) && (dataSTR.IndexOf(";CDG") > 0) && WorkerSendFormat == null && cdgSaved == false && partes.Length > 7)
            {
                if (partes[7] == "CDG000")
                {
                    this.logger.Debug("El CDG2 ya se encontraba con el codigo CDG000, debe realizar el cambio manual cuando finalice el envio");
                }
                this.oldCdg2 = partes[7];
                this.logger.Debug("Guardando codigo de CDG2 antes de enviar el formato");
            }
                
            // Runs once per cycle because cdgSaved is set first. The payload follows the SetCdg
            // layout cdg;prefix;start;end;cdg2, with prefix, start and end left empty.
            if (this.oldCdg != string.Empty && this.oldCdg2 != string.Empty && cdgSaved == false)
            {
                this.logger.Debug("Cambiando codigos de CDG a CDG000");
                cdgSaved = true;
                zt.Transmit(";CR;2;C;CDG000;;;;CDG000;");
            }
            else if ((dataSTR.IndexOf("CR;2;A") > 0) && (partes.Length > 12) && (partes[12] == "CDG000") && (WorkerSendFormat== null))
            {
                this.logger.Debug("Iniciando el proceso de envío de recibo");
                WorkerSendFormat = new BackgroundWorker();
                WorkerSendFormat.WorkerReportsProgress = true;
                WorkerSendFormat.WorkerSupportsCancellation = true;
                WorkerSendFormat.DoWork += new DoWorkEventHandler(this.WorkerSendFormat_DoWork);
                WorkerSendFormat.ProgressChanged += new ProgressChangedEventHandler(this.WorkerSendFormat_ProgressChanged);
                WorkerSendFormat.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.WorkerSendFormat_RunWorkerCompleted);
                WorkerSendFormat.RunWorkerAsync();
            }
            else if (((dataSTR.IndexOf("CR;2;A") > 0) && (WorkerSendFormat != null) && (partes.Length > 12) && (partes[12] == this.oldCdg)))
            { //Revolvio los codigos CDGs
                this.logger.Debug("Se restableció el CDG a " + this.oldCdg);
                Dictionary<String, String> resp = new Dictionary<String, String>();
                resp.Add("finished", "1");
                Sender.WebServer.AnswerToClient(zt.TransmissionMessage, false, resp);
                WorkerSendFormat = null;
            }
        }

        /// <summary>
        /// "receipt" is checked after "bill", so it wins when both are present; when neither is
        /// present, "recibo" is used. Without a "template", the format is requested as
        /// "receipt_format" with type R or B and taken from Sender.Response. A failed request
        /// reports an error and returns, and the completion handler still restores the codes
        /// afterwards.
        /// </summary>
        private void WorkerSendFormat_DoWork(object sender, DoWorkEventArgs e)
        {
            string vType = string.Empty;
            if (Parameters.ContainsKey("bill"))
            {
                vType = "factura";
            }
            if (Parameters.ContainsKey("receipt"))
            {
                vType = "recibo";
            }
            if (vType == string.Empty)
            {
                vType = "recibo";
            }

            if (!Parameters.ContainsKey(vType))
            {
                Parameters.Add(vType, string.Empty);
            }
            if (!Parameters.ContainsKey("template"))
            {
                if (!Parameters.ContainsKey("type"))
                {
                    Parameters.Add("type", "R");
                }
                Parameters["type"] = (vType == "recibo" ? "R" : "B");

                if (!Sender.MakeRequest("receipt_format", Parameters, false))
                {
                    logger.Error("No se pudo descargar el formato {0} de las integraciones. Revisar las bitacoras", vType);
                    Sender.WebServer.AnswerToClient(string.Format("No se pudo descargar el formato {0} de las integraciones. Revisar las bitacoras", vType), true);
                    return;
                }

                Parameters[vType] = Sender.Response;
            }
            else
            {
                // ParseRequestUri does no percent-decoding, so the template is decoded here: "%20"
                // becomes a space, "%7C" becomes "|", then "||" becomes a line break.
                // "A%20B%7C%7CC" becomes "A B||C", which then becomes "A B" and "C" on two lines.
                Parameters[vType] = Parameters["template"].Replace("%20", " ").Replace("%7C", "|").Replace("||", Environment.NewLine);
            }

            ZigbeeTransmit zt = new ZigbeeTransmit(Parameters["pcc"], Sender.Port, this.WorkerSendFormat);
            logger.Trace("Iniciando la transmision del formato al panel.");
            // The second argument is true for "recibo" and false for "factura". Exceptions are
            // swallowed, so the answer below still runs, and a non-empty TransmissionMessage is
            // answered as an error.
            try{
                zt.TransmitBillOrReceipt(Parameters[vType], vType != "factura");
            }
            catch(Exception){
                logger.Debug("No fue posible el envio del formato. Se deben reestablecer los codigos de los cdgs");
            }
            Sender.WebServer.AnswerToClient(zt.TransmissionMessage, (zt.TransmissionMessage != ""));
            if (zt.TransmissionMessage.IndexOf("No fue posible") != -1)
            {
                logger.Error(zt.TransmissionMessage);
            }
            else
            {
                logger.Info(zt.TransmissionMessage);
            }
        }

        private void WorkerSendFormat_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            resp.Clear();
            resp.Add("statusReceipt", "");
            resp.Add("pcc", this.Parameters["pcc"]);
            this.logger.Info(e.UserState.ToString());
        }

        /// <summary>
        /// BackgroundWorker raises this after DoWork returns by any path, so the codes are restored
        /// even after a failed download. With codes CDG5 and CDG7 it sends ";CR;2;C;CDG5;;;;CDG7;".
        /// </summary>
        private void WorkerSendFormat_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            //Restablecer codigo
            this.logger.Debug("Restableciendo codigos CDG1: {0}, CDG2: {1}", oldCdg, oldCdg2);
            Sender.WebServer.AnswerToClient(string.Format("Restableciendo codigos CDG1: {0}, CDG2: {1}", oldCdg, oldCdg2), false, null);
            ZigbeeTransmit ztr = new ZigbeeTransmit(this.Parameters["pcc"], Sender.Port);
            ztr.Transmit(";CR;2;C;" + oldCdg + ";;;;" + oldCdg2 + ";");
        }

        /// <summary>
        /// Answers "stop" only when a worker exists and has finished. Otherwise no answer is
        /// stored.
        /// </summary>
        public void GetStatus(object sender)
        {
            if (WorkerSendFormat != null)
            {
                if (!WorkerSendFormat.IsBusy)
                {
                    Sender.WebServer.AnswerToClient("stop", true);
                }
            }
        }

        /// <summary>
        /// CancelAsync only sets CancellationPending, which DoWork never reads; whether the
        /// transfer stops depends on ZigbeeTransmit, which received the worker. The reference is
        /// kept, so WorkerSendFormat stays non-null.
        /// </summary>
        public void CancelCommand(object sender)
        {
            if (WorkerSendFormat != null)
            {
                logger.Warn("Cancelando el Envio de Recibos...");
                this.WorkerSendFormat.CancelAsync();
                this.WorkerSendFormat.Dispose();
            }

        }
    }
}
