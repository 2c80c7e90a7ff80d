using System;
using System.Text;

namespace ZigbeeLib
{
    /// <summary>
    /// Esta clase es la encargada de los estatus y caracteristicas del protocolo de comunicacion usado con las impresoras fiscales.
    /// </summary>
    public class ZigbeeProtocol
    {
        #region "CONSTANTES"
        /// <summary>
        /// A frame is DLE STX, then the body, then DLE ETX. A DLE byte inside the body is sent
        /// twice.
        /// </summary>
        public const byte DLE = 16;
        public const byte STX = 2;
        public const byte ETX = 3;

        //ESTADOS DE RECEPCION DE PROTOCOLO
        public const byte INICIO_DE_TRAMA_DLE = 0; //Detección de Inicio de trama con byte de 0x10
        public const byte INICIO_DE_TRAMA_STX = 1; //Detección de Inicio de trama con byte de 0x02
        public const byte CUERPO = 2; //Cuerpo de la trama
        public const byte FIN_DE_TRAMA = 3; //Detección de final de trama 0x03
        public const byte DETECCION_DLE = 4; //Detección de un byte 0x10 dentro del cuerpo

        //LOS NUMEROS DIFERENTES, SE DAN SEGUN DIFERENTES SIMULACIONES DE TX/RX
        public const byte ENVIO_VENTA = 0x01;
        public const byte ENVIO_CIERRE = 0x02;
        public const byte ENVIO_VALIDACION = 0x03;
        public const byte ENVIO_CIERRE_FINALIZACION = 0x04;
        public const byte ERROR = 0x05;
        public const byte ENVIO_VALIDACION_ISLERO = 0x06;
        public const byte ENVIO_VALIDACION_MANUAL = 0x07;
        public const byte ERROR_VENTA = 0x08;
        public const byte ERROR_CIERRE = 0x09;
        public const byte ERROR_CIERRE_2 = 0x0A;
        public const byte ERROR_VENTA_CKM = 0x0B;
        public const byte ERROR_CIERRE_CKM = 0x0C;
        public const byte IMPRESION = 0x0D;

        //ESTADOS DE IMPRESION DEL PCC
        public const byte ESTADO_SIN_IMPRIMIR = 0;
        public const byte SOLICITUD_DISPONIBILIDAD = 1;
        public const byte ACK_DISPONIBILIDAD = 2;
        public const byte INICIAR_IMPRESION = 3;
        public const byte IMPRESORA_OCUPADA = 4;
        public const byte ACK_TRAMA = 5;
        public const byte FINAL_IMPRESION = 6;

        //POSICION DE LA TRAMA DEL PROTOCOLO ZIGBEE
        public const byte POSICION_INICIAL = 2;
        public const byte POSICION_CONTINUACION = 3;
        public const byte POSICION_FINAL = 4;
        public const byte POSICION_UNICO = 5;

        #endregion
        /// <summary>
        /// Receive state kept across DataReceived calls, so a frame may arrive split over several
        /// chunks. _frame holds the unescaped body and _frame_length its valid bytes.
        /// </summary>
        private int _frame_length;

        private byte[] _frame = new byte[256];

        private byte _protocol_status_rx = 0;



