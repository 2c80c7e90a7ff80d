/*
 * Answers a web status query from the Controller's own state, without contacting any device.
 * ExecuteCommand gathers the last package time, serial port details, PCC list, CDG and assembly
 * version into a map and replies at once. GetStatus sends a bare online reply. ProcessPacakage and
 * CancelCommand do nothing, because no request is transmitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessServiceStatus : IWebCommandProcessor
    {

        private Controller Sender = new Controller();

        public delegate void CommandExecutedEventHandler(object sender, Dictionary<string, string> parameters);
        public event CommandExecutedEventHandler CommandExecutedEvent;

        private NLog.Logger logger = NLog.LogManager.GetLogger("Controller");
        public void ExecuteCommand(Controller sender, Dictionary<string, string> parameters)
        {
            // With no web server attached there is nobody to answer, so nothing happens.
            if (sender.WebServer != null)
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                Dictionary<String, String> data = new Dictionary<string, string>();
                // Formatted as 14 digits running from year down to second.
                data.Add("lastpackage", sender.lastPackageReceivedDate.ToString("yyyyMMddHHmmss"));
                data.Add("com", sender.Port.PortName);
                data.Add("isopen", sender.Port.IsOpen.ToString());
                data.Add("pcc_list", String.Join(",", sender.PccList.ToArray()));
                data.Add("usb_connected", sender.Port.IsConnected ? "Y" : "N");
                data.Add("cdg", sender.CDG);
                data.Add("version",v.ToString());
                Boolean error = false;
                // The reply is flagged as an error when the port name is under three characters,
                // such as an empty name, or when the port is closed; the collected data is sent
                // either way.
                if (sender.Port.PortName.Length < 3 || !sender.Port.IsOpen)
                {
                    error = true;
                }
                sender.WebServer.AnswerToClient("Servicio IA Concentrador en línea.", error, data);
                
            }
        }

        public void ProcessPacakage(object sender, PccPackage pcc)
        {
        }

        public void GetStatus(object sender)
        {
            // The cast throws InvalidCastException if sender is not a Controller; the stored
            // instance replaces the one created at construction.
            Sender = (Controller)sender;

            Sender.WebServer.AnswerToClient("Servicio IA Concentrador en línea.", false, new Dictionary<string, string>());
        }

        public void CancelCommand(object sender)
        {
            //There isn't need to cancel since the transmision is not sent
        }

        /// <summary>
        /// Raises CommandExecutedEvent only when it has subscribers.
        /// </summary>
        protected void OnCommandExecuted(Dictionary<String, String> parameters)
        {
            if (CommandExecutedEvent != null)
                CommandExecutedEvent(this, parameters);
        }
    }
}
