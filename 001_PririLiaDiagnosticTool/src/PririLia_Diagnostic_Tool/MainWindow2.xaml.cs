/*
 * Runs a WPF diagnostic window for devices reached over a serial port. It opens the port, shows
 * incoming text in a log box, and scans each received chunk for key/separator/value lines to fill
 * the device fields. A web API supplies device types, firmware lists, device info, log upload and
 * calibration storage. Serial data arrives off the UI thread and is marshalled through the
 * Dispatcher before WriteData appends and parses it. Firmware is downloaded to disk and written to
 * the board by ArduinoUploader on a worker task, after the serial connection is closed and the
 * upload controls are disabled.
 */
using ArduinoUploader;
using ArduinoUploader.Hardware;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Elrafen.Common;
using Elrafen.Common.Models;
using MessageBox = System.Windows.MessageBox;

namespace Serial_Communication_WPF
{
	public partial class MainWindow2 : Window
	{
		public Dictionary<double, string> MyDictionary { get; set; }
		/// <summary>
		/// Scale number used in parsed keys and sent commands; it is 1-based, set from the scales
		/// combo box index plus one.
		/// </summary>
		public int SelectedScale = 1;

		private readonly FlowDocument mcFlowDoc = new FlowDocument();
		private readonly Paragraph para = new Paragraph();

		/// <summary>
		/// The single port shared by the log view, the command buttons, the ping timer and the
		/// firmware upload, which must close it before writing to the board.
		/// </summary>
		private readonly SerialPort serial = new SerialPort();

		/// <summary>
		/// Holds only the most recent chunk read by Receive, not the accumulated log.
		/// </summary>
		private string received_data;
		/// <summary>
		/// Filled by the first successful login in btnSaveCalibration_Click and reused for later
		/// saves while the window lives.
		/// </summary>
		private string auth_token;

		/// <summary>
		/// Set on each upload to a fixed file on the desktop, which is deleted and rewritten by the
		/// uploader logger.
		/// </summary>
		private string logfileName = "";

		private List<DeviceType> deviceTypes;
		private List<Firmware> listOfFirmware;

		public MainWindow2()
		{
			InitializeComponent();
			Title += " " + Assembly.GetExecutingAssembly().GetName().Version;

			btnSend.IsEnabled = false;
			tbCommandInput.IsEnabled = false;

			// Device types load before ports, so selecting the first type already fills the
			// firmware list and evaluates the upload button.
			LoadDeviceTypes();
			ListSerialPorts(true);

			tbComLog.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			tbComLog.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;

			// The API reachability check runs after loading, so in offline mode the already filled
			// combo boxes end up disabled.
			CheckForInternetConnection();
			CheckDiagnosticToolVersion();

			StartPingTimer();
			SetCalibrateButton();
		}

		private void StartPingTimer()
		{
			// A DispatcherTimer ticks on the UI thread, so the tick handler can read the checkbox
			// and use the port without marshalling.
			DispatcherTimer dispatcherTimer = new DispatcherTimer();
			dispatcherTimer.Tick += DispatcherTimer_Tick;
			dispatcherTimer.Interval = new TimeSpan(0, 0, 5);
			dispatcherTimer.Start();
		}

		private void DispatcherTimer_Tick(object sender, EventArgs e)
		{
			// IsChecked is a nullable bool, so the null check keeps the three-state value from
			// throwing before the ping is sent.
			if (cbPing.IsChecked != null)
				if (cbPing.IsChecked.Value)
				{
					// SendCommandCore does nothing while the port is closed, so ticks without a
					// connection are harmless.
					SendCommandCore("ping");
				}
		}

		private void CheckForInternetConnection()
		{
			// When the API cannot be reached, every control that needs it is disabled and the
			// reason is written to the serial log box.
			var isAccessible = new ApiManager().IsApiAccessible();
			if (!isAccessible)
			{
				btnSendLog.IsEnabled = false;
				btnUploadFirmware.IsEnabled = false;
				btnDownloadToDisk.IsEnabled = false;

				comBoxDevices.IsEnabled = false;
				comBoxFirmware.IsEnabled = false;

				Debug("PririLia API is not accessible. Is the internet connection working? Just offline functions are available.");
			}
		}

		private void LoadDeviceTypes()
		{
			deviceTypes = GetDeviceTypes();

			if (deviceTypes != null)
			{
				// The list is rebuilt only when the API returned a list; a null result leaves the
				// current items untouched.
				comBoxDevices.Items.Clear();

				foreach (var deviceType in deviceTypes)
				{
					comBoxDevices.Items.Add(deviceType);
				}

				if (deviceTypes.Any())
				{
					comBoxDevices.SelectedIndex = 0;
				}
			}
		}

