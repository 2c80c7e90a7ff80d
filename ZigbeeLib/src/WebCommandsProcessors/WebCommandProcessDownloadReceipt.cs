/*
 * Downloads a receipt or bill print format from the server and transmits it to a PCC's panel,
 * swapping the PCC's code to CDG000 during the transfer and restoring it afterwards. A plain
 * request clears oldCdg, sends ";CR;2;A;", downloads the format and stores the parameters.
 * ProcessPacakage captures the PCC's code from the reply while no worker exists. A later
 * "sendReceiptConfirm" request switches the code and starts the static WorkerSendFormat; its
 * DoWork transmits the format, ProgressChanged relays progress, and RunWorkerCompleted restores
 * the saved code. The reply to that restore reaches ProcessPacakage, which sends "finished" and
 * clears the worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using System.ComponentModel;
using System.Threading;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessDownloadReceipt : IWebCommandProcessor
    {
        /// <summary>
        /// Rebuilt on every progress event; it is only written in ProgressChanged.
        /// </summary>
        Dictionary<string, string> resp = new Dictionary<string, string>();
        private Controller Sender;
        /// <summary>
        /// Set only after a successful download. DoWork, ProgressChanged and RunWorkerCompleted
        /// read pcc, receipt_content and type from it.
        /// </summary>
        private Dictionary<string, string> Parameters;
        /// <summary>
        /// Logger in file NLog.config
        /// </summary>
        private Logger logger = LogManager.GetLogger("CmdPrgReceiptRemote");
        /// <summary>
        /// BackGround Worker para envio del Formato al Panel reportando Progreso
        /// </summary>
        public static BackgroundWorker WorkerSendFormat;
        /// <summary>
        /// The PCC's code captured from an info reply so it can be restored after transmission. An
        /// empty value means nothing to restore.
        /// </summary>
        private string oldCdg = string.Empty;
        /// <summary>
        /// Execute command web interface and executes request to get receipt
        /// </summary>
        /// <param name="sender">Controller</param>
        /// <param name="parameters">list parameters</param>
        public void ExecuteCommand(Controller sender, Dictionary<string, string> parameters)
        {
            Sender = sender;
            //validate mandatory parameters
            if (!parameters.ContainsKey("pcc") || 
                 string.IsNullOrEmpty(parameters["pcc"]))
            {
                logger.Error("No se especifico el PCC al enviarle el formato de impresión");
                Sender.WebServer.AnswerToClient("No se especifico PCC al tratar de enviar el formato de impresión", true);
                return;
            }
            // Built before branching; only the confirm and download branches use it.
            ZigbeeTransmit cmdModoPrg = new ZigbeeTransmit(parameters["pcc"], Sender.Port);

            if (parameters.ContainsKey("cancelReceipt") == true)
            {
                // Cancellation runs on its own thread, so ExecuteCommand returns without waiting
                // for it.
                Thread thread = new Thread(() => CancelCommand(sender));
                thread.Start();
            }
            else if (parameters.ContainsKey("statusReceipt") == true)
            {
                GetStatus(sender);
            }
            else if (parameters.ContainsKey("sendReceiptConfirm") == true)
            {
                #region "Lado Cliente"
                logger.Debug("Cambiando el CDG antes de enviar el formato");
                // The PCC's reply to this code change is only logged in ProcessPacakage while
                // WorkerSendFormat is still null.
                cmdModoPrg.Transmit(";CR;2;C;CDG000;;;;;");
                //Inicializar el thread para envio del Formato al Panel, con Reporte de progreso.
                if (WorkerSendFormat == null)
                {
                    // The worker lives in a static field shared by every instance. Its handlers
                    // are bound to the instance that created it, so they read that instance's
                    // Parameters and oldCdg. It is reset to null when a cycle ends, and the next
                    // confirm then builds a fresh one.
                    WorkerSendFormat = new BackgroundWorker();
                    WorkerSendFormat.WorkerReportsProgress = true;
                    WorkerSendFormat.WorkerSupportsCancellation = true;
                    WorkerSendFormat.DoWork += new DoWorkEventHandler(WorkerSendFormat_DoWork);
                    WorkerSendFormat.ProgressChanged += new ProgressChangedEventHandler(WorkerSendFormat_ProgressChanged);
                    WorkerSendFormat.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerSendFormat_RunWorkerCompleted);
                }

                // A confirm that arrives while a transfer is running only resends the CDG000
                // change; it does not start a second transfer.
                if (WorkerSendFormat.IsBusy != true)
                {
                    WorkerSendFormat.RunWorkerAsync();
                }
                #endregion
            }
            else
            {
                #region "Lado Servidor"
                // Cleared before the new info request so that a code saved in an earlier cycle is
                // not restored afterwards.
                oldCdg = string.Empty;
                cmdModoPrg.Transmit(";CR;2;A;");
                if (!Sender.MakeRequest("receipt_format", parameters, false))
                {
                    // The "type" key must exist at this point, or KeyNotFoundException is thrown.
                    // "R" selects a receipt and any other value selects a bill.
                    string billOrReceipt = parameters["type"] == "R" ? "Recibo" : "Factura";
                    logger.Error("No se pudo descargar el formato {0} de las integraciones. Revisar las bitacoras", billOrReceipt);
                    Sender.WebServer.AnswerToClient(string.Format("No se pudo descargar el formato {0} de las integraciones. Revisar las bitacoras", billOrReceipt), true);
                    return;
                }
                else
                {
                    // Decoding order matters: "%7C" becomes "|" before "||" is turned into a
                    // newline. For example, "A%20B%7C%7CC" becomes "A B", a newline, then "C". Add
                    // throws if the client already sent a receipt_content key, and it also changes
                    // the caller's dictionary.
                    parameters.Add("receipt_content",
                                    Sender.Response.Replace("%20", " ").Replace("%7C", "|")
                                    .Replace("||", Environment.NewLine));

                    Sender.WebServer.AnswerToClient("Recibo descargado", false, parameters);
                    logger.Trace("Formato de Impresion descargado, se enviará al {0}", parameters["pcc"]);
                    // Kept for the worker handlers, which run after this method returns.
                    Parameters = parameters;
                }
                #endregion
            }
        }

        /// <summary>
        /// Process response packages from the pccs connected
        /// </summary>
        /// <param name="sender">PccPackage</param>
        /// <param name="pcc">package</param>
        public void ProcessPacakage(object sender, PccPackage pcc)
        {
            // The three checks below are tried in order. The first two return early. Whether
            // WorkerSendFormat exists decides between capturing a code and completing a restore.
            string frame = pcc.FrameToString();
            string[] parts = frame.Split(';');
            // Sender must already be set by ExecuteCommand, or this throws NullReferenceException.
            ZigbeeTransmit ZigbeeInterface = new ZigbeeTransmit(pcc.Pcc, Sender.Port);
            //Guardar el codigo CDG enviado por el PCC antes de enviar el formato.
            if (frame.IndexOf("CR;2;A") > 0 &&
                frame.IndexOf(";CDG") > 0 &&
                WorkerSendFormat == null &&
                parts.Length > 12 &&
                parts[12] != "CDG000")
            {
                // The code is saved only while no worker exists, so codes reported during a
                // transfer do not overwrite it. The frame must also contain ";CDG".
                oldCdg = parts[12];
                logger.Info("Guardando el codigo de cdg: {0} para reestablecerlo cuando finalice el envío.", oldCdg);
                return;
            }
            if (frame.IndexOf("CR;2;A") > 0 &&
                parts.Length > 12 &&
                parts[12] == "CDG000" &&
                WorkerSendFormat == null)
            {
                logger.Info("Se ha Cambiado el codigo del cdg a CDG000");
                return;
            }
            // After a transfer, a code at index 12 equal to the saved one confirms the restore.
            // With oldCdg empty, this matches only an empty field 12.
            if (frame.IndexOf("CR;2;A") > 0 &&
                WorkerSendFormat != null &&
                parts.Length > 12 &&
                parts[12] == oldCdg)
            {
                logger.Debug("Se restableció el CDG a " + oldCdg);
                Dictionary<string, string> response = new Dictionary<string, string>();
                response.Add("finished", "1");
                Sender.WebServer.AnswerToClient(ZigbeeInterface.TransmissionMessage, false, response);
                // Clearing the static worker ends the cycle so that the next confirm creates a new
                // worker.
                WorkerSendFormat = null;
            }
        }
        
        /// <summary>
        /// Evento que inicia el envio del Formato al Panel
        /// </summary>
        private void WorkerSendFormat_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Without a prior download, nothing is transmitted and DoWork sends no answer.
                if (Parameters != null)
                {
                    ZigbeeTransmit ZigbeeInterface = new ZigbeeTransmit(Parameters["pcc"], Sender.Port, WorkerSendFormat);
                    logger.Trace("Iniciando la transmision del formato al panel.");
                    ZigbeeInterface.TransmitBillOrReceipt(Parameters["receipt_content"], Parameters["type"] == "R");
                    // The error flag is set for any non-empty message, even one that is logged
                    // below only as Info.
                    Sender.WebServer.AnswerToClient(ZigbeeInterface.TransmissionMessage, ZigbeeInterface.TransmissionMessage != "");

                    if (ZigbeeInterface.TransmissionMessage.IndexOf("No fue posible") != -1)
                    {
                        logger.Error(ZigbeeInterface.TransmissionMessage);
                    }
                    else
                    {
                        logger.Info(ZigbeeInterface.TransmissionMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are caught here, so RunWorkerCompleted still runs and tries to
                // restore the code.
                logger.Error("Error transmitiendo Formato de Impresion. Revisar las bitácoras");
                logger.Trace(ex.Message);
                Sender.WebServer.AnswerToClient("Error transmitiendo Formato de Impresion. Revisar las bitácoras", true);

            }
        }

        /// <summary>
        /// Evento que captura el progreso del envio del Formato al Panel
        /// </summary>
        private void WorkerSendFormat_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            resp = new Dictionary<string, string>();
            resp.Add("statusReceipt", "");
            resp.Add("pcc", Parameters["pcc"]);
            // e.UserState must be non-null, or ToString throws.
            Sender.WebServer.AnswerToClient(e.UserState.ToString(), false, resp);
        }

        /// <summary>
        /// Evento que sucede cuando ha finalizado de enviar el Formato al Panel
        /// </summary>
        private void WorkerSendFormat_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // Restores only a real saved code. Completion is then signalled by ProcessPacakage
                // when the PCC echoes that code back. Otherwise the cycle finishes right here.
                if (oldCdg != "CDG000" && oldCdg != String.Empty)
                {
                    logger.Debug("Restableciendo el CDG a " + oldCdg);
                    ZigbeeTransmit ZigbeeInterface = new ZigbeeTransmit(Parameters["pcc"], Sender.Port);
                    ZigbeeInterface.Transmit(";CR;2;C;" + oldCdg + ";;;;;");
                }
                else
                {
                    logger.Info("No se reestablece el CDG porque el codigo guardado no es valido: {0}", oldCdg);
                    //Sin CDG que restablecer el envio termina aqui
                    Dictionary<string, string> response = new Dictionary<string, string>();
                    response.Add("finished", "1");
                    Sender.WebServer.AnswerToClient("No se reestablece el CDG porque el codigo guardado no es valido: " + oldCdg, false, response);
                    WorkerSendFormat = null;
                }
            }
            catch (NullReferenceException ex)
            {
                // Only NullReferenceException is caught, for example when Parameters is still null
                // but oldCdg is set. Other exceptions are not handled here.
                logger.Error("Error descargando formato de recibo desde el servidor");
                logger.Trace(ex.Message);

            }
        }
        public void GetStatus(object sender)
        {
            // Answers "stop" only when a worker exists and is idle. While the worker is busy or
            // null, no answer is sent.
            if (WorkerSendFormat != null && !WorkerSendFormat.IsBusy)
            {
                Sender.WebServer.AnswerToClient("stop", true);
            }
        }
        public void CancelCommand(object sender)
        {
            // The static field is copied first because other threads can set it to null between
            // the check and its use.
            BackgroundWorker worker = WorkerSendFormat;
            if (worker != null)
            {
                logger.Warn("Cancelando el Envio de Recibos...");
                // CancelAsync only raises CancellationPending, and the transfer stops only if that
                // flag is checked while it runs. The field is not cleared here.
                worker.CancelAsync();
                worker.Dispose();
                Sender.WebServer.AnswerToClient("El Envio de Formato Cancelado...", true);
            }
        }
    }
}
