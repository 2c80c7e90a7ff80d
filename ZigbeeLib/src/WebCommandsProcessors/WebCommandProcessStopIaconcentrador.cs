/*
 * Shuts down the whole process on a remote command. ExecuteCommand stores a notice as the web
 * answer, waits one second and calls Environment.Exit(0). The other interface members do nothing.
 */
using System;
using System.Collections.Generic;
using NLog;
using Newtonsoft.Json;
using System.Threading;

using ZigbeeLib.PackagesTypes;

namespace ZigbeeLib.WebCommandsProcessors
{
    class WebCommandProcessStopIaconcentrador : IWebCommandProcessor
    {
        private Logger logger = LogManager.GetLogger("CmdStopIA");

        public void ExecuteCommand(Controller sender, Dictionary<string, string> parameters)
        {
            logger.Warn("Apagando aplicacion por peticion de comando remoto");

            sender.WebServer.AnswerToClient("Apagando aplicacion por peticion de comando remoto");
            // Environment.Exit ends all threads, so the stored notice can reach the client only
            // during this pause.
            Thread.Sleep(1000);
            Environment.Exit(0);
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
