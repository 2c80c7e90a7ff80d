using System;
using System.Collections.Generic;
using System.Text;

namespace ZigbeeLib
{
    /// <summary>
    /// Esta clase es el objeto que permite el "empaquetamiento" del protocolo Zigbee.
    /// Incluyendo la interpretación del protocolo, y la tranformación necesaria a y desde USB.
    /// 
    /// </summary>
    public class PccPackage
    {
        /// <summary>
        /// Contiene la identificación específica de un receptor fiscal en el sitema de puntos de venta.
        /// </summary>
        private string _pcc = "PCC000";

        /// <summary>
        /// Lugar donde se almacena la información útil de una trama en específico.
        /// </summary>
        private byte[] _frame = new byte[256];
        /// <summary>
        /// Longitud de la trama útil (en algún momento fué el _frame.length)
        /// </summary>
        private int _frame_length;

        //Contador que permite ordenar las tramas y definir un consecutivo
        private byte _counter;

        private bool _checksum_error = false;



        public PccPackageErrorType ErrorType;


        /// <summary>
        /// Paquetes que no contienen toda la información en uno, sin el actual
        /// </summary>
        private Dictionary<String, byte[]> _multiframe = new Dictionary<string, byte[]>();
        private Dictionary<String, int> _multiframe_length = new Dictionary<string, int>();

        private UTF8Encoding _encoding = new UTF8Encoding();

        public bool Error;
        /// <summary>
        /// Retorna la posicion del paquete (5 = unico, 2 = inicial, 3 = continuación, 4 = final)
        /// </summary>
        public byte Position;

        public bool PositionError = false;

        /// <summary>
        /// Crea el paquete para un pcc, con su consecutivo
        /// </summary>
        /// <param name="pcc"></param>
        private PccPackage(string pcc, byte consecutive = 0)
        {
            _pcc = pcc;
            this.Consecutive = consecutive;
        }


        public string Pcc
        {
            get
            {
                return this._pcc;
            }
        }

        public byte Consecutive { get; set; }

        public byte[] Frame
        {
            get
            {
                return this._frame;
            }
            set
            {
                this._frame = value;
            }
        }


        public int Length
        {
            get
            {
                return this._frame_length;
            }
            set
            {
                this._frame_length = value;
            }
        }


        public byte Checksum { get; set; }

        public bool ChecksumError
        {
            get
            {
                return this._checksum_error;
            }
            set
            {
                this._checksum_error = value;
            }
        }

        public bool SizeError { get; set; }

        /// <summary>
        /// Retorna la trama en string
        /// </summary>
        /// <returns></returns>
        public string FrameToString()
        {
            string auxString = "";
            for(int i=0; i<_frame_length; i++) {        
                // Keeps only bytes 33 to 126, so spaces, control bytes and any non-ASCII byte are
                // dropped. The result is not a byte-for-byte copy of the frame.
                if(_frame[i] > 32 && _frame[i] < 127) {
                    auxString += (char) _frame[i];
                } 
            }
            
            return auxString;
        }


        public string MultiFrameToString(String key)
        {
            string auxString = "";
            // Throws KeyNotFoundException when no unfinished message is pending for key. Unlike
            // FrameToString, every byte is kept and cast to a char one at a time, with no UTF-8
            // decoding.
            for (int i = 0; i < _multiframe_length[key]; i++)
            {          
                auxString += (char)_multiframe[key][i];
                    
            }

            return auxString;
        }

        public override string ToString()
        {
            return this.FrameToString();
        }


        /// <summary>
        /// Algo bastante util para ser convertido a byte
        /// </summary>
        /// <returns></returns>
        public byte[] PccToBytes()
        {
            return System.Text.Encoding.UTF8.GetBytes(this._pcc);
        }


        #region "Sección de construcción"
        /// <summary>
        /// One shared instance per pcc for the life of the process. Every factory caller for the
        /// same pcc gets the same object, and with it the same Frame, Consecutive and partial
        /// buffers.
        /// </summary>
        private static Dictionary<String, PccPackage> _pccsArray = new Dictionary<string, PccPackage>();