        /// <summary>
        /// Retorna un objeto PccPackage, el cual contiene el "empaquetado" ya listo para transmitir.
        /// 
        /// De igual manera esta proceso aplica el StxEtx correspondiente
        /// </summary>
        /// <param name="pcc"></param>
        /// <param name="data"></param>
        /// <param name="consecutive"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        private static PccPackage Data2Zigbee(string pcc, string data, byte consecutive, int version, int position)
        {
            //Pcc, consecutivo, tamaño, version (solo en la 2), datos y checksum deben caber en los 256 bytes de la trama
            if (8 + (version == 2 ? 3 : 0) + data.Length + 1 > 256)
            {
                throw new ArgumentException(String.Format("Los datos no caben en una trama Zigbee: {0} caracteres", data.Length));
            }

            PccPackage pcc_zigbee = PccPackage.factory(pcc, consecutive);
            byte[] bytes_pcc = pcc_zigbee.PccToBytes();
            pcc_zigbee.Length = 0;
            pcc_zigbee.Frame = new byte[256];

            byte i = 0;
            byte checksum = 0;
            byte[] buffer = new byte[256];

            if (data.Length < 256)
            {
                for (int j = 0; j < data.Length; j++)
                {
                    // Each char is cast to byte, so only its low 8 bits are kept.
                    buffer[j] = (byte)data[j];
                }
            }
            else
            {
                for (int j = 0; j < 256; j++)
                {
                    buffer[j] = (byte)data[j];
                }
            }

            //Cargando Pcc al protocolo Zigbee
            for (i = 0; i < 6; i++)
            {
                pcc_zigbee.Frame[pcc_zigbee.Length++] = bytes_pcc[i];
            }

            //Carga el numero consecutivo... por defecto es "0"
            if (consecutive > 0)
                pcc_zigbee.Frame[pcc_zigbee.Length++] = consecutive;
            else
                pcc_zigbee.Frame[pcc_zigbee.Length++] = pcc_zigbee.Counter++;

            //Carga el tamaño del paquete
            pcc_zigbee.Frame[pcc_zigbee.Length++] = ((byte)(data.Length));


            if (version == 2)
            {//Cargando la versión ... en caso de estar activa esta versión
                pcc_zigbee.Frame[pcc_zigbee.Length++] = 2; // 2 = Simple ; 1= Compleja..., pero SIEMPRE usa 2
                pcc_zigbee.Frame[pcc_zigbee.Length++] = 5; // IMPORTANTE.. SIEMPRE EN 5
                pcc_zigbee.Frame[pcc_zigbee.Length++] = 0; // Reserved byte
            }


            //Contiene la trama que se desea enviar.
            for (i = 0; i < (byte)data.Length; i++)
            {
                pcc_zigbee.Frame[pcc_zigbee.Length++] = buffer[i];
            }

            //Calcula el checksum
            checksum = 0;
            // XOR over every byte written so far, header included. E.g. 0x01, 0x02, 0x03 gives
            // 0x00.
            for (i = 0; i < pcc_zigbee.Length; i++)
            {
                checksum ^= pcc_zigbee.Frame[i];
            }

            //Carga la cadena
            pcc_zigbee.Frame[pcc_zigbee.Length++] = checksum;

            //Retorna
            return pcc_zigbee;
        }

        /// <summary>
        /// Carga los STX y ETX
        /// </summary>
        /// <param name="pcc_com"></param>
        /// <returns></returns>
        public static PccPackage Zigbee2StxEtx(PccPackage pcc_com)
        {
            //Cada DLE se duplica: la trama puede doblar su tamaño, mas DLE STX y DLE ETX
            byte[] buffer = new byte[pcc_com.Length * 2 + 4];

            buffer[0] = DLE;
            buffer[1] = STX;
            int j = 2;

            for (int i = 0; i < pcc_com.Length; i++)
            {
                // j starts at 2 and grows by one for each doubled DLE, so i + j is always the next
                // free slot. E.g. {41 10 42} becomes 10 02 41 10 10 42 10 03, Length 8.
                buffer[i + j] = pcc_com.Frame[i];
                if (pcc_com.Frame[i] == DLE)
                {
                    j++;
                    buffer[i + j] = pcc_com.Frame[i];
                }

            }
            buffer[pcc_com.Length + j] = DLE;
            j++;
            buffer[pcc_com.Length + j] = ETX;
            j++;

            // The final length is the original length + 4 + the number of DLE bytes in the body.
            pcc_com.Frame = new byte[pcc_com.Length + j];
            for (int i = 0; i < pcc_com.Length + j; i++)
            {
                pcc_com.Frame[i] = buffer[i];
            }

            pcc_com.Length = pcc_com.Length + j;

            return pcc_com;
        }

        /// <summary>
        /// Combina varios procesos estaticos, para construir un paquete completo listo para transmitir.
        /// - Agregarle el PCC
        /// - Calcular el checksum
        /// - Agregarle data.
        /// - Agregar STX ETX
        /// </summary>
        /// <param name="pcc"></param>
        /// <param name="data"></param>
        /// <param name="consecutive"></param>
        /// <param name="version"></param>
        /// <param name="position"></param>
        /// <returns></returns>
        public static PccPackage Data2StxEtx(string pcc, string data, byte consecutive, int version = 1, int position = POSICION_UNICO)
        {
            return Zigbee2StxEtx(Data2Zigbee(pcc, data, consecutive, version, position));
        }

