/*
 * Startup reads ia_hubconsole.ini, builds the integrations, the port, the table of web command
 * processors, the web server and an optional node client, and wires their events to this class. A
 * command request from the web or the node is looked up by its "command" value, and a request
 * carrying a pcc makes its processor the one that receives that pcc's later frames. Each frame
 * from the port updates PccList and lastPackageReceivedDate and goes to the active processor if
 * its pcc matches. Unless the frame is ACK or NACK, it is then queued on integrationRound, so
 * integrations see frames one at a time in arrival order. Locking on integrations serializes frame
 * rounds with MakeRequest, while locking on processors guards activePcc, activeCommand and
 * integrationRound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Nini.Config;
using NLog;
using ZigbeeLib.WebCommandsProcessors;

namespace ZigbeeLib
{
    /// <summary>
    /// Une el puerto del CDG, las integraciones, el servidor web de comandos y el servidor de comandos (node).
    /// </summary>
    public class Controller
    {
        private Logger logger = LogManager.GetLogger("Controller");

        /// <summary>
        /// Replaced by a sorted copy in StartIntegrations, before any lock on it is taken. It is
        /// also the lock object that serializes integration work.
        /// </summary>
        private List<IIntegration> integrations = new List<IIntegration>();
        /// <summary>
        /// Keyed by the exact, case-sensitive value of the "command" parameter. The dictionary
        /// object also serves as the lock for the active command and the integration round.
        /// </summary>
        private Dictionary<string, IWebCommandProcessor> processors;

        /// <summary>
        /// Comando web que recibe las tramas del pcc que lo pidio
        /// </summary>
        private IWebCommandProcessor activeCommand;
        /// <summary>
        /// Only one pcc can be active at a time: a later command with a pcc replaces both this and
        /// activeCommand.
        /// </summary>
        private string activePcc;

        /// <summary>
        /// Ronda de las integraciones para la ultima trama: cada trama espera la ronda de la anterior
        /// </summary>
        private Task integrationRound = Task.CompletedTask;

        private string portName;
        private bool isSerial;

        public ZigbeeSerialPort Port { get; private set; }
        public WebServer WebServer { get; private set; }
        public string Response { get; private set; }
        /// <summary>
        /// Set on every frame received, including ACK and NACK frames.
        /// </summary>
        public DateTime lastPackageReceivedDate;
        public List<string> PccList { get; } = new List<string>();
        public string CDG { get; private set; }
        public string Smtp { get; private set; }
        public string SmtpUser { get; private set; }
        public string SmtpPassword { get; private set; }

        public void Startup()
        {
            // The file is looked up next to the application, not in the working directory, and it
            // needs a [Hub] section.
            ConfigSourceBase config = new IniConfigSource(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ia_hubconsole.ini"));
            IConfig hub = config.Configs["Hub"];
            portName = hub.GetString("Port", "");
            isSerial = hub.GetBoolean("Serial", true);
            CDG = hub.GetString("CDG", "");
            Smtp = hub.GetString("Smtp", "localhost");
            SmtpUser = hub.GetString("SmtpUser", "");
            SmtpPassword = hub.GetString("SmtpPassword", "");
            int webPort = hub.GetInt("WebPort", 50505);

            // Integrations exist before the port is opened and its events are wired, so the first
            // frame already has integrations to go to.
            StartIntegrations(config);

            Port = ZigbeeSerialPort.factory();
            Port.Trace = hub.GetBoolean("Trace", false);
            Port.PccPackageReceivedEvent += PccPackageReceived;
            Port.UsbPortChangeStatusEvent += UsbPortChangeStatus;
            // OpenPort only logs a failure, so Startup carries on without a port.
            // UsbPortChangeStatus tries to open it again when the device reconnects.
            OpenPort();

            processors = new Dictionary<string, IWebCommandProcessor>
            {
                { "login", new WebCommandProcessLogin() },
                { "del_last_sale", new WebCommandProcessDelLastSale() },
                { "change_bill", new WebCommandProcessChangeBill() },
                { "change_date", new WebCommandProcessChangeDate() },
                { "change_mark", new WebCommandProcessChangeMark() },
                { "change_price", new WebCommandProcessChangePrice() },
                { "change_receipt", new WebCommandProcessChangeReceipt() },
                { "close", new WebCommandProcessClose() },
                { "del_last_close", new WebCommandProcessDelLastClose() },
                { "display_price", new WebCommandProcessDisplayPrice() },
                { "download_receipt", new WebCommandProcessDownloadReceipt() },
                { "get_price", new WebCommandProcessGetPrice() },
                { "info2", new WebCommandProcessInfo2() },
                { "manual", new WebCommandProcessManual() },
                { "open", new WebCommandProcessOpen() },
                { "port_command", new WebCommandProcessPortCommand() },
                { "print", new WebCommandProcessPrint() },
                { "print_receipt", new WebCommandProcessPrintReceipt() },
                { "program_receipt", new WebCommandProcessProgramReceipt() },
                { "resend_closes", new WebCommandProcessResendCloses() },
                { "resend_sales", new WebCommandProcessResendSales() },
                { "restart", new WebCommandProcessRestart() },
                { "server_time", new WebCommandProcessServerTime() },
                { "service_status", new WebCommandProcessServiceStatus() },
                { "set_cdg", new WebCommandProcessSetCdg() },
                { "set_config", new WebCommandProcessSetConfig() },
                { "status", new WebCommandProcessStatus() },
                { "stop_iaconcentrador", new WebCommandProcessStopIaconcentrador() },
                { "upload_logs", new WebCommandProcessUploadLogs() },
            };
            WebServer = new WebServer(webPort, hub.GetString("WebHost", "127.0.0.1"));
            WebServer.CommandRequestReceivedEvent += CommandRequestReceived;

            // The node client is wired even when its Startup throws. Because it subscribes after
            // PccPackageReceived, it gets every frame, ACK and NACK included, after this class's
            // handler.
            if (hub.Contains("Node"))
            {
                NodeClient node = new NodeClient { Url = hub.GetString("Node") };
                try
                {
                    node.Startup();
                }
                catch (Exception e)
                {
                    logger.Error("No se pudo conectar al servidor de comandos {0}: {1}", node.Url, e.Message);
                }
                Port.PccPackageReceivedEvent += node.ProcessPackage;
                node.CommandRequestReceivedEvent += CommandRequestReceived;
            }
            logger.Info("IA Concentrador iniciado. Puerto {0}, servidor web en el puerto {1}", portName, webPort);
        }

        /// <summary>
        /// Crea las integraciones de la seccion [Integrations] (nombre = tipo) y las conecta entre si
        /// </summary>
        private void StartIntegrations(ConfigSourceBase config)
        {
            IConfig section = config.Configs["Integrations"];
            // With no [Integrations] section the list stays empty, and frame rounds and
            // MakeRequest do nothing.
            if (section == null)
                return;
            foreach (string key in section.GetKeys())
            {
                // Type.GetType with true throws when the type name cannot be loaded, which aborts
                // Startup. The type needs a public parameterless constructor.
                IIntegration integration = (IIntegration)Activator.CreateInstance(Type.GetType(section.GetString(key), true));
                // Name is set by reflection, so each integration type needs a public Name property
                // with a setter.
                integration.GetType().GetProperty("Name").SetValue(integration, key);
                integration.Settings(config);
                integrations.Add(integration);
            }
            // OrderBy is stable. For example, keys A, B and C, where only B has IsFirst, end up as
            // B, A, C.
            integrations = integrations.OrderBy(i => i.IsFirst ? 0 : 1).ToList();
            foreach (IIntegration integration in integrations)
            {
                integration.Startup();
                // Each integration's answers go to every other integration but not to itself, so
                // three integrations make six subscriptions.
                foreach (IIntegration other in integrations.Where(i => i != integration))
                    integration.AnswerReceviedByIntegrationEvent += other.ProcessAnswerFromAnotherIntegration;
                logger.Info("Integracion {0} iniciada", integration.Name);
            }
        }

        private void OpenPort()
        {
            try
            {
                Port.OpenZigbee(portName, isSerial);
            }
            catch (Exception e)
            {
                logger.Error("Problema al abrir el puerto {0}: {1}", portName, e.Message);
            }
        }

        private void UsbPortChangeStatus(object sender)
        {
            if (Port.IsConnected)
                OpenPort();
            else
                logger.Warn("Se desconecto el CDG del puerto USB");
        }

        private void CommandRequestReceived(object sender, Dictionary<string, string> parameters)
        {
            IWebCommandProcessor processor;
            if (!processors.TryGetValue(parameters["command"], out processor))
            {
                WebServer.AnswerToClient("Comando desconocido: " + parameters["command"], true);
                return;
            }
            // A command without a pcc leaves the previous active command and pcc in place.
            if (parameters.ContainsKey("pcc"))
            {
                lock (processors)
                {
                    activePcc = parameters["pcc"];
                    activeCommand = processor;
                }
            }
            try
            {
                // The processor runs on the caller's thread, and any exception it throws is sent
                // to the client as an error answer.
                processor.ExecuteCommand(this, parameters);
            }
            catch (Exception e)
            {
                logger.Error("Error al ejecutar el comando {0}: {1}", parameters["command"], e.Message);
                WebServer.AnswerToClient(e.Message, true);
            }
        }

        private void PccPackageReceived(object sender, PccPackage pcc)
        {
            lastPackageReceivedDate = DateTime.Now;
            if (!PccList.Contains(pcc.Pcc))
                PccList.Add(pcc.Pcc);

            IWebCommandProcessor command;
            // The processor is read under the lock but called outside it, so a slow processor does
            // not block a new command from taking over.
            lock (processors)
                command = pcc.Pcc == activePcc ? activeCommand : null;
            if (command != null)
            {
                try
                {
                    command.ProcessPacakage(this, pcc);
                }
                catch (Exception e)
                {
                    logger.Error("Error al procesar la respuesta de {0}: {1}", pcc.Pcc, e.Message);
                }
            }

            // ACK and NACK frames only answer commands; integrations never see them.
            if (pcc.ACK || pcc.NACK)
                return;
            string name = pcc.Pcc;
            string frame = pcc.FrameToString();
            string type = pcc.PackageType;
            // Each round runs only after the previous one has finished, whatever its outcome, so
            // integrations handle frames in the order they arrived.
            lock (processors)
                integrationRound = integrationRound.ContinueWith(round => ProcessWithIntegrations(name, frame, type));
        }

        /// <summary>
        /// Pasa la trama a las integraciones en orden; responde al panel la primera final, o si no la ultima
        /// </summary>
        private void ProcessWithIntegrations(string pcc, string frame, string type)
        {
            // Shares its lock with MakeRequest, so a frame round and a request never interleave.
            lock (integrations)
            {
                IIntegration answering = null;
                foreach (IIntegration integration in integrations)
                {
                    try
                    {
                        integration.ProcessPackage(pcc, frame, type);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error en {0} al procesar la trama {1}{2}: {3}", integration.Name, pcc, frame, e.Message);
                        // An exception ends the round: later integrations do not see the frame and
                        // the panel gets no reply.
                        return;
                    }
                    answering = integration;
                    // For example, with A, B and C where only B is final, C is skipped and B
                    // answers. If none is final, the last one answers.
                    if (integration.IsFinal)
                        break;
                }
                if (answering == null || answering.IgnoreAnswer || string.IsNullOrEmpty(answering.Response))
                    return;
                // The reply is transmitted while the lock is still held, so the next round waits
                // for it.
                new ZigbeeTransmit(pcc, Port).Transmit(answering.Response);
            }
        }

        /// <summary>
        /// Hace una peticion a las integraciones en orden. Con allIntegrations en false se detiene en la primera que responda
        /// </summary>
        public bool MakeRequest(string request_type, Dictionary<string, string> parameters, bool allIntegrations)
        {
            // Response ends up as the last integration tried's Response or exception message. For
            // example, if A succeeds and B fails with allIntegrations true, the method returns
            // true but Response comes from B.
            bool done = false;
            lock (integrations)
            {
                foreach (IIntegration integration in integrations)
                {
                    bool result;
                    try
                    {
                        result = integration.MakeRequest(request_type, parameters);
                        Response = integration.Response;
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error en {0} al hacer la peticion {1}: {2}", integration.Name, request_type, e.Message);
                        Response = e.Message;
                        result = false;
                    }
                    done = done || result;
                    if (result && !allIntegrations)
                        break;
                }
            }
            return done;
        }
    }
}