		/// <summary>
		/// Rebuilds the combo box only when the port list differs in count or in order. An
		/// unchanged list keeps its items and selection, so opening the drop-down does not reset
		/// the chosen port.
		/// </summary>
		private void SetPorts(ComboBox comboBox, List<string> ports)
		{
			var needToLoad = false;
			if (comboBox.Items.Count != ports.Count)
			{
				needToLoad = true;
			}

			if (!needToLoad)
			{
				// Both sides are joined with commas so one string comparison checks names and
				// order, e.g. "COM3,COM4" against "COM4,COM3" forces a reload.
				var allPorts = string.Join(",", ports);

				var allPortsComboBox = new List<string>();
				foreach (var item in comboBox.Items)
				{
					allPortsComboBox.Add(item.ToString());
				}

				var allPortsCombo = string.Join(",", allPortsComboBox);
				if (allPorts != allPortsCombo)
				{
					needToLoad = true;
				}
			}

			if (needToLoad)
			{
				comboBox.Items.Clear();
				foreach (var item in ports)
				{
					comboBox.Items.Add(item);
				}
			}
		}

		private void ListSerialPorts(bool isFirstLoad = false)
		{
			var availablePorts = new SerialCommunicationManager().GetPorts();
			SetPorts(cbSerialPorts, availablePorts);
			SetPorts(cbFirmwarePorts, availablePorts);

			if (isFirstLoad)
			{
				// On first load the last listed port is selected in both boxes; with no ports the
				// index becomes -1, which means no selection.
				cbSerialPorts.SelectedIndex = availablePorts.Count - 1;
				cbFirmwarePorts.SelectedIndex = availablePorts.Count - 1;
			}
		}

		private void Debug(string text)
		{
			WriteData(text + Environment.NewLine);
		}

		protected void ClosePort()
		{
			if (serial.IsOpen)
			{
				serial.DiscardInBuffer();
				serial.Close();
			}
		}

		private void CloseConnection()
		{
			// ClosePort runs on a new thread, so the caller carries on without waiting for the
			// port to close.
			var t = new Thread(ClosePort);
			t.Start();
		}

		private void Connect()
		{
			try
			{
				// Reconnecting always closes a port that is already open, because port settings
				// are applied to the single shared SerialPort instance.
				if (serial.IsOpen) ClosePort();

				Debug("Connecting...");

				btnSend.IsEnabled = true;
				tbCommandInput.IsEnabled = true;

				// Device fields are cleared so values from the previously connected device cannot
				// remain on screen.
				tbUniqueId.Text = "";
				tbDeviceType.Text = "";
				tbFirmware.Text = "";
				tbDeviceName.Text = "";
				tbTenant.Text = "";

				var selectedPort = cbSerialPorts.SelectedItem;
				// With no selected port the method returns after enabling the send controls and
				// clearing the fields, without opening anything.
				if (selectedPort == null) return;
				if (!string.IsNullOrEmpty(selectedPort.ToString()))
				{
					var config = new SerialCommunicationManager().GetDefaultConfig();
					serial.PortName = selectedPort.ToString();
					serial.BaudRate = config.BaudRate;
					serial.Handshake = Handshake.None;
					serial.Parity = Parity.None;
					serial.DataBits = 8;
					// Fixed line settings: 8 data bits, no parity, two stop bits and no handshake;
					// only the baud rate comes from the default config.
					serial.StopBits = StopBits.Two;
					serial.ReadTimeout = 200;
					serial.WriteTimeout = 50;
					serial.DtrEnable = false;
					// The wake-up checkbox drives the DTR line; it is read only here, so a change
					// takes effect on the next Connect.
					if (cbWakeUpSignal.IsChecked != null)
						serial.DtrEnable = cbWakeUpSignal.IsChecked.Value;
					serial.DataReceived += Receive;
					serial.Open();
				}
				else
				{
					serial.Close();
				}
			}
			catch (Exception ex)
			{
				// Open failures such as a busy or missing port are reported in the log box instead
				// of being thrown.
				Debug(ex.Message);
			}
		}

		/// <summary>
		/// Parses one received chunk, not the whole log, so a key and its value split across two
		/// reads are not recognised. Each setter ignores empty results, so a field keeps its last
		/// value until a chunk carries a new one.
		/// </summary>
		private void ParseData(string text)
		{
			var deviceType = GetDataFromLog(text, "Type", "->");
			if (!string.IsNullOrEmpty(deviceType))
			{
				// A recognised type also switches the firmware tab's device selection to the
				// matching type.
				SetDeviceTypeImage(deviceType, imgDeviceType1);
				SetFirmwareDeviceTypes(deviceType);
			}

			SetParseData(tbDeviceType, deviceType);

			var firmwareVersion = GetDataFromLog(text, "FWVersion", "->");
			if (!string.IsNullOrEmpty(firmwareVersion))
			{
				var formattedVersion = FormatVersion(firmwareVersion);
				SetParseData(tbFirmware, formattedVersion);
			}

			var deviceId = ParseDeviceId(text);
			SetAndCheckDeviceId(deviceId);
			SetParseData(tbSim, ParseSimId(text));

			// Keys include the selected scale number, e.g. with scale 2 the keys are "Weight 2",
			// "Scale 2" and "Tare 2".
			SetParseData(tbWeight, GetDataFromLog(text, "Weight " + SelectedScale, "="));
			SetParseData(tbCalibration, GetDataFromLog(text, "Scale " + SelectedScale, "="));
			SetParseData(tbOffset, GetDataFromLog(text, "Tare " + SelectedScale, "="));

			// These keys run after the "Scale"/"Tare" ones, so when a chunk holds both forms, the
			// CalFactor/CalOffset values win.
			SetParseData(tbCalibration, GetDataFromLog(text, "CalFactor" + SelectedScale, "->"));
			SetParseData(tbOffset, GetDataFromLog(text, "CalOffset" + SelectedScale, "->"));
		}

