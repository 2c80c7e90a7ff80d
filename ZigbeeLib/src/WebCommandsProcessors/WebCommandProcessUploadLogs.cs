/*
 * Compresses the logs folder under the application base directory, mails the archive with the
 * controller's SMTP settings, deletes it and answers the web client. ExecuteCommand starts
 * UploadLogs on a new thread. UploadLogs builds the mail subject from the PCC list, then calls
 * ZipFile and SendMail, and stops at the first failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using System.Net.Mail;
using Ionic.Zip;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessUploadLogs : IWebCommandProcessor
    {
        private Controller Sender;

        /// <summary>
        /// Logger esta en el archivo de configuracion NLog.config
        /// </summary>
        private Logger logger = LogManager.GetLogger("CmdUploadLogs");

        /// <summary>
        /// Execute command web interface, compress the logs and send them by mail
        /// </summary>
        /// <param name="sender">Controller</param>
        /// <param name="parameters">list parameters</param>
        public void ExecuteCommand(Controller sender, Dictionary<string, string> parameters)
        {
            // Sender is set before the thread starts. The thread reads Sender.PccList only when it
            // runs.
            Sender = sender;
            System.Threading.Thread thread = new System.Threading.Thread(() =>
            {
                UploadLogs(Sender.PccList);
            });
            thread.Start();
            
         }


        /// <summary>
        /// process packages from the pccs
        /// </summary>
        /// <param name="sender">package recived</param>
        /// <param name="pcc">package</param>
        public void ProcessPacakage(object sender, PccPackage pcc)
        {
        }

        private string ZipFile()
        {
            try
            {
                // The name carries the current time to the second, in the form
                // "logs-yyyy-MM-dd-HHmmss.zip".
                string filezip = "logs" + DateTime.Now.ToString("-yyyy-MM-dd-HHmmss") + ".zip";
                using (ZipFile zip = new ZipFile())
                {

                    zip.AddDirectory(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "logs"));
                    zip.Save(System.AppDomain.CurrentDomain.BaseDirectory + filezip);
                }

                return System.AppDomain.CurrentDomain.BaseDirectory + filezip;
            }
            catch (Exception ex)
            {
                logger.Warn("No fue posible comprimir las bitácoras. Por favor intente nuevamente");
                Sender.WebServer.AnswerToClient("No fue posible comprimir las bitácoras. Por favor intente nuevamente", true);
                // Null tells UploadLogs to stop; the client has already been answered here.
                return null;
            }
        }

        private bool SendMail(string From, string To, string Message, string Subject, string PathAttachments = null)
        {
            // Stripping the base directory leaves only the zip file name as the attachment name. A
            // null path throws here, but UploadLogs never passes null.
            string fileToAttach = PathAttachments.Replace(AppDomain.CurrentDomain.BaseDirectory, "");
            // The stream is opened before the try so that both the success path and the catch can
            // close it and delete the file.
            System.IO.FileStream fileStream = new System.IO.FileStream(PathAttachments, System.IO.FileMode.OpenOrCreate);
            SmtpClient mySmtpClient = new SmtpClient();
            try
            {
                MailMessage myMail = new MailMessage(From, To, Subject, Message);
                myMail.IsBodyHtml = false;

                myMail.Attachments.Add(new Attachment(fileStream, fileToAttach));

                // Port 587 combined with EnableSsl.
                mySmtpClient.Port = 587;

                // set smtp-client with basicAuthentication
                mySmtpClient.EnableSsl = true;
                mySmtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                mySmtpClient.UseDefaultCredentials = false;
                mySmtpClient.Credentials = new System.Net.NetworkCredential(Sender.SmtpUser, Sender.SmtpPassword);

                mySmtpClient.Host = Sender.Smtp;

                // send mail
                mySmtpClient.Send(myMail);
                System.Threading.Thread.Sleep(2000);
                mySmtpClient.Dispose();
                fileStream.Flush();
                fileStream.Close();
                fileStream.Dispose();
                // The archive is deleted after sending, and the catch deletes it too, so no zip
                // file is left behind either way.
                System.IO.File.Delete(PathAttachments);
            }
            catch (Exception ex)
            {
                logger.Error("No fue posible enviar el correo con las bitácoras");
                logger.Trace(ex.Message);
                mySmtpClient.Dispose();
                fileStream.Flush();
                fileStream.Close();
                fileStream.Dispose();
                System.IO.File.Delete(PathAttachments);

                // UploadLogs also answers with its own error when this returns false, so a failed
                // send gives the client two error answers.
                Sender.WebServer.AnswerToClient("No fue posible enviar el correo con las bitácoras", true);
                return false;
            }
            return true;
        }

        public bool UploadLogs(List<string> PccList)
        {
            string pccs = string.Empty;
            // Ids are joined with a trailing dash, for example ["1","2"] gives "1-2-". An empty
            // list gives "PCCs Sin Confirmar".
            if(PccList.Count != 0){
            for (int i = 0; i < PccList.Count; i++ )
            {
                pccs = pccs + PccList[i] + "-";
            }
            }
            else
            {
                pccs = "PCCs Sin Confirmar";
            }
            
            string fileToAttach = this.ZipFile();
            if (fileToAttach == null)
            {
                return false;
            }
            // The parameter order is From, To, Message, Subject, so the fixed text here is the
            // body and the string with the PCC list and time is the subject, for example
            // "...Paneles: 1-2-- yyyy-MM-dd-HHmmss".
            if (SendMail("soporte1@soporte.example", "soporte@soporte.example", "Backup de Bitácoras generadas por el Concentrador", "Backup de Bitácoras de los Paneles: " + pccs +
        DateTime.Now.ToString("- yyyy-MM-dd-HHmmss"), fileToAttach))

            {
                logger.Info("Bitácoras enviadas");
                Sender.WebServer.AnswerToClient("Bitácoras envidas", false);
            }
            else
            {
                logger.Warn("Error de red al envíar las bitácoras. Examinar bitácoras");
                Sender.WebServer.AnswerToClient("Error de red al envíar las bitácoras. Examinar bitácoras", true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// These are no-ops because the upload runs on its own thread with nothing tracked to
        /// report or cancel.
        /// </summary>
        public void GetStatus(object sender)
        {
        }
        public void CancelCommand(object sender)
        {
        }
    }
}