        public byte Counter
        {
            get
            {
                return this._counter;
            }
            set
            {
                this._counter = value;
            }
        }

        public byte TxStatus { get; set; }

        /// <summary>
        /// Establece si el paquete es un ACK o un NACK
        /// </summary>
        public bool ACK { get; set; }
        public bool NACK { get; set; }

        public string PackageType { get; set; }

        public byte FrameVersion { get; set; }



        /// <summary>
        /// Contruye la instancia del paquete de comunicación...
        /// </summary>
        /// <param name="pcc"></param>
        /// <returns></returns>
        public static PccPackage factory(string pcc)
        {
            // An existing instance is returned as it is. TxStatus is set only when the instance is
            // first created.
            if (_pccsArray.ContainsKey(pcc))
            {
                return _pccsArray[pcc];
            }

            _pccsArray[pcc] = new PccPackage(pcc);
            _pccsArray[pcc].TxStatus = ZigbeeProtocol.ESTADO_SIN_IMPRIMIR;
            return _pccsArray[pcc];
        }


        /// <summary>
        /// Contruye la instancia del paquete de comunicación... pero establece el consecutivo
        /// </summary>
        /// <param name="pcc"></param>
        /// <returns></returns>
        public static PccPackage factory(string pcc, byte consecutive)
        {
            // Overwrites the consecutive on the shared instance, and every other holder of that
            // instance sees the change.
            if (_pccsArray.ContainsKey(pcc))
            {
                _pccsArray[pcc].Consecutive = consecutive;
                return _pccsArray[pcc];
            }

            _pccsArray[pcc] = new PccPackage(pcc, consecutive);
            _pccsArray[pcc].TxStatus = ZigbeeProtocol.ESTADO_SIN_IMPRIMIR;
            return _pccsArray[pcc];
        }



