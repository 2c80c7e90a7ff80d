// Stand-in for SimpleIO, the library of the CDG's MCP2200 USB chip (a device).
// The chip counts as connected while the file named by the SIMPLEIO_DEVICE variable exists.
using System;
using System.IO;

namespace SimpleIO
{
    public static class SimpleIOClass
    {
        public static void InitMCP2200(uint vendorId, uint productId)
        {
        }

        public static bool IsConnected()
        {
            string device = Environment.GetEnvironmentVariable("SIMPLEIO_DEVICE");
            return !string.IsNullOrEmpty(device) && File.Exists(device);
        }

        public static void ConfigureIO(byte mask)
        {
        }

        public static void ClearPin(uint pin)
        {
        }
    }
}
