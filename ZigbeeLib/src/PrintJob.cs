/*
 * Turns a sale record into printer text and sends it line by line to a printer PCC over the Zigbee
 * serial port. The static helpers form a pipeline: CsvSaleInfoToDictionary names the parts of the
 * sale CSV, SaleDictionaryToPrintableTemplate fills the template's ?-codes, and
 * PrintableTemplateToCommands turns control codes into printer characters and strips the rest.
 * Print then splits the text into a queue and sends its head repeatedly. Meanwhile the port's
 * package handler dequeues the head on ACK and rebuilds the queue on NACK. The send loop and the
 * handler share _queue, _printTry, _prt and _last_consecutive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO.Ports;
using ZigbeeLib.Exceptions;

using NLog;
using System.Text.RegularExpressions;


namespace ZigbeeLib
{
    public class PrintJob
    {

        private Logger logger = LogManager.GetLogger("Print");

        /// <summary>
        /// Lines still to print; the head is the line in flight, and only an ACK or a restart
        /// removes it.
        /// </summary>
        private Queue<string> _queue;
        private ZigbeeSerialPort _port;
        private PccPackage _prt;
        /// <summary>
        /// Starts at 0, so a NACK before the first ACK restarts nothing. Each ACK sets it to 1 and
        /// each restart raises it, so at most one restart follows each ACK.
        /// </summary>
        private int _restartPrintCount;

        /// <summary>
        /// Counts sends of the current head. Print keeps sending while it is at most 10, and the
        /// ACK handler sets it to 0, which also ends the wait loop early.
        /// </summary>
        private int _printTry = 1;
        /// <summary>
        /// Consecutive of the last frame written; ACKs below it are treated as stale.
        /// </summary>
        private byte _last_consecutive;

        /// <summary>
        /// Maps fixed CSV positions to keys, often storing one part under both a Spanish and an
        /// English key; for example, part 15 is stored as documento, document and nit. At least 20
        /// parts are needed or indexing throws. Parts 20 to 23 are added only when there are 24 or
        /// more parts, and parts 1 and 2 are not read.
        /// </summary>
        public static Dictionary<String, String> CsvSaleInfoToDictionary(String sale_info)
        {
            var dict = new Dictionary<String, String>();
            var parts = sale_info.Split(';');
            dict.Add("pcc", parts[0]);
            dict.Add("id", parts[3]);
            dict.Add("total", parts[4]);
            dict.Add("volumen", parts[5]);
            dict.Add("volume", parts[5]);
            dict.Add("ppu", parts[6]);
            dict.Add("manguera", parts[7]);
            dict.Add("surt_hose", parts[7]);
            dict.Add("cara", parts[8]);
            dict.Add("surt_face", parts[8]);
            dict.Add("placa", parts[9]);
            dict.Add("plate", parts[9]);
            dict.Add("kilometraje", parts[10]);
            dict.Add("odometer", parts[10]);
            dict.Add("producto", parts[11]);
            dict.Add("product", parts[11]);
            dict.Add("hora", parts[12]);
            dict.Add("time_gassale", parts[12]);
            dict.Add("fecha", parts[13]);
            dict.Add("date_short", parts[13]);
            dict.Add("nombres", parts[14]);
            dict.Add("documento", parts[15]);
            dict.Add("document", parts[15]);
            dict.Add("nit", parts[15]);
            dict.Add("recibo", parts[16]);
            dict.Add("num_receipt", parts[16]);
            dict.Add("plantilla", parts[17]);
            dict.Add("template", parts[17]);
            dict.Add("prt", parts[18]);
            dict.Add("driver", parts[19]);
            dict.Add("conductor", parts[19]);
            if (parts.Length > 23)
            {
                dict.Add("bill_prefix", parts[20]);
                dict.Add("prefijo", parts[20]);
                dict.Add("num_bill", parts[21]);
                dict.Add("fac_numero", parts[21]);
                dict.Add("address1", parts[22]);
                dict.Add("direccion", parts[22]);
                dict.Add("phone2", parts[23]);
                dict.Add("telefono", parts[23]);
            }

            return dict;
        }

        /// <summary>
        /// Formats a sale mg volume to a display string
        /// </summary>
        /// <param name="input">Sale Volume</param>
        /// <returns>Formated value</returns>
        public static String formatMgToString(string input)
        {
            // Divides by 1000 and keeps three decimals, so "12345" becomes "12.345"; the Replace
            // turns a culture's comma separator into a point. Non-numeric input throws
            // FormatException.
            return ((float.Parse(input) / 1000).ToString("0.000")).Replace(',', '.');
        }

        /// <summary>
        /// Each two-character ?-code in plantilla is replaced with a sale value, some with a label
        /// and a line break. Replace is case-sensitive, so ?G and ?g are different codes. Throws
        /// when plantilla is null or empty, and throws KeyNotFoundException when that key is
        /// absent, since it is read before any ContainsKey check.
        /// </summary>
        public static String SaleDictionaryToPrintableTemplate(Dictionary<String, String> saleDict)
        {
            if (String.IsNullOrEmpty(saleDict["plantilla"]))
            {
                throw new Exception(
                    "La plantilla recibida esta vacia. Ingrese a la pagina y genere una plantilla para la estacion");
            }

            var printable = saleDict["plantilla"];

            if (saleDict.ContainsKey("fecha"))
                printable = printable.Replace("?F", saleDict["fecha"]);
            if (saleDict.ContainsKey("hora"))
                printable = printable.Replace("?H", saleDict["hora"]);
            if (saleDict.ContainsKey("cara"))
                printable = printable.Replace("?C", saleDict["cara"]);
            if (saleDict.ContainsKey("manguera"))
                printable = printable.Replace("?M", saleDict["manguera"]);
            // If volumen is not numeric, formatMgToString throws and the raw value fills both ?G
            // and ?g.
            try
            {
                if (saleDict.ContainsKey("volumen"))
                {
                    printable = printable.Replace("?G", formatMgToString(saleDict["volumen"]));
                    printable = printable.Replace("?g", saleDict["volumen"]);
                }
            }
            catch (Exception)
            {
                if (saleDict.ContainsKey("volumen"))
                {
                    printable = printable.Replace("?G", saleDict["volumen"]);
                    printable = printable.Replace("?g", saleDict["volumen"]);
                }
            }
            if (saleDict.ContainsKey("producto"))
            {
                // Centres the product in 10 characters: the inner pad right-aligns it to (10 +
                // length) / 2, and the outer pad left-aligns it to 10. For "ACPM" the inner width
                // is 7, giving "   ACPM", then "   ACPM   ". Names longer than 10 characters stay
                // whole.
                printable = printable.Replace("?O", String.Format(
                    "{0,-10}",
                    String.Format(
                        "{0," + ((10 + saleDict["producto"].Length) / 2).ToString() + "}",
                        saleDict["producto"]
                    )
                ));
                printable = printable.Replace("?o", saleDict["producto"]);
            }
            if (saleDict.ContainsKey("ppu"))
                printable = printable.Replace("?P", saleDict["ppu"]);
            // The text added after the total holds ?S, ?N and a literal backslash-n backslash-r.
            // Later steps turn these into print-mode characters and line breaks, so this
            // replacement must run before them.
            if (saleDict.ContainsKey("total"))
                printable = printable.Replace("?Q", saleDict["total"] + "?S\\n\\r?NImpresion Admin?S\\n\\r");
            if (saleDict.ContainsKey("recibo"))
                printable = printable.Replace("?I", saleDict["recibo"]);
            if (saleDict.ContainsKey("nombres"))
            {
                printable = printable.Replace("?E", "Cliente: " + saleDict["nombres"] + Environment.NewLine);
                printable = printable.Replace("?V", "Cliente: " + saleDict["nombres"] + Environment.NewLine);
            }
            if (saleDict.ContainsKey("placa"))
            {
                printable = printable.Replace("?L", "Placa: " + saleDict["placa"] + Environment.NewLine);
                printable = printable.Replace("?Y", "Placa: " + saleDict["placa"] + Environment.NewLine);
            }
            if (saleDict.ContainsKey("kilometraje"))
            {
                printable = printable.Replace("?K", "Kilometraje: " + saleDict["kilometraje"] + Environment.NewLine);
                printable = printable.Replace("?k", "Kilometraje: " + saleDict["kilometraje"] + Environment.NewLine);
            }
            if (saleDict.ContainsKey("islero"))
            {
                printable = printable.Replace("?y", "Islero: " + saleDict["islero"] + Environment.NewLine);
            }
            if (saleDict.ContainsKey("conductor"))
            {
                printable = printable.Replace("?b", "Conductor: " + saleDict["conductor"] + Environment.NewLine);
                printable = printable.Replace("?e", "Conductor: " + saleDict["conductor"] + Environment.NewLine);
            }
            if (saleDict.ContainsKey("telefono"))
            {
                printable = printable.Replace("?t", "Tel: " + saleDict["telefono"]);
                printable = printable.Replace("?c", "Tel: " + saleDict["telefono"] + Environment.NewLine);
            }
            if (saleDict.ContainsKey("fac_numero"))
                printable = printable.Replace("?R", saleDict["fac_numero"]);
            if (saleDict.ContainsKey("prefijo"))
                printable = printable.Replace("?T", saleDict["prefijo"]);
            if (saleDict.ContainsKey("fecha_vence"))
                printable = printable.Replace("?U", saleDict["fecha_vence"]);
            if (saleDict.ContainsKey("nit"))
                printable = printable.Replace("?W", "Nit: " + saleDict["nit"] + Environment.NewLine);
            if (saleDict.ContainsKey("direccion"))
                printable = printable.Replace("?X", "Dir: " + saleDict["direccion"] + Environment.NewLine);
            if (saleDict.ContainsKey("doc_conductor"))
                printable = printable.Replace("?d", "Conductor: " + saleDict["doc_conductor"] + Environment.NewLine);
            // ?Z and ?J are always removed, and ?a and ?p get "00" and an empty string when equipo
            // or puntos is missing, so none of these codes stays in the output.
            printable = printable.Replace("?Z", "");
            printable = saleDict.ContainsKey("equipo") ?
                printable.Replace("?a", saleDict["equipo"]) : printable.Replace("?a", "00");
            printable = printable.Replace("?J", "");
            printable = saleDict.ContainsKey("puntos") ?
                printable.Replace("?p", saleDict["puntos"]) : printable.Replace("?p", "");

            // Reemplazar Retornos de carros por \n y \r
            printable = printable.Replace("\\r", "\r");
            printable = printable.Replace("\\n", "\n");
            // After this, %20, %0A and %0D in the returned text become space, LF and CR.
            // Percent-encoded UTF-8 accented vowels and ñ/Ñ become the matching plain ASCII
            // letters.
            printable = printable.Replace("\r\n","\n\r");

            // Reemplazar UNICODE
            return printable.Replace("%20", " ")
                .Replace("%0A", "\n")
                .Replace("%0D", "\r")
                .Replace("%C3%A1", "a")
                .Replace("%C3%A9", "e")
                .Replace("%C3%AD", "i")
                .Replace("%C3%B3", "o")
                .Replace("%C3%BA", "u")
                .Replace("%C3%81", "A")
                .Replace("%C3%89", "E")
                .Replace("%C3%8D", "I")
                .Replace("%C3%93", "O")
                .Replace("%C3%9A", "U")
                .Replace("%C3%AF", "i")
                .Replace("%C3%8F", "I")
                .Replace("%C3%B1", "n")
                .Replace("%C3%91", "N");
        }

        /// <summary>
        /// Replaces ?A, ?B and ?D with the four-character cut and feed sequences and ?N and ?S with
        /// the three-character mode sequences, then strips every other ?-code. The order matters,
        /// since stripping first would also remove these codes.
        /// </summary>
        public static String PrintableTemplateToCommands(String template)
        {
            char[] FULLCUT = { (char)28, 'p', (char)3, (char)0 };
            char[] PARTIALCUT = { (char)28, 'p', (char)2, (char)0 };
            char[] FEED = { (char)28, 'p', (char)4, (char)0 };

            char[] EASYMODE = { (char)27, (char)33, (char)42 };
            
            char[] NORMALMODE = { (char)27, (char)33, (char)2 };

            template = template.Replace("?A", String.Concat(FULLCUT[0], FULLCUT[1], FULLCUT[2], FULLCUT[3]))
                .Replace("?B", String.Concat(PARTIALCUT[0], PARTIALCUT[1], PARTIALCUT[2], PARTIALCUT[3]))
                .Replace("?D", String.Concat(FEED[0], FEED[1], FEED[2], FEED[3]))
                .Replace("?N", String.Concat(EASYMODE[0], EASYMODE[1], EASYMODE[2]))
                .Replace("?S", String.Concat(NORMALMODE[0], NORMALMODE[1], NORMALMODE[2]));

            template = replaceCommands(template);
            return template;
        }

        /// <summary>
        /// Removes every ? followed by any non-digit, newline included, wherever it occurs. For
        /// example, "?x12?5" becomes "12?5", because ?5 does not match. A literal question mark
        /// before a letter or a space is dropped the same way.
        /// </summary>
        public static String replaceCommands(String input)
        {
            var templateCode = new Regex(@"\?\D", RegexOptions.IgnoreCase);
            var templateCodes = templateCode.Matches(input);
            if (templateCodes.Count > 0)
            {
                foreach (Match match in templateCodes)
                {
                    input = input.Replace(match.Value, "");
                }
            }
            return input;
        }

        /// <summary>
        /// The PccPackage built from prt supplies the printer Pcc and the starting Consecutive for
        /// every frame sent.
        /// </summary>
        public PrintJob(String prt, ZigbeeSerialPort port)
        {
            _prt = PccPackage.factory(prt);            
            _port = port;            
        }

        /// <summary>
        /// Crea una cola con los strings a imprimir
        /// </summary>
        /// <param name="data">String con el recibo de venta a imprimir</param>
        /// <returns>Cola con las porciones de recibo a imprimir</returns>
        private Queue<string> createQueue(string data)
        {
            var queue = new Queue<string>();
            queue.Enqueue(ZigbeeTransmit.DISPONIBILIDAD);
            queue.Enqueue(ZigbeeTransmit.PRIMERA_LINEA);
            int i = 0;
            while (true)
            {
                var dataSplit = "";
                // Chunks are 90 characters long, and only the last one gets "\n\r". For example,
                // 200 characters give chunks 0–89, 90–179 and 180–199. Exactly 90 characters give
                // one full chunk and then a chunk of just "\n\r", and empty data gives only that
                // last chunk.
                if (i + 90 > data.Length)
                {
                    dataSplit = data.Substring(i) + "\n\r";
                    queue.Enqueue(ZigbeeTransmit.LINEA_INTERMEDIA + dataSplit);
                    break;
                }
                else
                {
                    dataSplit = data.Substring(i, 90);
                    i = i + 90;
                    queue.Enqueue(ZigbeeTransmit.LINEA_INTERMEDIA + dataSplit);
                }
            }
            queue.Enqueue(ZigbeeTransmit.ULTIMA_LINEA);
            return queue;
        }

        /// <summary>
        /// Rebuilds _queue so printing restarts from the current head: a new DISPONIBILIDAD, then
        /// the head with PRIMERA_LINEA text in front, then the remaining lines in order.
        /// Consecutive is raised so the next frame carries a new number. Does nothing once
        /// _restartPrintCount is above 10.
        /// </summary>
        private void restartPrint()
        {            
            logger.Trace("Reseteando impresion...");
            //Durante el envio de las notificaciones todo por los canales es posible que la impresora se reinicie
            //Puede llegar a recibir a un NACK y deberia resetear la impresion
            //debemos tener en cuenta que solo debemos resetear la impresion 1 sola vez
            if (_restartPrintCount > 10)
            {
                return;
            }
            var queue = new Queue<string>();
            queue.Enqueue(ZigbeeTransmit.DISPONIBILIDAD);
            queue.Enqueue(ZigbeeTransmit.PRIMERA_LINEA + _queue.Dequeue());
            _prt.Consecutive++;
            try
            {
                // When only the head was left, this Dequeue throws on the empty queue; the catch
                // logs it, and the new queue holds just the first two entries.
                queue.Enqueue(_queue.Dequeue());
                while (true)
                {
                    if (_queue.Count == 0)
                        break;
                    queue.Enqueue(_queue.Dequeue());
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Incidencia al reiniciar la reimpresión. Revisar bitácoras");
                logger.Trace(ex.Message);
            }

            _queue = queue;
            _restartPrintCount++;
        }

        /// <summary>
        /// Blocks until the queue is empty or _printTry passes 10. Each pass wraps the head in a
        /// frame, writes it and polls for about 200 ms. An ACK dequeues the head and zeroes
        /// _printTry, so the next pass sends the next line; no answer sends the same head again.
        /// Passing 10 throws PrintAttemptsExceededException naming the last consecutive sent.
        /// </summary>
        public void Print(string data)
        {
            _queue = createQueue(data);
            logger.Trace("Iniciando loop de impresion");
            ZigbeeSerialPort.PccPackageReceivedEventHandler h = new ZigbeeSerialPort.PccPackageReceivedEventHandler(PccPackageReceivedEvent);
            //para subscribirse a este evento en espera de los ACK o NACK
            _port.PccPackageReceivedEvent += h;
            string last = String.Empty;
            while (_printTry <= 10)
            {
                if (_queue.Count == 0)
                {
                    break;
                }
                last = _queue.Peek();
                logger.Trace("Intento {0}. Linea --{1}-- Consec {2} Impresora {3}", this._printTry, last, this._prt.Consecutive, _prt.Pcc);
                // A resend after a timeout reuses the same Consecutive, while a pass after an ACK
                // uses the number the handler advanced.
                _prt = ZigbeeProtocol.Data2StxEtx(_prt.Pcc, last, _prt.Consecutive, 1, ZigbeeProtocol.POSICION_UNICO);
                _port.Write(_prt);
                _last_consecutive = _prt.Consecutive;                
                _printTry++;
                for (int i = 0; i < 20; i++)
                {
                    //si _printTry tiene valor 0 quiere decir que alguna de las respuestas de la impresora
                    //indico que debia intentarse de vuelta la impresion. Esto es bastante incomodo en codigo
                    //pero de momento, no existe otra forma de hacer la impresion de manera sincrona y asincrona
                    if (_printTry == 0)
                        break;
                    Thread.Sleep(10);
                }
            }
            // The handler is removed before the attempts exception is thrown, so answers are only
            // processed during the loop.
            _port.PccPackageReceivedEvent -= h;
            if (_printTry > 10)
            {
                //Si se supera el intento de enrvio de un mensaje se debe cancelar la impresion
                
                logger.Trace("Se llego al numero maximo de intentos para la impresion de una linea sin obtener respuesta");
                throw new PrintAttemptsExceededException("Numero de intentos de impresion excedido al enviar el consecutivo " + this._last_consecutive);
            }
        }

        /// <summary>
        /// Only PR packages from this printer's Pcc count. An ACK at or above _last_consecutive
        /// removes the head, advances Consecutive, zeroes _printTry and allows one restart. A NACK
        /// rebuilds the queue only when _restartPrintCount is 1, that is, after an ACK and before
        /// any restart. Runs on the thread that raises the port's event.
        /// </summary>
        private void PccPackageReceivedEvent(object sender, PccPackage pcc)
        {
            //si es un ACK y de impresoras y es el mismo pcc        
            if (pcc.PackageType == "PR" && pcc.Pcc == _prt.Pcc && pcc.ACK)
            {
                // For example, with _last_consecutive at 7, an ACK for 6 is ignored.
                if (pcc.Consecutive < _last_consecutive)
                {
                    logger.Trace("ACK recibido para una trama antigua: {0}. Estamos en la trama {1}", pcc.Consecutive, this._last_consecutive);
                    return;
                }
                logger.Trace("ACK de impresion recibido para el consecutivo {0}", pcc.Consecutive);
                try
                {
                    // An ACK that arrives when the queue is already empty throws
                    // InvalidOperationException here, and it is swallowed.
                    _queue.Dequeue();
                }
                catch (Exception)
                {
                    
                }
                _prt.Consecutive++;
                _printTry = 0;
                _restartPrintCount = 1;
                Thread.Sleep(10);
            }
            if (pcc.PackageType == "PR" && pcc.Pcc == _prt.Pcc && pcc.NACK)
            {
                logger.Trace("NACK recibido para el consecutivo {0}. Reiniciando impresion :: ultima trama enviada: {1}", pcc.Consecutive, this._last_consecutive);
                //debemos tener en cuenta que solo debemos resetear la impresion 1 sola vez
                if (_restartPrintCount == 1)
                {
                    Thread.Sleep(100);
                    restartPrint();
                }
            }
        }

        /// <summary>
        /// Returns the next line to send, or an empty string when none is pending; before Print has
        /// built the queue, _queue is null and this throws.
        /// </summary>
        public String Peek()
        {
            if (_queue.Count > 0)
            {
                return _queue.Peek();
            }
            return String.Empty;
        }
    }
}