        /// <summary>
        /// Método que establece si el caracter recibido completa o no la trama. En caso de completarla
        /// retorna TRUE, y establece las caracteristicas de la trama en la propiedad _frame
        /// </summary>
        /// <param name="data_received"></param>
        /// <returns></returns>
        public bool StripEtxStx(string data_received)
        {
            // A true result means a DLE ETX ended a frame in this chunk. _frame is only reset when
            // a new DLE STX arrives, so it must be read before the next frame begins.
            bool blnReturnValue = false;

            if (data_received.Length != 0)
            {
                for (int i = 0; i < data_received.Length; i++)
                {
                    switch (_protocol_status_rx)
                    {
                        case INICIO_DE_TRAMA_DLE:
                            if (data_received[i] == DLE)
                            {
                                _protocol_status_rx = INICIO_DE_TRAMA_STX;
                            }
                            break;
                        //--------------------------
                        case INICIO_DE_TRAMA_STX:
                            if (data_received[i] == STX)
                            {
                                _protocol_status_rx = CUERPO;
                                _frame_length = 0;
                            }
                            else
                            {
                                // DLE followed by anything but STX restarts the search for a frame
                                // start.
                                _protocol_status_rx = INICIO_DE_TRAMA_DLE;
                            }
                            break;
                        //--------------------------
                        case CUERPO:
                            if (data_received[i] == DLE)
                            {
                                _protocol_status_rx = DETECCION_DLE;
                            }
                            else if (_frame_length >= _frame.Length)
                            {//La trama excede el buffer, se descarta
                                _frame_length = 0;
                                _protocol_status_rx = INICIO_DE_TRAMA_DLE;
                            }
                            else
                            {
                                _frame[_frame_length] = (byte)data_received[i];
                                _frame_length++;
                            }
                            break;
                        //--------------------------
                        case DETECCION_DLE:
                            if (data_received[i] == DLE && _frame_length >= _frame.Length)
                            {//La trama excede el buffer, se descarta
                                _frame_length = 0;
                                _protocol_status_rx = INICIO_DE_TRAMA_DLE;
                            }
                            else if (data_received[i] == DLE)
                            {
                                _protocol_status_rx = CUERPO;
                                _frame[_frame_length] = (byte)data_received[i];
                                _frame_length++;
                            }
                            else if (data_received[i] == ETX)
                            {
                                // ETX is not stored. _frame_length stays at the body length, and
                                // the body's last byte is the checksum.
                                _protocol_status_rx = INICIO_DE_TRAMA_DLE;
                                blnReturnValue = true;
                            }
                            else
                            {
                                // DLE followed by any other byte, STX included, drops the current
                                // frame. That byte is consumed, so reception waits for a fresh
                                // DLE.
                                _frame_length = 0;
                                _protocol_status_rx = INICIO_DE_TRAMA_DLE;
                            }
                            break;
                    }
                }

            }
            return blnReturnValue;

        }

        /// <summary>
        /// Recibe los datos del puerto de comunicacion y determina 
        /// si posee todas las caracteristicas de una trama valida
        /// </summary>
        public bool DataReceived(string data)
        {
            return StripEtxStx(data);
        }