		private void SetAndCheckDeviceId(string deviceId)
		{
			// The API lookup runs only when the parsed id differs from the displayed one, so
			// repeated lines for the same device do not trigger new requests.
			if (tbUniqueId.Text != deviceId)
			{
				SetParseData(tbUniqueId, deviceId);

				var deviceInfo = new ApiManager().GetDeviceInfo(deviceId);
				// Tenant and device name are set only on a successful response; otherwise they
				// stay as Connect cleared them.
				if (deviceInfo != null && deviceInfo.success)
				{
					tbTenant.Text = deviceInfo.result.tenantName;
					tbDeviceName.Text = deviceInfo.result.deviceName;
				}
			}
		}

		private bool IsDeviceIdValid(string deviceId)
		{
			if (string.IsNullOrEmpty(deviceId))
				return false;

			// Validity is judged by length alone, equal to the digit count of the literal (15
			// characters); content is not checked.
			if (deviceId.Length == 868325023058003.ToString().Length)
				return true;

			return false;
		}

		private bool IsSimIdValid(string simId)
		{
			if (string.IsNullOrEmpty(simId))
				return false;

			// Only length is compared, against the 20-character literal.
			if (simId.Length == "89430103121060057919".Length)
				return true;

			return false;
		}

		/// <summary>
		/// Tries "IMEI" with ":", "-&gt;" and "=", then "UniqueId" with "-&gt;", stopping at the
		/// first value of valid length; it returns empty when none fits.
		/// </summary>
		private string ParseDeviceId(string text)
		{
			var deviceId = GetDataFromLog(text, "IMEI", ":");
			if (!IsDeviceIdValid(deviceId))
			{
				deviceId = GetDataFromLog(text, "IMEI", "->");
			}

			if (!IsDeviceIdValid(deviceId))
			{
				deviceId = GetDataFromLog(text, "IMEI", "=");
			}

			if (!IsDeviceIdValid(deviceId))
			{
				deviceId = GetDataFromLog(text, "UniqueId", "->");
			}

			if (IsDeviceIdValid(deviceId)) return deviceId;
			return string.Empty;
		}

		/// <summary>
		/// Tries "CCID" with "-&gt;", then the "IMEI" key with ":" and "=", keeping the first value
		/// whose length matches the SIM rule.
		/// </summary>
		private string ParseSimId(string text)
		{
			var simId = GetDataFromLog(text, "CCID", "->");
			if (!IsSimIdValid(simId))
			{
				simId = GetDataFromLog(text, "IMEI", ":");
			}

			if (!IsSimIdValid(simId))
			{
				simId = GetDataFromLog(text, "IMEI", "=");
			}

			if (IsSimIdValid(simId)) return simId;
			return string.Empty;
		}

		private void SetFirmwareDeviceTypes(string deviceType)
		{
			if (!string.IsNullOrEmpty(deviceType))
			{
				var selectedDeviceType = GetSelectedDeviceType();
				if (selectedDeviceType != null)
					if (selectedDeviceType.Type.ToLowerInvariant() != deviceType.ToLowerInvariant())
					{
						for (var i = 0; i < comBoxDevices.Items.Count; i++)
						{
							if (((DeviceType)comBoxDevices.Items[i]).Type.ToLowerInvariant()
							    == deviceType.ToLowerInvariant())
							{
								// The loop does not stop at a match, so the last matching entry
								// wins; changing SelectedIndex raises the device selection
								// handler, which fetches that type's firmware.
								comBoxDevices.SelectedIndex = i;
							}
						}
					}
			}
		}

		/// <summary>
		/// Turns a compact version into dotted pairs: "350" becomes "0350", the regex prefixes each
		/// two-character pair with a dot giving ".03.50", and removing the first two characters
		/// leaves "3.50".
		/// </summary>
		public string FormatVersion(string version)
		{
			try
			{
				version = "0" + version;
				return Regex.Replace(version, ".{2}", ".$0").Remove(0, 2);
			}
			catch (Exception)
			{
				// If Remove fails, as with an empty input that becomes just "0", the zero-prefixed
				// string is returned.
				return version;
			}
		}

