/*
 * Declares a contract for transmitting a frame, with an exposed BackgroundWorker.
 */
using System;
using System.ComponentModel;

namespace ZigbeeLib.Interfaces
{
    interface ITransmit
    {
        void Transmit(String frame);
        BackgroundWorker TransmitWorker { get; set; }        
    }
}
