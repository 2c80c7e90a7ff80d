/*
 * Sends text to a pcc over a ZigbeeSerialPort, one line per package, and moves to the next line
 * only when the pcc acknowledges the current one. A public entry point builds a queue, either
 * plain lines or a framed bill or receipt cut into 100-character chunks. TransmitWaitingAcks then
 * attaches the ACK handler and runs the send loop. The loop rewrites the head of the queue until
 * the handler dequeues it and resets the attempt counter, and gives up after about ten unanswered
 * writes. The loop and handler share the queue, attempt counter and consecutive, and an optional
 * BackgroundWorker adds cancellation and progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZigbeeLib.Exceptions;
using System.Text.RegularExpressions;
using System.ComponentModel;
using ZigbeeLib.Interfaces;
using NLog;

namespace ZigbeeLib
{
    public class ZigbeeTransmit
    {
        private NLog.Logger logger = NLog.LogManager.GetLogger("Transmit");

        /// <summary>
        /// Single control-character markers: the bill queue sends DISPONIBILIDAD alone,
        /// PRIMERA_LINEA before the A/C flag, LINEA_INTERMEDIA before each text chunk and
        /// ULTIMA_LINEA alone at the end.
        /// </summary>
        public static readonly string DISPONIBILIDAD = ((char)1).ToString();

        public static readonly string PRIMERA_LINEA = ((char)2).ToString();

        public static readonly string LINEA_INTERMEDIA = ((char)3).ToString();

        public static readonly string ULTIMA_LINEA = ((char)4).ToString();

        /// <summary>
        /// Each ACK sets TransmissionMessage to a failure text and IsError to true, and only the
        /// final ACK clears them, so a send that stops partway leaves that failure state.
        /// </summary>
        public string TransmissionMessage { get; private set; }
        public bool IsError { get; private set; }
        public bool IsTransmiting { get; private set; }


        private ZigbeeSerialPort _port;
       
        private Queue<string> _queue;
        
        private PccPackage _pcc;

        /// <summary>
        /// Counts writes of the current line since its last ACK; the loop stops once it passes 10,
        /// an ACK resets it to 0, completion sets it to 1 and cancellation to 22.
        /// </summary>
        private int _transmitTry = 1;

        /// <summary>
        /// Consecutive of the last package written; ACKs carrying a lower value are ignored as
        /// stale.
        /// </summary>
        private byte _lastPccConsecutive = 0;

        private string _lineToTransmit = String.Empty;

        private BackgroundWorker _transmitWorker;

        /// <summary>
        /// Set only by createBillOrReceiptQueue and used as the divisor of the progress percentage.
        /// </summary>
        private int _originalQueueLength;

        /// <summary>
        /// Without a worker there is no cancellation or progress, and every port write error is
        /// rethrown.
        /// </summary>
        public ZigbeeTransmit(string pcc, ZigbeeSerialPort port)
        {
            _port = port;
            _pcc = PccPackage.factory(pcc);
        }

        /// <summary>
        /// Instantiate class
        /// </summary>
        /// <param name="pcc"></param>
        /// <param name="port"></param>
        /// <param name="worker">Background worker executing process</param>
        public ZigbeeTransmit(string pcc, ZigbeeSerialPort port, BackgroundWorker worker)
        {
            _port = port;
            _pcc = PccPackage.factory(pcc);
            _transmitWorker = worker;
        }

        /// <summary>
        /// Create a queue with the lines on data.
        /// </summary>
        /// <param name="data">String to process. Lines on data must be separated by Environment.NewLine</param>
        /// <returns>Queue with a line on every element.</returns>
        private Queue<string> createQueue(String data)
        {
            Queue<String> response = new Queue<string>();
            // Empty input still yields one empty element, so one empty line is sent.
            String[] div = Regex.Split(data, Environment.NewLine);
            foreach (String str in div)
            {
                response.Enqueue(str);
            }
            return response;
        }

        /// <summary>
        /// Create a queue with the lines of a bill or receipt.
        /// </summary>
        /// <param name="data">String to process. Lines on data must be separated by %0A.</param>
        /// <returns>Queue ready to transmit a bill or a receipt.</returns>
        private Queue<string> createBillOrReceiptQueue(String data, bool receipt)
        {
            // The %0A and %0D codes are decoded first, so encoded CR LF pairs are also swapped to
            // LF CR.
            data = data.Replace("%0A", "\n").Replace("%0D", "\r").Replace("\r\n", "\n\r");
            // Starting at 0 rather than 1 allows eleven writes of the first line before the limit
            // is passed.
            _transmitTry = 0;
            Queue<String> response = new Queue<string>();
            response.Enqueue(DISPONIBILIDAD);
            response.Enqueue(PRIMERA_LINEA + (receipt ? "A" : "C"));
            int i = 0;
            while (true)
            {
                String temp;
                // For 250 characters, chunks start at 0, 100 and 200, and the last holds 50; for
                // exactly 200, a final empty chunk is queued.
                if ((i + 100) > data.Length)
                {
                    temp = data.Substring(i);
                    response.Enqueue(LINEA_INTERMEDIA + temp);
                    break;
                }
                else
                {
                    temp = data.Substring(i, 100);
                    i += 100;
                    response.Enqueue(LINEA_INTERMEDIA + temp);
                }
            }
            response.Enqueue(ULTIMA_LINEA);
            // For 250 characters the count is 6: two header items, three chunks and the end
            // marker.
            _originalQueueLength = response.Count;
            return response;
        }


        /// <summary>
        /// Transmit data wirelessly.
        /// </summary>
        /// <param name="data">
        /// String to transmit. Every line of the string is send in a package.
        /// </param>
        public void Transmit(String data)
        {
            _queue = createQueue(data);
            _transmitTry = 1;
            TransmitWaitingAcks();
        }

        /// <summary>
        /// Transmit data of _queue.
        /// </summary>
        private void Transmit()
        {
            _lineToTransmit = String.Empty;
            IsTransmiting = true;
            IsError = false;
            TransmissionMessage = "";

            // Evaluated once, so a single-line send writes without waiting for an ACK.
            bool delayIsActive = (_queue.Count > 1);
            while (_transmitTry <= 10)
            {
                if (_transmitWorker != null && _transmitWorker.CancellationPending)
                {
                    _queue.Clear();
                    // 22 is above the limit, so the loop ends and TransmitBillOrReceipt throws its
                    // attempts-exceeded exception.
                    _transmitTry = 22;
                    IsTransmiting = false;
                    TransmissionMessage = "El envio de Recibos fue cancelado por el usuario.";
                    logger.Warn(this.TransmissionMessage);
                    _transmitWorker.Dispose();
                    return;
                }
                if (_queue.Count == 0)
                {
                    break;
                }
                else if (_queue.Count == 1)
                {
                    // The last item is removed before any ACK arrives, so the next pass finds the
                    // queue empty and ends.
                    _lineToTransmit = _queue.Dequeue();
                }
                else
                {
                    // Only peeked; the ACK handler removes it, and until then the same line is
                    // rewritten.
                    _lineToTransmit = _queue.Peek();
                }
                // Rebuilt every pass, so a retry carries the current consecutive, which the
                // handler advances on each ACK.
                _pcc = ZigbeeProtocol.Data2StxEtx(_pcc.Pcc, _lineToTransmit, _pcc.Consecutive, 1, ZigbeeProtocol.POSICION_UNICO);
                try
                {
                    if (IsTransmiting)
                    {
                        _port.Write(_pcc);
                    }
                }
                catch (Exception ex)
                {
                    this.logger.Error("No se pudo escribir en el puerto COM al transmitir un paquete");
                    this.logger.Trace(ex.Message);
                    // With a busy worker the error is logged and swallowed, and the failed write
                    // still counts as an attempt.
                    if (_transmitWorker == null)
                    {
                        throw ex;
                    }else if (!_transmitWorker.IsBusy)
                    {
                        throw ex;
                    }
                }
                _lastPccConsecutive = _pcc.Consecutive;
                _transmitTry++;
                if (delayIsActive)
                {
                    // Waits up to one second in 10 ms steps and stops early when an ACK resets the
                    // counter to 0.
                    for (int i = 0; i < 100 && _transmitTry != 0; i++)
                    {
                        Thread.Sleep(10);
                    }
                }
            }
            this.IsTransmiting = false;
        }

        public void TransmitBillOrReceipt(String data, bool receipt)
        {
            TransmissionMessage = "No fue posible el envio del Recibo porque el pcc no responde";
            _queue = createBillOrReceiptQueue(data, receipt);
            TransmitWaitingAcks();
            // Reached after ten unanswered writes of one line, or after cancellation.
            if (_transmitTry > 10)
                throw new TransmitAttemptsExceededException("Numero de intentos de transmisión de recibo/factura excedido");
        }

        /// <summary>
        /// Transmit data of _queue, which advances with every ACK of the pcc.
        /// </summary>
        private void TransmitWaitingAcks()
        {
            ZigbeeSerialPort.PccPackageReceivedEventHandler packageHandler = new ZigbeeSerialPort.PccPackageReceivedEventHandler(PccPackageReceivedEvent);
            // The handler is attached only for the duration of the loop; the finally block
            // detaches it even when a write throws.
            _port.PccPackageReceivedEvent += packageHandler;
            try
            {
                Transmit();
            }
            finally
            {
                _port.PccPackageReceivedEvent -= packageHandler;
            }
        }


        private void PccPackageReceivedEvent(object sender, PccPackage pcc)
        {
            // ACKs from other pccs and non-ACK packages are ignored.
            if (pcc.Pcc == _pcc.Pcc && pcc.ACK)
            {
                if (pcc.Consecutive < _lastPccConsecutive)
                {
                    return;
                }

                if (_queue.Count > 0)
                {
                    if (_transmitWorker != null)
                    {
                        // With an original length of 6 and 2 items left, progress is (6 - 2) * 100
                        // / 6 = 66.
                        int progress = (_originalQueueLength - _queue.Count) * 100 / _originalQueueLength;
                        _transmitWorker.ReportProgress(progress, "===" + _queue.Peek());
                    }
                    _queue.Dequeue();
                    _pcc.Consecutive++;
                    // Resets the attempts for the next line and ends the loop's wait early.
                    _transmitTry = 0;
                    this.logger.Trace("Linea Enviada: " + _lineToTransmit);
                    TransmissionMessage = String.Format("No fue posible terminar el envio del resto de paquetes al {0}", pcc.Pcc);
                    this.IsError = true;
                    Thread.Sleep(10);
                }
                //Una cancelacion vacia la cola y termina la transmision: no es el fin del envio
                if (_queue.Count == 0 && IsTransmiting)
                {
                    // Setting 1 keeps the counter within the limit, so TransmitBillOrReceipt does
                    // not throw after a completed send.
                    _transmitTry = 1;
                    if (_transmitWorker != null)
                    {                        
                        TransmissionMessage = String.Format("===\nFinalizo con Exito el envio de todos los paquetes al {0}", pcc.Pcc);
                        _transmitWorker.ReportProgress(100, TransmissionMessage);
                    }
                    else
                    {
                        TransmissionMessage = String.Format("Finalizó con Exito el envio de todos los paquetes al {0}", pcc.Pcc);
                        this.logger.Info(this.TransmissionMessage);                        
                    }
                    // A success therefore leaves an empty message and IsError false.
                    TransmissionMessage = "";
                    IsError = false;
                }
            }
        }
    }
}
