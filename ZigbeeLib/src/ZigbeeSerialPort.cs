using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.IO.Ports;
using ZigbeeLib.Exceptions;
using Microsoft.Win32;
using System.Text.RegularExpressions;

using System.Diagnostics;

using SimpleIO;
using System.Threading;

using NLog;


namespace ZigbeeLib
{
    /// <summary>
    /// Se gestiona esta clase como un SINGLETON, cuya instancia es por precesión.
    /// </summary>
    public class ZigbeeSerialPort : SerialPort
    {
        /// <summary>
        /// Single shared instance, created on the first call to factory and reused afterwards.
        /// </summary>
        private static ZigbeeSerialPort serialPort;
        private ZigbeeProtocol _zigbee_protocol = new ZigbeeProtocol();

        public uint VENDOR_ID = 0x04D8;
        public uint PRODUCT_ID = 0x00DF;

        /// <summary>
        /// Observa si el puerto esta trazado
        /// </summary>
        public bool Trace { get; set; }


        /// <summary>
        /// En caso de trabajar por USB, determina si la unidad esta o no conectada al PC USB
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Polls the USB link state. It stays off until OpenZigbee enables it in USB mode.
        /// </summary>
        private System.Timers.Timer checkConnected = new System.Timers.Timer();

        //Constructor del objeto.
        private ZigbeeSerialPort(uint PID, uint VID)
        {
       
            // The PID and VID passed in replace the field defaults. They are also the values
            // handed to InitMCP2200 below.
            PRODUCT_ID = PID;
            VENDOR_ID = VID;
            
            BaudRate = 19200;
            DataBits = 8;
            ReadTimeout = 5000;
            Parity = Parity.None;
            StopBits = StopBits.One;
            // The hex helper that takes a string uses this same code page, so traced input shows
            // the same byte values the port delivered.
            Encoding = System.Text.Encoding.GetEncoding(28591);
            DataReceived += ZigbeeSerialPort_DataReceived;


            // Only one instance exists, so the IDs from the first factory call are the ones used
            // here for good.
            SimpleIOClass.InitMCP2200(VENDOR_ID, PRODUCT_ID);

            //Se configura un timer para reconocer si se desconecta o conecta el USB
            checkConnected.Enabled = false;
            // Once enabled, the timer fires every 1555 ms and repeats.
            checkConnected.Interval = 1555;
            checkConnected.AutoReset = true;
            checkConnected.Elapsed += checkConnected_Elapsed;

        }



        /// <summary>
        /// Runs on a timer thread, not the caller's thread, so UsbPortChangeStatusEvent handlers
        /// also run there.
        /// </summary>
        private void checkConnected_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // IsConnected() is queried again on the next line. The event is raised only when the
            // state at this check differs from the stored one.
            if (IsConnected != SimpleIOClass.IsConnected())
            {
                //El dispositivo en USB cambio de estado. (puede estar conectado o no)
                IsConnected = SimpleIOClass.IsConnected();
                OnUsbPortChangeStatus();
            }
            else
            {
                IsConnected = SimpleIOClass.IsConnected();
                //El dispositivo mantiene el mismo estado... no se hace nada... pero se actualiza el IsConnected (para el serial)
            }

        }


        /// <summary>
        /// Later calls return the existing instance and ignore the PID and VID they pass.
        /// </summary>
        public static ZigbeeSerialPort factory(uint PID = 0xF5F9, uint VID = 0x04D8 )
        {
            if (serialPort == null)
            {
                serialPort = new ZigbeeSerialPort(PID, VID);
            }


            return serialPort;
        }




        //Hash estático que mapea los puertos (de la forma: key="COM10" value=nombre del dispositivo)
        //con el cual se puede indicar si un puerto corresponde al concentrador o no
        public static Dictionary<String, String> BuildPortNameHash(string[] portsToMap)
        {
            // Keys are port names such as "COM10". Values are the friendly names shown for the
            // device.
            Dictionary<String, String> targetMap = new Dictionary<string, string>();
            // The search starts at the Enum root. The root itself is never taken as a device node,
            // even if it has "Device Parameters".
            MineRegistryForPortName(@"SYSTEM\CurrentControlSet\Enum", targetMap, portsToMap);
            return targetMap;
        }







        #region Registry Based COM Port Detection