        /// <summary>
        /// Convierte la trama en bruto por el puerto serial, a un objeto PccPackage
        /// </summary>
        /// <param name="raw_frame"></param>
        /// <returns></returns>
        public PccPackage StripZigbee(byte[] raw_frame)
        {
            char[] pcc = new char[6];
            byte checksum = 0;
            int i;
            for (i = 0; i < 6; i++)
            {
                pcc[i] = (char)raw_frame[i];
                checksum = (byte)(checksum ^ raw_frame[i]);
            }

            byte consecutivo = raw_frame[6];
            checksum = (byte)(checksum ^ raw_frame[6]);

            byte tamano_trama = raw_frame[7];
            checksum = (byte)(checksum ^ raw_frame[7]);

            byte version = 1;
            byte frame_position = POSICION_UNICO;
            int start_data_position = 8;

            int correction = 0;
            // A byte below 50 at offset 8 is read as a 3-byte header: version, position, reserved.
            // All three go into the checksum, and data starts at 11. Data2Zigbee version 2 sends
            // 2, 5, 0.
            if (raw_frame[8] < 50)
            {
                version = raw_frame[8];

                frame_position = raw_frame[9];

                checksum = (byte)(checksum ^ raw_frame[8]);
                checksum = (byte)(checksum ^ raw_frame[9]);

                checksum = (byte)(checksum ^ raw_frame[10]);


                start_data_position = 11;
                correction = 3;
            }



            byte[] trama = new byte[256];
            //Recorre el array hasta el fin de los bytes con información
            for (i = 0; i < tamano_trama - correction && start_data_position + i < raw_frame.Length - 1; i++)
            {
                trama[i] = raw_frame[start_data_position + i];
                checksum = (byte)(checksum ^ raw_frame[start_data_position + i]);
            }

            // The checksum is the byte right after the last data byte copied.
            byte checksum_raw = raw_frame[start_data_position + i];

            string pcc_string = "";
            for (int j = 0; j < 6; j++)
            {
                pcc_string += pcc[j];
            }

            bool blnACKPacket = false;
            bool blnNACKPacket = false;

            // trama starts as 256 zero bytes, so short data compares against zeros here.
            if (trama[0] == 'A' && trama[1] == 'C' && trama[2] == 'K')
            {
                blnACKPacket = true;
            }
            else if (trama[0] == 'N' && trama[1] == 'A' && trama[2] == 'C' && trama[3] == 'K')
            {
                blnNACKPacket = true;
            }

            //Retorna el objeto PccPackage
            PccPackage pkg = PccPackage.factory(pcc_string);
            pkg.Consecutive = consecutivo;
            // Trimmed to the data actually copied before it is stored and typed.
            Array.Resize(ref trama, i); //Se ajusta el tamaño del array a lo que realmente existe
            pkg.addBytes(trama, i, frame_position); //i es el numero de antes de los bytes... solo llena lo que se tiene de información
            pkg.Checksum = checksum;
            pkg.ChecksumError = (checksum_raw != checksum);

            // E.g. a declared size of 13 in version 2 matches 10 copied data bytes.
            pkg.SizeError = (tamano_trama != i + correction);
            pkg.Error = (checksum_raw != checksum);
            pkg.FrameVersion = version;

            // Type, ACK and NACK are set only for initial or single frames. Continuation and final
            // frames keep the package's values.
            if (frame_position == POSICION_INICIAL || frame_position == POSICION_UNICO)
            {
                pkg.PackageType = GetPackageType(trama, pcc_string);
                pkg.ACK = blnACKPacket;
                pkg.NACK = blnNACKPacket;
            }



            return pkg;

        }

        /// <summary>
        /// Retorna la información de peirmetro de la trama
        /// </summary>
        /// <returns></returns>
        public PccPackage StripZigbee()
        {
            return StripZigbee(this._frame);
        }


        /// <summary>
        /// ";AB;..." returns "AB". Otherwise a PCC name starting with "PR" gives "PR", and anything
        /// else "UK".
        /// </summary>
        public static string GetPackageType(byte[] frame, string pcc_name)
        {
            string type = "UK";
            string data_string = System.Text.Encoding.UTF8.GetString(frame);

            if (frame.Length >= 4 && data_string.Substring(0, 1) == ";" && data_string.Substring(3, 1) == ";")
            {//Nueva forma de indicar el estado de la impresora
                return data_string.Substring(1, 2);
            }
            else
            {
                if (pcc_name.Substring(0, 2) == "PR")
                {
                    return "PR";
                }

            }

            return type;

        }


        /// <summary>
        /// Same XOR as in Data2Zigbee. frame_length must not exceed frame.Length.
        /// </summary>
        public static byte CalcChecksum(byte[] frame, int frame_length)
        {
            byte checksum = 0;
            for (int i = 0; i < frame_length; i++)
            {
                checksum ^= frame[i];
            }
            return checksum;
        }

    }
}