        /// <summary>
        /// Cada vez que llega un frame del puerto zigbee, debe ser agregado en su orden con los previos.
        /// 
        /// Posición inicial = 2;
        /// posición continuación = 3;
        /// posición final = 4;
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="payload_length"></param>
        public void addBytes(byte[] payload, int payload_length, byte frame_position)
        {
            this.Position = frame_position;
            PositionError = false;
            //Si es una posicion intermedia o final...
            string pcc;
            // The buffer key is the first three payload bytes, not this instance's pcc, so one
            // instance can hold unfinished messages from several senders. Any other position value
            // changes nothing but Position.
            switch (frame_position)
            {
                /*-------------------------------------------------*/
                case ZigbeeProtocol.POSICION_CONTINUACION: //Parte intermedia de paquete
                    //Convierte los tres bytes del pcc en un string
                    pcc = this._encoding.GetString(Slice(payload, 0, 3));

                    //Sin un paquete inicial no hay donde agregar la continuacion
                    if (DiscardIfOverflow(pcc, payload_length) || !_multiframe.ContainsKey(pcc))
                    {
                        // Both a missing initial part and an overflowing buffer end here. In the
                        // overflow case the unfinished message has already been dropped.
                        this.PositionError = true;
                        return;
                    }

                    // Payload bytes 0 to 3 are a header and are skipped. With 50 bytes stored,
                    // payload[4] lands at index 50, and a 30-byte payload adds 26 bytes for a
                    // length of 76.
                    for (int i = 4; i < payload_length; i++)
                    {//+4 porque al inicio del payload vendrá el pcc, el frame_id y el payload
                        _multiframe[pcc][i + (_multiframe_length[pcc] - 4)] = payload[i];
                    }

                    _multiframe_length[pcc] += payload_length - 4;





                    break;
                /*-------------------------------------------------*/
                case ZigbeeProtocol.POSICION_FINAL: //Parte final del paquete
                    pcc = this._encoding.GetString(Slice(payload, 0, 3));
                    // With no pending initial part this returns false, and the lookup below throws
                    // KeyNotFoundException instead.
                    if (DiscardIfOverflow(pcc, payload_length))
                    {
                        this.PositionError = true;
                        return;
                    }
                    try
                    {
                        for (int i = 4; i < payload_length; i++)
                        {//+4 porque al inicio del payload vendrá el pcc, el frame_id y el payload
                            _multiframe[pcc][i + (_multiframe_length[pcc] - 4)] = payload[i];
                        }
                    }
                    catch (KeyNotFoundException)
                    {//Puede presentarse el caso donde vengan paquetes finales y no hayan venido paquetes iniciales
                        System.Console.WriteLine("Error de posicion. Se recibio un paquete final sin recibir un inicial");
                        this.PositionError = true;
                        return;
                        
                    } 
                    catch (Exception ex)
                    {
                        // Any other failure is only logged. PositionError stays false and the
                        // pending buffer is kept.
                        System.Console.WriteLine("Error desconocido en PccPackage: " + ex.Message);
                        return;
                    }

                    _multiframe_length[pcc] += payload_length - 4;

                    // Frame now refers to the 2048-byte working buffer, and only the first Length
                    // bytes are the message. Removing the entries afterwards leaves Frame holding
                    // the buffer and lets the next initial part start fresh.
                    Frame = _multiframe[pcc];
                    Length = _multiframe_length[pcc];


                    _multiframe.Remove(pcc);
                    _multiframe_length.Remove(pcc);

                    break;
                /*-------------------------------------------------*/
                case ZigbeeProtocol.POSICION_INICIAL: //Parte inicial del paquete
                    pcc = this._encoding.GetString(Slice(payload, 0, 3));

                    //Le asigna un espacio a _multiframe viejo, en caso de existir
                    if (_multiframe.ContainsKey(pcc))
                    {
                        // A new initial part discards any unfinished message under the same key.
                        _multiframe.Remove(pcc);
                    }
                    _multiframe.Add(pcc, new byte[2048]);

                    // Unlike continuation parts, the initial part is stored whole, header
                    // included, from index 0. A payload_length above 2048 or above the length of
                    // payload throws here.
                    for (int i = 0; i < payload_length; i++)
                    {
                        _multiframe[pcc][i] = payload[i];
                    }


                    if (_multiframe_length.ContainsKey(pcc))
                    {
                        _multiframe_length.Remove(pcc);
                    }
                    _multiframe_length.Add(pcc, payload_length);

                    break;
                /*-------------------------------------------------*/
                case ZigbeeProtocol.POSICION_UNICO: //Es un paquete único
                    // Frame refers to the caller's array, not a copy, so later writes to that
                    // array change Frame.
                    this.Frame = payload;
                    this.Length = payload_length;
                    break;
                /*-------------------------------------------------*/
            }
        }



        /// <summary>
        /// Returns false when nothing is pending and leaves that case to the caller. Otherwise it
        /// drops the unfinished message and returns true when the data would pass the 2048-byte
        /// buffer: 2000 stored bytes plus a 60-byte payload gives 2056.
        /// </summary>
        private bool DiscardIfOverflow(string pcc, int payload_length)
        {
            byte[] buffer;
            if (!_multiframe.TryGetValue(pcc, out buffer)) return false;
            int new_length = _multiframe_length[pcc] + payload_length - 4;
            if (new_length >= 0 && new_length <= buffer.Length) return false;
            System.Console.WriteLine("Error de tamaño. El paquete excede el espacio disponible");
            _multiframe.Remove(pcc);
            _multiframe_length.Remove(pcc);
            return true;
        }

        /// <summary>
        /// end is exclusive, and a negative end counts back from the array's end, so Slice(p, 0, 3)
        /// gives p[0] to p[2]. Throws when source is shorter than end.
        /// </summary>
        private static T[] Slice<T>(T[] source, int start, int end)
        {
            // Handles negative ends.
            if (end < 0)
            {
                end = source.Length + end;
            }
            int len = end - start;

            // Return new array.
            T[] res = new T[len];
            for (int i = 0; i < len; i++)
            {
                res[i] = source[i + start];
            }
            return res;
        }


        #endregion


    }
}