        /// <summary>
        /// Depth-first walk. It stops descending once the map holds one entry per requested port. A
        /// port found twice keeps the last friendly name written.
        /// </summary>
        public static void MineRegistryForPortName(string startKeyPath, Dictionary<String, String> targetMap, string[] portsToMap)
        {
            //If we have copmleted our work ...
            if (targetMap.Count >= portsToMap.Length) return;

            using (RegistryKey currentKey = Registry.LocalMachine)
            {
                try
                {
                    using (RegistryKey currentSubKey = currentKey.OpenSubKey(startKeyPath))
                    {
                        string[] subKeyNames = currentSubKey.GetSubKeyNames();
                        //If we hit a key called "Device Parameters"
                        //then its a serial port
                        if (subKeyNames.Contains("Device Parameters") && startKeyPath != @"SYSTEM\CurrentControlSet\Enum")
                        {
                            // A "Device Parameters" subkey marks a device node. Its PortName is
                            // read here, and the node's other subkeys are not visited.
                            object resultName = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + startKeyPath + "\\Device Parameters", "PortName", null);
                            // A node without a port name, or whose port is not in the list, ends
                            // this branch only; sibling keys are still scanned.
                            if (resultName == null || !portsToMap.Contains(resultName.ToString())) return;
                            object resultFriendly = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + startKeyPath, "FriendlyName", null);
                            String friendlyString = "N/A";
                            if (resultFriendly != null) friendlyString = resultFriendly.ToString();
                            // Example: friendly name "USB Serial" for COM3 becomes "USB Serial
                            // (COM3)". A node with no FriendlyName becomes "N/A (COM3)".
                            if (!friendlyString.Contains(resultName.ToString()))
                                friendlyString = String.Format("{0} ({1})", friendlyString, resultName);
                            targetMap[resultName.ToString()] = friendlyString;
                        }
                        //Else if we are at the Enum level ... recurse into all the subkeys
                        else
                        {
                            // An empty, null or all-mapped port list returns before any registry
                            // access at the top of this method.
                            foreach (String subKeyName in subKeyNames)
                                MineRegistryForPortName(startKeyPath + @"\" + subKeyName, targetMap, portsToMap);

                        }
                    }
                }
                catch (Exception) { }
            }
        }


        #endregion

        /// <summary>
        /// Retorna el nombre del puerto asociado con el CDG
        /// si no lo detecta, retorna una cadena vacia
        /// </summary>
        /// <returns></returns>
        public static String GetZigbeePortNames()
        {

            //Lee el registro de windows y muestra un hash de string donde la key es el puerto COM y el value lo que se muestra en el administrador de dispositivos
            Dictionary<String, String> portsHash = BuildPortNameHash(SerialPort.GetPortNames());
            // The first matching entry is returned. Dictionary enumeration order is not defined,
            // so if several ports match, which one wins is unspecified.
            foreach (KeyValuePair<string, string> r in portsHash)
            {//Recorre el hash, y si el nombre corresponde al concentrador o a ZIGBEE retorna ese puerto
                // Upper-casing makes the match case-insensitive.
                if (r.Value.ToUpper().Contains("DOMINUS")  || r.Value.ToUpper().Contains("ZIGBEE") ) 
                {
                    return r.Key;
                }
            }
                        
            // Callers test for this with Length == 0.
            return string.Empty;
        }


        /// <summary>
        /// Convierte un array de bytes en un string de hexadecimales separados por espacios. 
        /// Usado para ver más facilmente los datos en consola.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static String ByteArrayToHexString(byte[] data)
        {
            // Each byte takes three characters. Example: {0x0A, 0xFF} gives "0A FF ", with a
            // trailing space. An empty array gives "".
            StringBuilder sb = new StringBuilder(data.Length * 3);
            foreach (byte b in data)
            {
                sb.Append(Convert.ToString(b, 16).PadLeft(2, '0').PadRight(3, ' '));
            }
            return sb.ToString().ToUpper();
        }


        /// <summary>
        /// Convierte una cadena de caracteres en una cadena de hexadecimales
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string ByteArrayToHexString(string data)
        {
            Encoding encoding = Encoding.GetEncoding(28591);
            return ByteArrayToHexString(encoding.GetBytes(data));

        }


        /// <summary>
        /// Retorna una cadena con los caracteres no imprimibles reemplazandolos por un caracter estandar
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string StripNoPrintableCharacters(string data)
        {
            string clean_string = string.Empty;
            // Bytes come from UTF-8, so a non-ASCII character becomes several bytes, each replaced
            // by "~". Example: "ñ" gives "~~".
            UTF8Encoding encoding = new UTF8Encoding();
            foreach (byte auxChar in encoding.GetBytes(data))
            {
                switch (auxChar)
                {
                    // DEL is dropped. NUL becomes a line break.
                    case 127: break; //Caracter vacio
                    case 0: clean_string += Environment.NewLine; break;
                    default:
                        if (auxChar < 32 || auxChar > 126)
                        {
                            clean_string += "~";
                        }
                        else
                        {
                            clean_string += (char) auxChar;
                        }
                        break;
                }
            }

            return clean_string;
        }


        /// <summary>
        /// Convierte de hexadecimales a array de bytes
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static byte[] HexStringToByteArray(String s)
        {
            // Spaces are removed first, so "0A FF" and "0AFF" give the same bytes. An odd digit
            // count makes the last Substring throw ArgumentOutOfRangeException. Non-hex digits
            // throw FormatException.
            s = s.Replace(" ", "");
            byte[] buffer = new byte[s.Length / 2];
            for (int i = 0; i < s.Length; i += 2)
                buffer[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
            return buffer;
        }


        /// <summary>
        /// Recibe un PccPackage y lo envia hacia el puerto
        /// </summary>
        /// <param name="pcc"></param>
        public void Write(PccPackage pcc)
        {
            if (Trace)
            {
                System.Console.BackgroundColor = System.ConsoleColor.DarkRed;
                System.Console.ForegroundColor = System.ConsoleColor.White;
                // The trace line is started before the write and closed after it, so a write that
                // throws leaves the line unterminated.
                System.Console.Write(ByteArrayToHexString(pcc.Frame));
                System.Console.ResetColor();
            }

            // Only the first pcc.Length bytes of Frame are sent.
            base.Write(pcc.Frame, 0, pcc.Length);

            if (Trace)
            {
                System.Console.Write(System.Environment.NewLine);
            }

        }


        /// <summary>
        /// Este metodo se encarga de abrir el puerto y configurar su operación.
        /// En caso que la apertura sea correcta retorna un true, y si no false
        /// </summary>
        /// <returns></returns>
        public bool OpenZigbee(string port, bool is_serial = false)
        {
            if (!is_serial)
            {
                // In USB mode, polling starts before any check below runs. It therefore stays
                // enabled even when this method throws.
                IsConnected = SimpleIO.SimpleIOClass.IsConnected();
                checkConnected.Enabled = true;
            }
            else
            {
                //En caso de estar en modo serial ... IsConnected siempre está prendido, porque siempre estará a espera de información.
                IsConnected = true;
                checkConnected.Enabled = false;
            }


            // USB mode requires the device to be present before any COM port is looked up.
            if (!is_serial && !SimpleIOClass.IsConnected())
            {
                throw new ZigbeeLib.Exceptions.NoZigbeePortsFoundException("No se detecto un CDG conectado. Verifique conexión o active la opción serial");
            }

            //Obtiene los puertos seriales disponibles...
            //Recuerde que algunos puertos pueden aparecer como disponibles perpetuamente
            string[] available_ports = SerialPort.GetPortNames();


            //si no se encuentran puertos (el CDG conectado).
            if (available_ports.Length == 0 && !is_serial)
            {
                throw new ZigbeeLib.Exceptions.NoComPortsFoundException("Se detecto CDG, pero no se registran puertos COM accesibles");
            }
                //En modo serial tampoco hay puertos COM disponibles
            else if (available_ports.Length == 0)
            {
                throw new ZigbeeLib.Exceptions.NoComPortsFoundException("No se detectan puertos COM accesibles");
            }

            //Se obtiene el nombre del puerto zigbee (en caso que se conecte por USB ...
            String zigbee_port = GetZigbeePortNames();

            //se define un flag para indicar si el puerto detectado por consulta de nombres cambio respecto al actual
            bool port_changed = false;
            //Si no se consulta y solo existe un puerto disponible (el que se uso para la instalación del USB)
            //se considera que este es el que debe abrir, PERO se trata de usar la consulta (Hash por nombres)
            if (zigbee_port == string.Empty && available_ports.Length == 1 && !is_serial)
            {
                // Falling back to the only listed port happens only in USB mode and only when the
                // name lookup found nothing.
                Console.WriteLine("{0} Se encontro un solo COM, PERO NO HAY SEGURIDAD DE QUE SEA UN CDG", DateTime.Now.ToString("HH:mm:ss"));
                zigbee_port = available_ports[0];
            }

            Console.WriteLine("Por configuracion el puerto es {0}. Por consulta de nombres es el {1} (se encontraron {2})", port, zigbee_port, String.Join(",", available_ports));

            // A port detected by name overrides the configured one. The configured port is used
            // only when the lookup finds nothing.
            if (zigbee_port.Length > 0)
            {
                if (zigbee_port != this.PortName)
                {
                    Console.WriteLine(String.Format("Puerto COM cambio de {0} a {1}. Aplicando nueva configuracion",this.PortName, zigbee_port ));
                    port_changed = true;
                }

                this.PortName = zigbee_port;

            }

            else if (port.Length > 0)
            {
                this.PortName = port; //Puerto COM establecido en la aplicacion. (Fijo en el config)
            }

            if (zigbee_port.Length == 0 && port.Length == 0)
            {//No se detectaron puertos...necesarios.
                // False only when neither source gives a port. A port that exists but cannot be
                // opened makes Open throw instead.
                return false;
            }

            // The port is closed only when the detected port differs from the current PortName.
            if (this.IsOpen && port_changed)
            {
                Console.WriteLine("Cerrando el puerto puerto primero antes de cambiarlo");
                this.Close();
            } else if (this.IsOpen){
                Console.WriteLine("El puerto ya estaba abierto. No se reabre");
                // Returns true without reopening and without reapplying DtrEnable.
                return true;
            }

            this.Open();
            // DTR is raised only after a successful Open.
            this.DtrEnable = true;




            if (this.IsOpen)
            {
                Console.WriteLine("El puerto se abrio exitosamente");
            }


            return this.IsOpen;
        }



        /// <summary>
        /// Al recibir datos por el puerto.
        /// 
        /// Los elementos de información que recibe por el puerto solo poseen los 
        /// datos (sin STx, o ETx), lo cual es lo que posee información útil
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ZigbeeSerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Called on the serial port's event thread. Chars come from the port Encoding set in
            // the constructor.
            string data_received = this.ReadExisting();
            if (Trace)
            {
                System.Console.BackgroundColor = System.ConsoleColor.Blue;
                System.Console.ForegroundColor = System.ConsoleColor.White;
                System.Console.Write(ZigbeeSerialPort.ByteArrayToHexString(data_received));
                System.Console.ResetColor();
            }

            //_zigbee_protocol.DataReceived() retorna true si se detecta un STX y un ETX, con información útil (payload)
            if (_zigbee_protocol.DataReceived(data_received))
            {
                if (Trace) { System.Console.Write(System.Environment.NewLine); }
                PccPackage auxPcc = _zigbee_protocol.StripZigbee();

                // Position is checked before size. Either error answers the same pcc with
                // ";NACK;03" and drops the package without raising PccPackageReceivedEvent.
                if (auxPcc.PositionError)
                {
                    if (Trace)
                    {
                        System.Console.WriteLine("Error de Posicion de PCC (pe. LLego un paquete final sin llegar un inicial)");
                    }

                    var error_tranmission = new ZigbeeTransmit(auxPcc.Pcc, this);
                    error_tranmission.Transmit(";NACK;03"); // Error de posición
                    return;
                }


                if (auxPcc.SizeError)
                {
                    if (Trace)
                    {
                        System.Console.WriteLine("Error de tamaño");

                    }
                    var zt = new ZigbeeTransmit(auxPcc.Pcc, this);
                    zt.Transmit(";NACK;03"); //Error de tamaño
                    return;
                }

                //Si llego el paquete final.. o un ACK/NACK , o todo el paquete completo... y NO hay ERROR DE POSICION
                if (auxPcc.Position == ZigbeeProtocol.POSICION_FINAL || auxPcc.Position == ZigbeeProtocol.POSICION_UNICO)
                {
                    
                    // Logged even when Trace is off. The package is still delivered.
                    if (auxPcc.ChecksumError)
                    {
                        System.Console.WriteLine("Error de checksum, pero se continua el procesamiento");
                    }
           
                    // Handlers run synchronously on this receive thread, including the ACK handler
                    // in ZigbeeTransmit.
                    OnPccPackageReceived(auxPcc);
                    return;

                }

                //Si es una parte de la trama y ACK Parcial...
                var zt2 = new ZigbeeTransmit(auxPcc.Pcc, this);
                // Fragments that are neither final nor single get ";ACK0;" and are not raised as
                // packages.
                zt2.Transmit(";ACK0;");

            }
        }

        #region "Eventos"

        //Delegado expreso para el evento de PccPackageReceivedEvent
        public delegate void PccPackageReceivedEventHandler(Object sender, PccPackage pcc);

        /// <summary>
        /// Evento que se dispara cada vez que el puerto recibe un paquete completo
        /// </summary>
        public event PccPackageReceivedEventHandler PccPackageReceivedEvent;

        protected void OnPccPackageReceived(PccPackage pcc)
        {
            if (PccPackageReceivedEvent != null)
            {
                PccPackageReceivedEvent(this, pcc); //fire the event!
            }
        }
        #endregion

        #region "Manipulación de entorno"
        /// <summary>
        /// Habilita o inhabilita el puerto COM (de acuerdo con el modo).
        /// 
        /// Requiere del uso de los archivos "devcon_i64.exe" y "devcon_x86.exe" que hacen exactamente lo mismo. la apertura de
        /// uno u otro depende de la versión de windows instalada
        /// 
        /// </summary>
        /// <param name="action">disable, enable... habilita o inhabilita el puerto COM para las CDGs en modo USB</param>
        /// <returns></returns>
        public static bool EnableDisableZigbeePort(string action = "disable")
        {
            //ruta del archivo devcon
            string folder_path = AppDomain.CurrentDomain.BaseDirectory;
            string devcon_64 = folder_path + @"\devcon_i64.exe";
            string devcon_32 = folder_path + @"\devcon_x86.exe";

            //Esta cadena es constante para cualquier CDG
            string vendor_id = @"USB\VID_04D8&PID_00DF&REV_0101&MI_00";

            ProcessStartInfo procStartInfo = new System.Diagnostics.ProcessStartInfo();
            procStartInfo.CreateNoWindow = true;
            procStartInfo.UseShellExecute = false;
            procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            //Cuando se inhabilita, se asegura de hacer esto solo si hay un puerto zigbee detectado
            if (action == "disable" && GetZigbeePortNames().Length == 0)
            {
                return false;
            }

            //Solo se aceptan acciones simples de devcon (sin espacios ni argumentos adicionales)
            if (string.IsNullOrEmpty(action) || !Regex.IsMatch(action, "^[A-Za-z]+$"))
            {
                return false;
            }


            // The 64-bit tool's presence gates both runs. Without it, nothing runs and the result
            // is false.
            if (File.Exists(devcon_64))
            {//si existe el devcon de 64 bits, lo usa
                try
                {
                    procStartInfo.Arguments = action + " " + vendor_id;


                    procStartInfo.FileName = devcon_32;
                    using (Process proc = Process.Start(procStartInfo))
                    {
                        // Each run is awaited, so this method blocks until both tools exit.
                        proc.WaitForExit();
                    }


                    procStartInfo.FileName = devcon_64;
                    using (Process proc = Process.Start(procStartInfo))
                    {
                        proc.WaitForExit();
                    }

                }
                catch { }

            }
            else
            {//no existe el devcon de 64 bits
                return false;
            }

            //Cuando se habilita, se asegura de hacer esto solo si hay un puerto zigbee detectado
            if (action == "enable" && GetZigbeePortNames().Length == 0)
            {
                return false;
            }

            return true;
        }

        public delegate void UsbPortChangeStatusEventHandler(Object sender);


        public event UsbPortChangeStatusEventHandler UsbPortChangeStatusEvent;

        protected void OnUsbPortChangeStatus()
        {
            if (UsbPortChangeStatusEvent != null)
            {
                UsbPortChangeStatusEvent(this); //fire the event!
            }
        }


        public void RestartDevice()
        {
            // Forced false so callers see the device as unavailable during the reset. It is
            // refreshed from the device at the end.
            IsConnected = false;

            if (SimpleIOClass.IsConnected())
            {
                System.Console.Write("Enviando señal de reinicio al concentrador... ");
                // Polling is paused for the whole reset wait.
                checkConnected.Stop();
                SimpleIOClass.ConfigureIO(0x3B);
                SimpleIOClass.ClearPin(0x2);
                SimpleIOClass.ConfigureIO(0x3F);
                // Blocks the calling thread for 7 s.
                Thread.Sleep(7000);
                checkConnected.Start();
                System.Console.WriteLine("Dispositivo reiniciado. ");

            }
            else
            {
                System.Console.WriteLine("NO se reinicia el dispositivo USB. No se detecta conexión");
            }


            IsConnected = SimpleIOClass.IsConnected();
        }
        #endregion
    }
}
