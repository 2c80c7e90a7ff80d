/*
 * Three web command handlers for a Controller: one authenticates a user, and the other two send a
 * command frame to the panel named by pcc and then wait for its reply. Login answers the web
 * client inside ExecuteCommand. The other two only transmit there and answer later, when
 * ProcessPacakage receives a matching frame. ExecuteCommand stores the controller in Sender and
 * ProcessPacakage uses it, so ExecuteCommand must run first on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessLogin : IWebCommandProcessor
    {
        private Controller Sender;
        private NLog.Logger logger = NLog.LogManager.GetLogger("CmdLogin");
        public void ExecuteCommand(Controller sender, Dictionary<string, string> parameters)
        {
            try
            {
                // This is assigned first so that the catch block below can reply through the same
                // controller.
                this.Sender = sender;

                // Validar parámetros requeridos
                string sErrores = string.Empty;
                if (!parameters.ContainsKey("username"))
                {
                    sErrores = "No se especificó nombre de usuario. ";
                }

                if (!parameters.ContainsKey("password"))
                {
                    sErrores += "No se especificó contraseña. ";
                }

                if (sErrores.Length > 0)
                {
                    Sender.WebServer.AnswerToClient(sErrores, true);
                    logger.Error(sErrores);
                    return;
                }

                // Validar usuario y contraseña
                if (!Sender.MakeRequest("auth_user", parameters, false))
                {
                    Sender.WebServer.AnswerToClient(string.Format("Usuario o contraseña incorrectos al tratar de autenticar el usuario {0}", parameters["username"]), true);
                    logger.Error("Usuario o contraseña incorrectos al tratar de autenticar el usuario {0}", parameters["username"]);
                    return;
                }

                // Sender.Response is read as ';'-separated tokens, each a two-character code
                // followed by its value.
                string[] sData = Sender.Response.Split(';');
                foreach (string token in sData)
                {                    
                    // A token shorter than two characters, such as an empty one after a trailing
                    // ';', throws here, and the catch block reports it as an error. Code 3D is
                    // stored as role_id, 3E as role_alias, and any other code under its own two
                    // characters; for example, "3D7" adds role_id = "7".
                    switch (token.Substring(0, 2))
                    {
                        case "3D":
                            // Add throws if the key is already present, including a key sent by
                            // the client, and that case also ends in the catch block.
                            parameters.Add("role_id", token.Substring(2));
                            break;
                        case "3E":
                            parameters.Add("role_alias", token.Substring(2));
                            break;
                        default:
                            parameters.Add(token.Substring(0, 2), token.Substring(2));
                            break;
                    }
                }

                logger.Info("Se autentico exitosamente el usuario " + parameters["username"]);
                // The caller's parameters dictionary, now holding the reply fields as well, is
                // returned to the client with the success message.
                Sender.WebServer.AnswerToClient("Se autentico exitosamente el usuario " + parameters["username"], false, parameters);
           }
            catch (Exception ex)
            {
                logger.Error("Error intentando autenticar usuario: {0}", ex.Message);
                Sender.WebServer.AnswerToClient("Error intentando autenticar usuario: " + ex.Message, true);
            }
        }
        
        /// <summary>
        /// Left empty because login replies within ExecuteCommand.
        /// </summary>
        public void ProcessPacakage(object sender, PccPackage pcc)
        {
        }

        public void GetStatus(object sender)
        {
        }

        public void CancelCommand(object sender)
        {
        }
    }

    class WebCommandProcessDelLastSale : IWebCommandProcessor
    {
        private NLog.Logger logger = NLog.LogManager.GetLogger("CmdDelLastSale");
        private Controller Sender;
        public void ExecuteCommand(Controller sender, Dictionary<string, string> parameters)
        {
            Sender = sender;
            // Without pcc nothing is sent, and the client gets no answer.
            if (parameters.ContainsKey("pcc"))
            {
                ZigbeeTransmit oZigbeeTransmit = new ZigbeeTransmit(parameters["pcc"], sender.Port);
                oZigbeeTransmit.Transmit(";CR;2;X;");
            }
        }

        public void ProcessPacakage(object sender, PccPackage pcc)
        {
            string sCmd = pcc.FrameToString();
            // The test needs "CR;" after the first character, so a frame that starts with it is
            // ignored, as is a frame without it.
            if (sCmd.IndexOf("CR;") > 0)
            {
                //Se recibio ACK de comando
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                string[] sPart = sCmd.Split(';');
                if (sPart.Length > 2)
                {
                    // For the reply text "12;CR;ACK;" the parts are "12", "CR", "ACK" and "", and
                    // the command succeeds; when CR; is present but the second or third part
                    // differs, the client is told it failed.
                    if (sPart[1] == "CR" && sPart[2] == "ACK")
                    {
                        parameters.Add("pcc", pcc.Pcc);
                        Sender.WebServer.AnswerToClient("Comando DelLastSale Procesado", false, parameters);
                        logger.Trace("Se recibio Respuesta: {0} al comando DelLastSale", sCmd);
                    }
                    else 
                    {
                       Sender.WebServer.AnswerToClient("Comando DelLastSale no pudo ser Procesado", true, null); 
                    }
                }
            }
        }

        public void GetStatus(object sender)
        {
        }

        public void CancelCommand(object sender)
        {
        }
    }

    class WebCommandProcessChangeBill : IWebCommandProcessor
    {
        private NLog.Logger logger = NLog.LogManager.GetLogger("CmdChangeBill");
        private Controller Sender;
        public void ExecuteCommand(Controller sender, Dictionary<string, string> parameters)
        {
            Sender = sender;
            // Both pcc and bill are required, otherwise nothing is sent and no answer is given.
            // The bill value goes into the frame unchanged.
            if (parameters.ContainsKey("pcc") && parameters.ContainsKey("bill"))
            {
                ZigbeeTransmit oZigbeeTransmit = new ZigbeeTransmit(parameters["pcc"], sender.Port);
                oZigbeeTransmit.Transmit(string.Format(";CR;2;I;{0};", parameters["bill"]));
            }
        }

        public void ProcessPacakage(object sender, PccPackage pcc)
        {
            string sCmd = pcc.FrameToString();
            // A reply that contains "CR;2;K;" after its first character counts as acceptance.
            if (sCmd.IndexOf("CR;2;K;") > 0)
            {
                //Se recibio ACK de comando
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("pcc", pcc.Pcc);
                Sender.WebServer.AnswerToClient("Comando ChangeBill Procesado", false, parameters);
                logger.Trace("Se recibio Respuesta: {0} al comando ChangeBill", sCmd);
            }

            // This is checked apart from the acceptance test above and matches anywhere in the
            // frame, including its start.
            if (sCmd.IndexOf(";CR;NACK") >= 0)
            {
                //Se recibio NACK de comando
                Sender.WebServer.AnswerToClient("El Numero de factura no corresponde al Rango de la numeracion.",true,null);
                logger.Trace("El Numero de factura no corresponde al Rango de la numeracion. El panel Respondió: {0}", sCmd);
            }
        }

        public void GetStatus(object sender)
        {
        }

        public void CancelCommand(object sender)
        {
        }
    }
}
