/*
 * Supplies the default serial baud rate and lists the port names the operating system reports,
 * such as COM3 on Windows. The list is empty when no ports exist.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Elrafen.Common.Models;

namespace Elrafen.Common
{
    public class SerialCommunicationManager
    {
        public SerialCommunicationConfig GetDefaultConfig()
        {
            return new SerialCommunicationConfig() { BaudRate = 57600 };
        }
        public List<string> GetPorts()
        {
            return SerialPort.GetPortNames().ToList();
        }
    }
}