		private void SetParseData(TextBox textBox, string value)
		{
			if (!string.IsNullOrEmpty(value))
				textBox.Text = value;
		}

		/// <summary>
		/// Returns the value after the first occurrence of key and the next separator after it. The
		/// substring starts right after the separator, and its length is the distance from the
		/// separator to the next newline. The result is trimmed and dropped if it still contains a
		/// space.
		/// </summary>
		private string GetDataFromLog(string log, string key, string separator = "->")
		{
			try
			{
				var data = "";
				// Contains is case-sensitive, so "imei" does not match the key "IMEI".
				if (log.Contains(key))
				{
					var keyLocation = log.IndexOf(key);
					// If the separator or a following newline is missing, IndexOf returns -1 and a
					// later call throws; the catch turns this into an empty result, so only
					// newline-terminated lines can yield data.
					var separatorLocation = log.IndexOf(separator, keyLocation);
					var lineEndLocation = log.IndexOf(Environment.NewLine, separatorLocation);

					data = log.Substring(separatorLocation + separator.Length, lineEndLocation - separatorLocation);
					data = data.Trim();
					// A value with an inner space is rejected, which keeps free-text lines that
					// merely mention a key out of the fields.
					if (data.Contains(" ")) data = "";
				}

				return data;
			}
			catch (Exception)
			{
				return "";
			}
		}

		private void CbSerialPorts_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			Connect();
		}

		private void BtnRefreshPorts_Click(object sender, RoutedEventArgs e)
		{
			ListSerialPorts();
		}

		private void BtnClearSerial_Click(object sender, RoutedEventArgs e)
		{
			if (serial.IsOpen)
			{
				// Both buffers are discarded only when the port is open; the text box is cleared
				// either way.
				serial.DiscardOutBuffer();
				serial.DiscardInBuffer();
			}

			tbComLog.Text = string.Empty;
			tbComLog.ScrollToEnd();
		}

		private List<Firmware> GetFirmware(string type)
		{
			var retFirmware = new ApiManager().GetFirmwares(type);
			if (retFirmware != null)
			{
				comBoxFirmware.Items.Clear();
				foreach (var firmware in retFirmware)
				{
					comBoxFirmware.Items.Add(firmware);
				}

				// Selects the first firmware entry; with an empty list, index 0 leaves nothing
				// selected.
				comBoxFirmware.SelectedIndex = 0;

				// Returns the API list even when it is empty; null means the call gave no list and
				// the combo box keeps its old items.
				return retFirmware;
			}

			return null;
		}

		private List<DeviceType> GetDeviceTypes()
		{
			return new ApiManager().GetDeviceTypes();
		}

		private void BtnReconnect_Click(object sender, RoutedEventArgs e)
		{
			Connect();
		}

