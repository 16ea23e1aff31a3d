// Stand-in for the ArduinoUploader package: it reads the HEX file and opens the named serial port,
// telling the logger each step, but does not speak a bootloader's protocol; flashing the board is the device's part.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using ArduinoUploader.Hardware;

namespace ArduinoUploader.Hardware
{
    public enum ArduinoModel
    {
        Mega2560,
        Micro
    }
}

namespace ArduinoUploader
{
    public interface IArduinoUploaderLogger
    {
        void Info(string message);
    }

    public class ArduinoSketchUploaderOptions
    {
        public string FileName { get; set; }
        public string PortName { get; set; }
        public ArduinoModel ArduinoModel { get; set; }
    }

    public class ArduinoSketchUploader
    {
        private readonly ArduinoSketchUploaderOptions _options;
        private readonly IArduinoUploaderLogger _logger;

        /// <summary>
        /// The progress argument is never stored or reported to in this stub, unlike the
        /// ArduinoUploader package, which reports upload progress through it.
        /// </summary>
        public ArduinoSketchUploader(ArduinoSketchUploaderOptions options, IArduinoUploaderLogger logger, IProgress<double> progress)
        {
            _options = options;
            _logger = logger;
        }

        public void UploadSketch()
        {
            _logger.Info("Reading HEX file " + _options.FileName + "...");
            var records = File.ReadAllLines(_options.FileName).Where(line => line.StartsWith(":")).ToList();
            var dataBytes = records.Where(record => record.Substring(7, 2) == "00").Sum(record => Convert.ToInt32(record.Substring(1, 2), 16));
            _logger.Info("Read " + records.Count + " records, " + dataBytes + " bytes of program.");

            _logger.Info("Opening port " + _options.PortName + " for " + _options.ArduinoModel + "...");
            using (var port = new SerialPort(_options.PortName))
            {
                port.Open();
                _logger.Info("Port " + _options.PortName + " opened.");
            }
            _logger.Info("Port " + _options.PortName + " closed.");
        }
    }
}
