/*
 * Enables or disables the Zigbee COM port on a web request and tells the web client the outcome. A
 * request without status, or with a status other than enable or disable, does nothing and gets no
 * answer.
 */
using System;
using System.Collections.Generic;
using NLog;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessPortCommand : IWebCommandProcessor
    {
        Controller Sender;
        Logger logger = LogManager.GetLogger("CmdPortCommand");

        public void ExecuteCommand(Controller sender, Dictionary<String,String> parameters)
        {
            Sender = sender;
            // Sender is stored before the status check, so it is set even when nothing else runs.
            if (!parameters.ContainsKey("status"))
            {
                logger.Debug("No se ejecutara el comando port_command");
                return;
            }
            if (parameters["status"] == "disable")
            {
                // The serial port is closed before the device is disabled; the enable branch does
                // not reopen it.
                Sender.Port.Close();
                // In both branches, a true result from EnableDisableZigbeePort is reported as
                // failure and false as success.
                if (ZigbeeSerialPort.EnableDisableZigbeePort("disable"))
                {
                    logger.Error("No se pudo deshabilitar el puerto COM");
                    Sender.WebServer.AnswerToClient("No se pudo deshabilitar el puerto COM", true);
                }
                else
                {
                    logger.Error("Puerto COM deshabilitado");
                    Sender.WebServer.AnswerToClient("Puerto COM deshabilitado", false);
                }
            }
            else if (parameters["status"] == "enable")
            {
                if (ZigbeeSerialPort.EnableDisableZigbeePort("enable"))
                {
                    logger.Error("No se pudo habilitar el puerto COM");
                    Sender.WebServer.AnswerToClient("No se pudo habilitar el puerto COM", true);
                }
                else
                {
                    logger.Error("Puerto COM habilitado");
                    Sender.WebServer.AnswerToClient("Puerto COM habilitado", false);
                }
            }
        }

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
}