		private void ComboBoxDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
		}

		private void comBoxDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var selectedDeviceType = GetSelectedDeviceType();
			if (selectedDeviceType != null)
			{
				// Each type change refetches the firmware list and re-evaluates the upload button
				// against the new selection.
				listOfFirmware = GetFirmware(selectedDeviceType.Type);
				SetDeviceTypeImage(selectedDeviceType.Type, imgDeviceType);
				CheckUploadFirmwareButton();
			}
			else
			{
				imgDeviceType.Source = null;
			}
		}

		private void SetDeviceTypeImage(string deviceType, Image image)
		{
			try
			{
				// The image comes from a URL built from the type name; a failure building the Uri
				// or image clears the image instead of throwing.
				var imageUrl = string.Format("https://appapi.devices.example/common/images/devicetypes/{0}-512.png", deviceType);
				var img = new BitmapImage();
				img.BeginInit();
				img.UriSource = new Uri(imageUrl, UriKind.Absolute);
				img.EndInit();
				image.Source = img;
			}
			catch (Exception)
			{
				image.Source = null;
			}
		}

		private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
		}

		private string GetSerialLog()
		{
			return tbComLog.Text;
		}

		private void btnSendLog_Click(object sender, RoutedEventArgs e)
		{
			var input = new SendLogInput();
			input.UniqueId = tbUniqueId.Text;
			// The log sent is the full text currently shown in the serial log box, together with
			// the displayed unique id.
			input.Log = GetSerialLog();

			var retVal = new ApiManager().SendLog(input);

			MessageBox.Show(retVal.Message, "Send Diagnostic Log to Support", MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			var saveFileDialog = new SaveFileDialog();
			// The timestamp in the suggested file name uses the pattern "yyyy-dd-M--HH-mm-ss", so
			// day comes before an unpadded month.
			saveFileDialog.FileName = "PririLia log " + DateTime.Now.ToString("yyyy-dd-M--HH-mm-ss") + ".txt";
			if (saveFileDialog.ShowDialog() == true)
			{
				var log = GetSerialLog();

				File.WriteAllText(saveFileDialog.FileName, log);
			}
		}

		private void comBoxFirmware_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			CheckUploadFirmwareButton();
		}

		/// <summary>
		/// Upload is enabled only when a firmware, a device type and a non-empty firmware port are
		/// all selected; any one missing disables it.
		/// </summary>
		private void CheckUploadFirmwareButton()
		{
			var isValid = true;

			if (GetSelectedFirmware() == null)
			{
				isValid = false;
			}

			if (GetSelectedDeviceType() == null)
			{
				isValid = false;
			}

			var port = GetSelectedPortForFirmwareUpload();
			if (string.IsNullOrEmpty(port))
			{
				isValid = false;
			}

			btnUploadFirmware.IsEnabled = isValid;
		}

		private Firmware GetSelectedFirmware()
		{
			if (comBoxFirmware.SelectedItem == null) return null;

			return (Firmware)comBoxFirmware.SelectedItem;
		}

		private DeviceType GetSelectedDeviceType()
		{
			if (comBoxDevices.SelectedItem == null) return null;

			return (DeviceType)comBoxDevices.SelectedItem;
		}

		private string GetSelectedPortForFirmwareUpload()
		{
			if (cbFirmwarePorts.SelectedItem == null) return null;

			// Returns the item's ToString, which for the port lists is the port name string.
			return cbFirmwarePorts.SelectedItem.ToString();
		}

		private void cbFirmwarePorts_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			CheckUploadFirmwareButton();
		}

		private void Log(string text)
		{
			// Upload progress goes to the firmware tab's log box, separate from the serial log
			// written by Debug.
			tbLog.AppendText(text + Environment.NewLine);
			tbLog.ScrollToEnd();
		}

		private async void btnUploadFirmware_Click(object sender, RoutedEventArgs e)
		{
			// The close happens on another thread, so the upload path also closes the port again
			// if it is still open.
			CloseConnection();

			Log("Starting...");
			var firmware = GetSelectedFirmware();
			var fileName = DownloadFirmware(firmware);
			// A failed download has already shown an error box, so the handler just stops and
			// leaves the controls enabled.
			if (fileName == null) return;
			Log("Downloading Firmware...");

			var port = GetSelectedPortForFirmwareUpload();
			ShowHideElementsByFirmwareUploadAction(false);
			// The upload controls stay disabled across the await and are re-enabled afterwards,
			// even when the upload logged an error.
			await UploadFirmwareFromFile(fileName, port, firmware);
			ShowHideElementsByFirmwareUploadAction(true);
		}

		private void ShowHideElementsByFirmwareUploadAction(bool enabled)
		{
			btnUploadFirmware.IsEnabled = enabled;
			btnDownloadToDisk.IsEnabled = enabled;
			btnUploadLocalFirmware.IsEnabled = enabled;
			comBoxDevices.IsEnabled = enabled;
			comBoxFirmware.IsEnabled = enabled;
			cbFirmwarePorts.IsEnabled = enabled;
		}

		private async Task UploadFirmwareFromFile(string fileName, string port, Firmware firmware)
		{
			// The first tab, which holds the serial diagnostics, is disabled during the upload so
			// the port cannot be reopened meanwhile.
			var diagnosticTab = (TabItem)tabNavigation.Items[0];
			diagnosticTab.IsEnabled = false;

			try
			{
				Log("Starting...");
				logfileName = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
				logfileName = Path.Combine(logfileName, "PririLia Firmware upload log.txt");
				Log("Log:" + logfileName);

				Log("Uploading firmware to device. Please wait...");

				// File.Delete does not throw when the file is absent, so the first upload does not
				// fail here.
				File.Delete(logfileName);

				if (serial.IsOpen)
					serial.Close();

				// Mega2560 is the default board. Firmware from the API picks Micro for type
				// "V3S25" or any type containing "V3S26". A local file picks Micro when its name
				// contains 3.50, 3.60, 3.61, 3.70 or 3.71.
				var arduinoModel = ArduinoModel.Mega2560;

				if (firmware != null)
				{
					if (firmware.DeviceType == "V3S25" || firmware.DeviceType.Contains("V3S26"))
					{
						arduinoModel = ArduinoModel.Micro;
					}
				}
				else
				{
					if (fileName.Contains("3.50")) arduinoModel = ArduinoModel.Micro;
					if (fileName.Contains("3.61") || fileName.Contains("3.60")) arduinoModel = ArduinoModel.Micro;
					if (fileName.Contains("3.71") || fileName.Contains("3.70")) arduinoModel = ArduinoModel.Micro;
				}

				// The blocking upload runs on a pool thread so the UI stays responsive; an
				// exception inside it is rethrown at the await and logged by the catch below.
				await Task.Run(() =>
				{
					UploadFirmware(fileName, port, logfileName, arduinoModel);
				});

				Log("Upload finished.");
				MessageBox.Show("Upload finished!", "Firmware upload", MessageBoxButton.OK, MessageBoxImage.Asterisk);
			}
			catch (Exception ex)
			{
				Log(ex.Message);
			}

			// Reached after both success and a caught error, so the diagnostic tab is always
			// re-enabled.
			diagnosticTab.IsEnabled = true;
		}

		private void SendLogToSupport(string fileName)
		{
			var log = File.ReadAllText(fileName, Encoding.UTF8);
			var input = new SendLogInput();
			input.Log = log;

			new ApiManager().SendLog(input);
		}

		private string DownloadFirmware(Firmware firmware, string location = "")
		{
			// The local name is the link's last path segment, e.g. a link ending in
			// /files/fw350.hex saves as "fw350.hex".
			var fileName = GetFileNameFromUrl(firmware.DownloadLink);

			if (string.IsNullOrEmpty(location))
			{
				// Without a location the file goes to the application's base directory,
				// overwriting any earlier file of the same name.
				location = AppDomain.CurrentDomain.BaseDirectory;
			}

			fileName = Path.Combine(location, fileName);

			if (!DownloadFile(firmware.DownloadLink, fileName)) return null;
			Log("Firmware downloaded to " + fileName);
			return fileName;
		}

		private bool DownloadFile(string url, string file)
		{
			try
			{
				using (var client = new WebClient())
				{
					client.DownloadFile(url, file);
				}
			}
			catch (Exception ex)
			{
				// Any download error is shown to the user and reported as false rather than
				// thrown.
				MessageBox.Show(ex.Message, "Download", MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}

			return true;
		}

		private void UploadFirmware(string fileName, string port, string logFile, ArduinoModel arduinoModel)
		{
			var settings = new ArduinoSketchUploaderOptions
			{
				FileName = fileName,
				PortName = port,
				ArduinoModel = arduinoModel
			};

			// The logger writes uploader progress to the given file; UploadSketch blocks until the
			// board is written or throws.
			var uploader = new ArduinoSketchUploader(settings, new ArduinoUploaderLogger(logFile), null);

			uploader.UploadSketch();
		}

		private string GetFileNameFromUrl(string link)
		{
			var uri = new Uri(link);

			// Segments.Last returns the final path segment, which is the whole path text after the
			// last slash.
			return uri.Segments.Last();
		}

		private void CmdEnterKey(object sender, RoutedEventArgs e)
		{
			SendCommand();
		}

		private void btnConnect_Click(object sender, RoutedEventArgs e)
		{
			Connect();
		}

		private void btnSend_Click(object sender, RoutedEventArgs e)
		{
			SendCommand();
		}

		private void SendCommandCore(string command)
		{
			if (serial.IsOpen)
			{
				// WriteLine appends the port's NewLine, so each command reaches the device as one
				// terminated line.
				serial.WriteLine(command);
			}
		}

		private void SendCommand()
		{
			SendCommandCore(tbCommandInput.Text);
			// The input box is cleared even when the port is closed and nothing was sent.
			tbCommandInput.Text = "";
		}

		private void cbSerialPorts_DropDownOpened(object sender, EventArgs e)
		{
			ListSerialPorts();
		}

		private void cbFirmwarePorts_DropDownOpened(object sender, EventArgs e)
		{
			ListSerialPorts();
		}

		private void cbWakeUpSignal_Checked(object sender, RoutedEventArgs e) { }

		private void tbCommandInput_TextChanged(object sender, TextChangedEventArgs e) { }

		private void btnDownloadToDisk_Click(object sender, RoutedEventArgs e)
		{
			var firmware = GetSelectedFirmware();
			// Downloading to disk needs only a selected firmware; the chosen folder replaces the
			// default base directory.
			if (firmware != null)
				using (var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog())
				{
					folderBrowserDialog.RootFolder = Environment.SpecialFolder.Desktop;
					if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
						var file = folderBrowserDialog.SelectedPath;

						// The returned path is not used here; success is visible in the firmware
						// log and failure in an error box.
						DownloadFirmware(firmware, file);
					}
				}
		}

		private async void btnUploadLocalFirmware_Click(object sender, RoutedEventArgs e)
		{
			btnUploadLocalFirmware.IsEnabled = false;
			await UploadExistingFirmware();
			btnUploadLocalFirmware.IsEnabled = true;
		}

		private async Task UploadExistingFirmware()
		{
			var openFileDialog = new OpenFileDialog();
			openFileDialog.Filter = "HEX files (*.hex)|*.hex|All files (*.*)|*.*";
			openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
			openFileDialog.Title = "Select a downloaded Firmware HEX file";
			var result = openFileDialog.ShowDialog();
			if (result != null && result.Value)
			{
				var file = openFileDialog.FileName;
				var port = GetSelectedPortForFirmwareUpload();
				if (!string.IsNullOrEmpty(file))
				{
					// Null firmware makes UploadFirmwareFromFile choose the board model from the
					// file name.
					await UploadFirmwareFromFile(file, port, null);
				}
			}
		}

		private void tbCommandInput_TextChanged_1(object sender, TextChangedEventArgs e) { }

		private void tbCommandInput_KeyDown(object sender, KeyEventArgs e)
		{
			// While typing a command, Send becomes the default button instead of Connect, so Enter
			// in the window sends rather than reconnects.
			btnSend.IsDefault = true;
			btnConnect.IsDefault = false;
			if (e.Key == Key.Return)
			{
				// Focus is cleared before sending and restored afterwards, leaving the cursor in
				// the empty input box for the next command.
				Keyboard.ClearFocus();
				SendCommand();
				tbCommandInput.Focus();
			}
		}

		private void CheckDiagnosticToolVersion()
		{
			var diagnosticVersion = new ApiManager().GetLatestDiagnosticTool();
			if (diagnosticVersion.Success)
			{
				var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
				// The server version must parse as a System.Version; CompareTo above zero means
				// the server copy is newer, e.g. 1.3.0 against 1.2.5.
				var newVersion = new Version(diagnosticVersion.Result.Version);
				var bigger = newVersion.CompareTo(currentVersion);
				if (bigger > 0)
				{
					var message = string.Format(
						"New versions of the Diagnostic Tool {0} is available. Do you want to download it?",
						diagnosticVersion.Result.Version);
					// The download button and stored link stay available even if the user
					// declines, so the update can be fetched later with
					// btnDownloadNewVersion_Click.
					btnDownloadNewVersion.Visibility = Visibility.Visible;
					newVersionDownloadLink = diagnosticVersion.Result.DownloadUrl;
					if (MessageBox.Show(message, "Diagnostic Tool Upgrade", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) ==
					    MessageBoxResult.Yes)
					{
						var sfd = new SaveFileDialog();
						sfd.FileName = GetFileNameFromUrl(diagnosticVersion.Result.DownloadUrl);
						sfd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
						var result = sfd.ShowDialog();
						if (result != null && result.Value)
						{
							var fileName = sfd.FileName;
							if (!DownloadFile(diagnosticVersion.Result.DownloadUrl, fileName)) return;

							MessageBox.Show("New version of the Diagnostic Tool was downloaded. Click on the downloaded file to install it.", "Diagnostic Tool Upgrade", MessageBoxButton.OK, MessageBoxImage.Asterisk);
						}
					}
				}
			}
		}

		public string newVersionDownloadLink = "";

		private void PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// Blocks input only when it contains a run of non-digits followed by hyphens, e.g.
			// "a-" is rejected while "5" or "-" alone pass.
			var regex = new Regex("[^0-9]+[-]+");
			e.Handled = regex.IsMatch(e.Text);
		}

		private void ReceiveUploadLog(object sender, string text)
		{
			// Invoke waits for the UI thread to append the text, unlike Receive, which queues it
			// with BeginInvoke.
			Dispatcher.Invoke(DispatcherPriority.Send, new UpdateUiTextDelegate(WriteData), text);
		}

		/// <summary>
		/// DataReceived is raised on a port worker thread, so UI work is handed to the Dispatcher
		/// instead of touching controls here.
		/// </summary>
		private void Receive(object sender, SerialDataReceivedEventArgs e)
		{
			if (serial.IsOpen)
			{
				// ReadExisting returns whatever bytes are buffered, so a single device line can
				// arrive split across several calls.
				received_data = serial.ReadExisting();
				Dispatcher.BeginInvoke(DispatcherPriority.Send, new UpdateUiTextDelegate(WriteData), received_data);
			}
		}

		private void WriteData(string text)
		{
			tbComLog.AppendText(text);
			if (cbAutoScrol.IsChecked != null)
				if (cbAutoScrol.IsChecked.Value)
				{
					// Moving the caret to the end keeps the view at the bottom; with auto-scroll
					// off the text grows without moving the view.
					tbComLog.CaretIndex = tbComLog.Text.Length;
					tbComLog.ScrollToEnd();
				}

			// Parsing runs on every appended chunk, including Debug messages written by this
			// window.
			ParseData(text);
		}

		private void btnDataDebugOn_Click(object sender, RoutedEventArgs e)
		{
			SendCommandCore("datadebugon");
		}

		private void button_Click_1(object sender, RoutedEventArgs e)
		{
			SendCommandCore("datadebugoff");
		}

		private void btnGsmDebugOn_Click(object sender, RoutedEventArgs e)
		{
			SendCommandCore("gsmdebugon");
		}

		private void btnGsmDebugOff_Click(object sender, RoutedEventArgs e)
		{
			SendCommandCore("gsmdebugoff");
		}

		private void btnGetConfig_Click(object sender, RoutedEventArgs e)
		{
			SendCommandCore("getconfig");
		}

		private void cbScales_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Combo index 0 maps to scale 1. The shown readings are cleared so values from the
			// previous scale do not linger. The null checks let the handler run even while those
			// fields are still null.
			SelectedScale = cbScales.SelectedIndex + 1;
			if (tbCalibration != null)
				tbCalibration.Text = "";
			if (tbOffset != null)
				tbOffset.Text = "";
			if (tbWeight != null)
				tbWeight.Text = "";
		}

		private void btnTare_Click(object sender, RoutedEventArgs e)
		{
			// Command format is "tare" plus the scale number, e.g. "tare2".
			var command = "tare" + SelectedScale;
			SendCommandCore(command);
		}

		private void btnCalibrate_Click(object sender, RoutedEventArgs e)
		{
			var knownWeight = tbKnownWeight.Text;
			knownWeight = knownWeight.Replace(",", ".");
			// A comma decimal is turned into a dot, so known weight "1,5" on scale 2 sends
			// "calibrate2#1.5#".
			var command = "calibrate" + SelectedScale + "#" + knownWeight + "#";
			SendCommandCore(command);
		}

		private void btnSaveCalibration_Click(object sender, RoutedEventArgs e)
		{
			// Login is requested only when no token is held; a cancelled dialog or failed login
			// leaves the token empty and skips the save.
			if (string.IsNullOrEmpty(auth_token))
			{
				var diag = new LoginWindow();
				diag.Owner = this;
				diag.ShowDialog();
				if (diag.DialogResult == true)
				{
					var username = diag.tbUsername.Text;
					var password = diag.tbPassword.Password;

					var input = new ApiLoginInputModel();
					input.userNameOrEmailAddress = username;
					input.password = password;
					var token = new ApiManager().LoginBeeApi(input);
					if (!string.IsNullOrEmpty(token))
					{
						auth_token = token;
					}
					else
					{
						MessageBox.Show("Could not login!", "Login");
					}
				}
			}

			if (!string.IsNullOrEmpty(auth_token))
			{
				try
				{
					var calibrationRequest = new ScaleCalibrationInput();
					calibrationRequest.DeviceUniqueId = tbUniqueId.Text;
					calibrationRequest.ScaleNumber = SelectedScale;
					// Both fields must hold plain integers; empty or decimal text makes int.Parse
					// throw, and the catch shows the exception text.
					calibrationRequest.Calibration = int.Parse(tbCalibration.Text);
					calibrationRequest.Offset = int.Parse(tbOffset.Text);


					// The save uses the displayed unique id and the currently selected scale, so
					// the values must come from the connected device and scale.
					var succ = new ApiManager().SetScaleCalibration(calibrationRequest, auth_token);
					if (succ)
					{
						MessageBox.Show("Calibration successfully saved!", "Calibration");
					}
					else
					{
						MessageBox.Show("Failed to save!", "Calibration");
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.ToString());
				}
			}
		}

		private void tbComLog_TextChanged(object sender, TextChangedEventArgs e) { }

		private void btnReset_Click_1(object sender, RoutedEventArgs e)
		{
			SendCommandCore("reset");
		}

		private void btnSendData1_Click(object sender, RoutedEventArgs e)
		{
			SendCommandCore("senddata");
		}

		private void tbKnownWeight_TextChanged(object sender, TextChangedEventArgs e)
		{
			SetCalibrateButton();
		}

		private void SetCalibrateButton()
		{
			// The null checks let the constructor call this safely; the label shows the raw text,
			// e.g. "Calibrate to 2.5kg".
			if (btnCalibrate != null)
				if (tbKnownWeight != null)
				{
					btnCalibrate.Content = "Calibrate to " + tbKnownWeight.Text + "kg";
				}
		}

		private void tbSim_TextChanged(object sender, TextChangedEventArgs e) { }

		private void btnDownloadNewVersion_Click(object sender, RoutedEventArgs e)
		{
			// The link is set only when a newer version was found at startup; otherwise the click
			// does nothing.
			if (!string.IsNullOrEmpty(newVersionDownloadLink))
			{
				var sfd = new SaveFileDialog();
				sfd.FileName = GetFileNameFromUrl(newVersionDownloadLink);
				sfd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
				var result = sfd.ShowDialog();
				if (result != null && result.Value)
				{
					var fileName = sfd.FileName;
					if (!DownloadFile(newVersionDownloadLink, fileName)) return;

					MessageBox.Show(
						"New version of the Diagnostic Tool was downloaded. Click on the downloaded file to install it.",
						"Diagnostic Tool Upgrade", MessageBoxButton.OK, MessageBoxImage.Asterisk);
				}
			}
		}

		/// <summary>
		/// Signature used to marshal text to WriteData through the Dispatcher.
		/// </summary>
		private delegate void UpdateUiTextDelegate(string text);
	}
}
