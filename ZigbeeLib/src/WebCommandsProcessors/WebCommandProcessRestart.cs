/*
 * Sends the restart command ";CR;2;0;" to the PCC named in the "pcc" parameter and relays that
 * PCC's acknowledgement to the web client. ExecuteCommand stores the controller in Sender, and
 * ProcessPacakage answers through it, so a reply handled before any ExecuteCommand call throws
 * NullReferenceException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessRestart : IWebCommandProcessor
    {
        private Controller Sender;
        
        /// <summary>
        /// Logger And its file configuration is NLog.config
        /// </summary>
        private Logger logger = LogManager.GetLogger("CmdRestart");

        /// <summary>
        /// Execute command web interface and make the Restart command to the pcc reciver
        /// </summary>
        /// <param name="sender">controller</param>
        /// <param name="parameters">list parameters</param>
        public void ExecuteCommand(Controller sender, Dictionary<string, string> parameters)
        {
            Sender = sender;
            // Without a "pcc" key nothing is sent and the client gets no answer.
            if (parameters.ContainsKey("pcc"))
            {
                ZigbeeTransmit cmdModoPrg = new ZigbeeTransmit(parameters["pcc"], sender.Port);
                cmdModoPrg.Transmit(";CR;2;0;");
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
            // A "CR;" at index 0 is rejected by "> 0"; frames without "CR;" are ignored.
            if (frame.IndexOf("CR;") > 0)
            {
                Dictionary<string, string> resp_copy = new Dictionary<string, string>();
                string[] partes = frame.Split(';');
                // Frames with fewer than three parts get no answer.
                if (partes.Length > 2)
                {
                    // Success requires "CR" at index 1 and "ACK" at index 2. Any other qualifying
                    // frame is reported as a failure, without a pcc key.
                    if (partes[1] == "CR" && partes[2] == "ACK")
                    {
                        resp_copy.Add("pcc", pcc.Pcc);
                        Sender.WebServer.AnswerToClient("Comando Restart Procesado", false, resp_copy);
                        logger.Trace("Se recibio Respuesta: {0} al comando Restart", frame);
                    }
                    else
                    {
                        Sender.WebServer.AnswerToClient("Comando Restart no pudo ser Procesado", true);
                    }
                }
            }
        }
        /// <summary>
        /// These are no-ops because the restart keeps no state to poll or cancel.
        /// </summary>
        public void GetStatus(object sender)
        {
        }
        public void CancelCommand(object sender)
        {
        }
    }
}
