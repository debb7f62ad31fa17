/*
 * Runs as a console process that opens a connection to an app service in its own package and
 * serves its requests, bridging them to Bluetooth pairing and a serial port. Main starts the
 * asynchronous connection and then blocks on an event that the close handler or a failed open
 * sets. Each request carries an action and a value: "pairing" unpairs and then re-pairs the
 * Bluetooth device at that address, "connectSerial" probes COM ports found through WMI until one
 * answers with "SEACRAFT", "writeSerial" sends the value to that port, and "disconnectSerial"
 * closes it. Serial input is buffered until a port answers the probe, and after that each chunk is
 * forwarded as a "serial" message. Static fields hold the connection, port, buffer and reporting
 * flag that these handlers share.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Management;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Foundation.Collections;
using Windows.Foundation;
using System.Threading;

namespace WinBTAgent
{
	public class Program
	{
		private static AppServiceConnection _connection = null;
		/// <summary>
		/// Signalled to let Main return and end the process.
		/// </summary>
		private static AutoResetEvent _appServiceExit;
		/// <summary>
		/// Guards the buffer and reporting flag, which the DataReceived handler and the connect
		/// loop both touch.
		/// </summary>
		private static object _lockObject = new object();
		private static SerialPort _serialPort;
		/// <summary>
		/// Collects serial text while reporting is off, so the connect loop can search it for the
		/// handshake reply.
		/// </summary>
		private static volatile string _currentDataBuffer;
		/// <summary>
		/// Stays false until a port has answered the probe; while false, incoming text is buffered
		/// instead of forwarded.
		/// </summary>
		private static bool _reportSerialData = false;

		private static void Main(string[] args)
		{
			_appServiceExit = new AutoResetEvent(false);
			InitializeAppServiceConnection();
			// Main blocks here until ServiceClosed or a failed open sets the event. Without the wait
			// the process would exit before the asynchronous connection opens or any request arrives.
			_appServiceExit.WaitOne();
		}

		/// <summary>
		/// Being async void, its outcome reaches Main only through _appServiceExit. Handlers are
		/// attached before OpenAsync so they are in place as soon as the connection opens, and
		/// every failure status sets the event so the process exits.
		/// </summary>
		private static async void InitializeAppServiceConnection()
		{
			_connection = new AppServiceConnection();
			_connection.AppServiceName = "SeaCraftWinBTService";
			_connection.PackageFamilyName = Package.Current.Id.FamilyName;
			_connection.RequestReceived += Connection_RequestReceived;
			_connection.ServiceClosed += Connection_ServiceClosed;

			AppServiceConnectionStatus status = await _connection.OpenAsync();
			switch (status)
			{
				case AppServiceConnectionStatus.Success:
					Console.ForegroundColor = ConsoleColor.Green;
					Console.WriteLine("Connection established - waiting for requests..");
					Console.WriteLine();
					break;

				case AppServiceConnectionStatus.AppNotInstalled:
					Console.ForegroundColor = ConsoleColor.Red;
					Console.WriteLine("The app AppServicesProvider is not installed.");
					_appServiceExit.Set();
					return;

				case AppServiceConnectionStatus.AppUnavailable:
					Console.ForegroundColor = ConsoleColor.Red;
					Console.WriteLine("The app AppServicesProvider is not available.");
					_appServiceExit.Set();
					return;

				case AppServiceConnectionStatus.AppServiceUnavailable:
					Console.ForegroundColor = ConsoleColor.Red;
					Console.WriteLine(
						$"The app AppServicesProvider is installed but it does not provide the app service {_connection.AppServiceName}.");
					_appServiceExit.Set();
					return;

				case AppServiceConnectionStatus.Unknown:
					Console.ForegroundColor = ConsoleColor.Red;
					Console.WriteLine(
						$"An unknown error occurred while we were trying to open an AppServiceConnection.");
					_appServiceExit.Set();
					break;
			}
		}

		/// <summary>
		/// The provider closing the connection releases Main's wait and ends the process.
		/// </summary>
		private static void Connection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
		{
			_appServiceExit.Set();
		}

		/// <summary>
		/// Only a successful pairing gets a direct response on the request. Pairing and write
		/// failures go back as separate "error" messages over the connection, and the serial
		/// requests complete the deferral without any response.
		/// </summary>
		private static async void Connection_RequestReceived(AppServiceConnection sender,
			AppServiceRequestReceivedEventArgs args)
		{
			// The deferral keeps the request open across the awaits below.
			AppServiceDeferral messageDeferral = args.GetDeferral();
			ValueSet messageValueSet = args.Request.Message;
			// A message lacking either key gets an "Unknown Request" error response.
			if (!(messageValueSet.ContainsKey("request") && messageValueSet.ContainsKey("lastDevice")))
			{
				await SendUnknownRequestErrorAsync(args.Request, "'request' key was missing from the request message");
				messageDeferral.Complete();
				return;
			}

			string request = (string)messageValueSet["request"];
			string lastDevice = (string)messageValueSet["lastDevice"];
			if (request == "pairing")
			{
				try
				{
					// lastDevice is parsed as a decimal Bluetooth address. A parse, lookup or pairing
					// failure lands in the catch below, which reports it to the app.
					BluetoothDevice device = await BluetoothDevice.FromBluetoothAddressAsync(ulong.Parse(lastDevice));
					// If no device is found for the address, nothing is paired and "ok" is still
					// returned.
					if (device != null)
					{
						// Unpairing first forces a fresh pairing even when the device is already
						// paired.
						await tryUnpair(device.DeviceInformation);
						if (!await PairDevice(device.DeviceInformation))
						{
							throw new Exception("Device " + lastDevice + " could not be paired");
						}
					}

					await SendOKResultAsync(args.Request);
				}
				catch (Exception x)
				{
					await SendErrorMessageToOtherConnection("Pairing: " + x.Message);
					Console.WriteLine(x);
				}
			}
			else if (request == "connectSerial")
			{
				try
				{
					await ConnectSerialDevice();
				}
				catch (Exception x)
				{
					Console.WriteLine(x);
				}
			}
			else if (request == "writeSerial")
			{
				try
				{
					await SerialWrite(lastDevice);
				}
				catch (Exception x)
				{
					await SendErrorMessageToOtherConnection("WriteSerial: " + x.Message);
					Console.WriteLine(x);
				}
			}
			else if (request == "disconnectSerial")
			{
				try
				{
					DisconnectSerialDevice();
				}
				catch (Exception x)
				{
					Console.WriteLine(x);
				}
			}


			Console.ForegroundColor = ConsoleColor.Cyan;
			Console.WriteLine($"Received message '{request}' with value '{lastDevice}'");
			messageDeferral.Complete();
		}

		/// <summary>
		/// Does nothing when no port exists. The flag is cleared and the handler detached before
		/// closing, so nothing more is forwarded or buffered.
		/// </summary>
		public static void DisconnectSerialDevice()
		{
			if (_serialPort == null)
			{
				return;
			}

			_reportSerialData = false;
			_serialPort.DataReceived -= SerialPortOnDataReceived;
			// if interface is actually connected, close it. 
			if (_serialPort.IsOpen)
			{
				try
				{
					_serialPort.Close();
				}
				catch (Exception)
				{
					// already closed, continue
				}
			}

			// With the field set to null, the next connect builds a new SerialPort.
			_serialPort.Dispose();
			_serialPort = null;
		}

		/// <summary>
		/// Takes whatever text is currently available and either buffers it for the handshake or
		/// sends it on as a "serial" message. Exceptions are caught here because nothing awaits an
		/// async void handler.
		/// </summary>
		private static async void SerialPortOnDataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			try
			{
				string newData = _serialPort.ReadExisting();
				System.Console.WriteLine("Received data: " + newData);
				// The flag is read and the text buffered under the lock that the connect loop holds
				// while it takes the handshake reply, so no chunk lands in between and is lost.
				bool reportSerialData;
				lock (_lockObject)
				{
					reportSerialData = _reportSerialData;
					if (!reportSerialData)
					{
						_currentDataBuffer += newData;
					}
				}

				if (reportSerialData)
				{
					ValueSet serialData = new ValueSet();
					serialData.Add("type", "serial");
					serialData.Add("value", newData);
					_currentDataBuffer = String.Empty;
					await _connection.SendMessageAsync(serialData);
				}
			}
			catch (Exception ex)
			{
				System.Console.WriteLine(ex);
			}
		}

		public class COMPortInfo
		{
			public string Name { get; set; }
			public string Description { get; set; }

			internal class ProcessConnection
			{
				/// <summary>
				/// Impersonates the caller with privileges enabled for the WMI query below.
				/// </summary>
				public static ConnectionOptions ProcessConnectionOptions()
				{
					ConnectionOptions options = new ConnectionOptions();
					options.Impersonation = ImpersonationLevel.Impersonate;
					options.Authentication = AuthenticationLevel.Default;
					options.EnablePrivileges = true;
					return options;
				}

				/// <summary>
				/// Connect runs immediately, so an unreachable namespace throws here rather than at
				/// query time.
				/// </summary>
				public static ManagementScope ConnectionScope(string machineName, ConnectionOptions options, string path)
				{
					ManagementScope connectScope = new ManagementScope();
					connectScope.Path = new ManagementPath(@"\\" + machineName + path);
					connectScope.Options = options;
					connectScope.Connect();
					return connectScope;
				}
			}

			/// <summary>
			/// Scans every Plug and Play entity and keeps those whose caption contains "(COM". For
			/// example, the caption "USB Serial Device (COM3)" gives "(COM3)" from its last "(COM",
			/// then "COM3" once the parentheses are removed; Description keeps the full caption.
			/// </summary>
			public static List<COMPortInfo> GetCOMPortsInfo()
			{
				List<COMPortInfo> comPortInfoList = new List<COMPortInfo>();

				ConnectionOptions options = ProcessConnection.ProcessConnectionOptions();
				ManagementScope connectionScope =
					ProcessConnection.ConnectionScope(Environment.MachineName, options, @"\root\CIMV2");

				ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM Win32_PnPEntity");
				ManagementObjectSearcher comPortSearcher = new ManagementObjectSearcher(connectionScope, objectQuery);

				using (comPortSearcher)
				{
					string caption = null;
					foreach (ManagementObject obj in comPortSearcher.Get())
					{
						if (obj != null)
						{
							object captionObj = obj["Caption"];
							if (captionObj != null)
							{
								caption = captionObj.ToString();
								if (caption.Contains("(COM"))
								{
									COMPortInfo comPortInfo = new COMPortInfo();
									comPortInfo.Name = caption.Substring(caption.LastIndexOf("(COM")).Replace("(", string.Empty)
										.Replace(")", string.Empty);
									comPortInfo.Description = caption;
									comPortInfoList.Add(comPortInfo);
								}
							}
						}
					}
				}

				return comPortInfoList;
			}
		}

		/// <summary>
		/// Any failure while sending is swallowed, so reporting an error never throws into the
		/// caller.
		/// </summary>
		public static async Task SendErrorMessageToOtherConnection(string error)
		{
			try
			{
				ValueSet errorMsg = new ValueSet();
				errorMsg.Add("type", "error");
				errorMsg.Add("value", error);
				await _connection.SendMessageAsync(errorMsg);
			}
			catch
			{
				// ignore
			}
		}

		/// <summary>
		/// When no port exists, the resulting exception is caught here and reported like any other
		/// write failure, including a timeout after WriteTimeout.
		/// </summary>
		public static async Task SerialWrite(string toWrite)
		{
			try
			{
				_serialPort.Write(toWrite);
			}
			catch (Exception ex)
			{
				await SendErrorMessageToOtherConnection("An error occurred while sending data:" + ex);
			}
		}

		public static async Task ConnectSerialDevice()
		{
			// Clears reporting first, so replies to the probes below are buffered rather than
			// forwarded.
			_reportSerialData = false;
			List<COMPortInfo> comPorts = null;
			try
			{
				comPorts = COMPortInfo.GetCOMPortsInfo();
			}
			catch (Win32Exception x)
			{
				await SendErrorMessageToOtherConnection("Error while enumerating COM ports " + x.Message);
			}

			// Null only when enumeration threw a Win32Exception; other exception types propagate
			// to the caller. An empty list passes this check and ends in the "no serial port"
			// error below.
			if (comPorts == null)
			{
				await SendErrorMessageToOtherConnection("No serial ports found");
				return;
			}

			// Any earlier port is closed, disposed and set to null, so the check below always
			// creates a fresh SerialPort.
			DisconnectSerialDevice();
			if (_serialPort == null)
			{
				_serialPort = new SerialPort();
				_serialPort.DataReceived += SerialPortOnDataReceived;
				_serialPort.WriteBufferSize = 100;
				_serialPort.WriteTimeout = 1000;
				_serialPort.ReadTimeout = 1000;
				_serialPort.ErrorReceived += _serialPort_ErrorReceived;
			}

			// Ports are tried in enumeration order at 115200 baud, 8 data bits, one stop bit and
			// no parity. The first port whose reply contains "SEACRAFT" stays open and ends the
			// loop.
			foreach (COMPortInfo comPortInfo in comPorts)
			{
				_serialPort.PortName = comPortInfo.Name;
				_serialPort.BaudRate = 115200;
				_serialPort.DataBits = 8;
				_serialPort.StopBits = StopBits.One;
				_serialPort.Parity = Parity.None;
				_serialPort.ParityReplace = 75;

				try
				{
					_serialPort.Open();
				}
				catch (Exception x)
				{
					await SendErrorMessageToOtherConnection("Error while opening COM port " + comPortInfo.Name + " - "  + x.Message);
				}

				// An open failure has already been reported, and the loop moves on to the next
				// port.
				if (_serialPort.IsOpen)
				{
					await SerialWrite("@T #");
					// Blocks for 700 ms while the DataReceived handler fills the buffer with the
					// reply.
					System.Threading.Thread.Sleep(700);
					if ((_currentDataBuffer ?? String.Empty).IndexOf("SEACRAFT", StringComparison.Ordinal) >= 0)
					{
						string response;
						// Taking the reply, clearing the buffer and switching reporting on happen
						// under one lock, so any later chunk is forwarded rather than left in the
						// buffer.
						lock (_lockObject)
						{
							response = _currentDataBuffer;
							_currentDataBuffer = String.Empty;
							_reportSerialData = true;
						}
						ValueSet serialData = new ValueSet();
						serialData.Add("type", "status");
						serialData.Add("value", "connected " + response);
						await _connection.SendMessageAsync(serialData);
						break;
					}
					else
					{
						// A reply without the marker is discarded, and the port is closed before
						// the same object is pointed at the next name.
						_currentDataBuffer = String.Empty;
						_serialPort.Close();
					}
				}

			}

			// Reached with the port closed when no port answered, including when the list was
			// empty.
			if (!_serialPort.IsOpen)
			{
				await SendErrorMessageToOtherConnection("No serial port returned SEACRAFT manifest data");
			}
		}

		/// <summary>
		/// Logs the serial error type and forwards it to the app as an "error" message.
		/// </summary>
		private static async void _serialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
		{
			System.Console.WriteLine("Serial error:" + e.EventType.ToString());
			await SendErrorMessageToOtherConnection("Serial error:" + e.EventType.ToString());
		}

		/// <summary>
		/// Makes up to five unpair attempts, waiting 2 s after each one that fails, and stops as
		/// soon as one reports Unpaired. IsPaired is read once, so an unpaired device costs no
		/// calls. Failing all five is silent, and the caller still attempts pairing.
		/// </summary>
		public static async Task tryUnpair(DeviceInformation deviceInfo)
		{
			bool isPaired = deviceInfo.Pairing.IsPaired;
			uint retries = 0;
			while (isPaired && retries < 5)
			{
				DeviceUnpairingResult devUnpairingResult = await deviceInfo.Pairing.UnpairAsync();
				if (devUnpairingResult.Status == DeviceUnpairingResultStatus.Unpaired)
				{
					isPaired = false;
				}
				else
				{
					retries = retries + 1;
					await Task.Delay(2000);
				}
			}
		}

		/// <summary>
		/// Makes up to five PairAsync calls with no protection level, waiting 2 s after each
		/// failure, which adds at most about 10 s of delay. Returns true on Paired or AlreadyPaired
		/// and false after the fifth failure.
		/// </summary>
		private static async Task<bool> PairDevice(DeviceInformation deviceInfo)
		{
			bool isPaired = deviceInfo.Pairing.IsPaired;
			bool pairErrorResolved = false;
			uint retries = 0;
			while (!pairErrorResolved && retries < 5)
			{
				DevicePairingResult devPairingResult =
					await deviceInfo.Pairing.PairAsync(DevicePairingProtectionLevel.None);
				if (devPairingResult.Status == DevicePairingResultStatus.Paired ||
				    devPairingResult.Status == DevicePairingResultStatus.AlreadyPaired)
				{
					pairErrorResolved = true;
				}
				else
				{
					retries = retries + 1;
					await Task.Delay(2000);
				}
			}

			return pairErrorResolved;
		}

		/// <summary>
		/// Accepts every custom pairing request it receives.
		/// </summary>
		private static void PairingRequestedHandler(DeviceInformationCustomPairing sender,
			DevicePairingRequestedEventArgs args)
		{
			args.Accept();
		}

		/// <summary>
		/// The reason text is only logged, and the response carries a fixed "Unknown Request"
		/// error. The console colour is restored before the pending send is returned for the caller
		/// to await.
		/// </summary>
		private static IAsyncOperation<AppServiceResponseStatus> SendUnknownRequestErrorAsync(
			AppServiceRequest request,
			string requestString)
		{
			ConsoleColor lastColor = Console.ForegroundColor;
			Console.ForegroundColor = ConsoleColor.Red;

			Console.WriteLine($"Received unknown request: \"{requestString}\"");

			string result = "Unknown Request";
			ValueSet response = new ValueSet();
			response.Add("error", result);
			Console.WriteLine($"Sending error message: \"{result}\"");
			Console.WriteLine();

			Console.ForegroundColor = lastColor;

			return request.SendResponseAsync(response);
		}

		/// <summary>
		/// Uses the same pattern, responding with status "ok".
		/// </summary>
		private static IAsyncOperation<AppServiceResponseStatus> SendOKResultAsync(AppServiceRequest request)
		{
			ConsoleColor lastColor = Console.ForegroundColor;
			Console.ForegroundColor = ConsoleColor.Red;

			string result = "ok";
			ValueSet response = new ValueSet();
			response.Add("status", result);
			Console.WriteLine($"Sending message: \"{result}\"");
			Console.WriteLine();

			Console.ForegroundColor = lastColor;

			return request.SendResponseAsync(response);
		}
	}
}
