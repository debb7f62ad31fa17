// Stand-in for the Bluetooth radio, through the Windows Runtime types that the agent uses. Every
// address answers with a device after a short lookup; which addresses are paired is kept for the
// life of the process, and each pairing or unpairing prints one "bluetooth: " line.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
	public class BluetoothDevice
	{
		public DeviceInformation DeviceInformation { get; private set; }

		public static IAsyncOperation<BluetoothDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
		{
			DeviceInformation information = new DeviceInformation { Pairing = new DeviceInformationPairing(bluetoothAddress) };
			BluetoothDevice device = new BluetoothDevice { DeviceInformation = information };
			return new TaskOperation<BluetoothDevice>(Task.Delay(100).ContinueWith(lookup => device));
		}
	}
}

namespace Windows.Devices.Enumeration
{
	public enum DevicePairingProtectionLevel
	{
		None
	}

	public enum DevicePairingResultStatus
	{
		Paired,
		AlreadyPaired
	}

	public enum DeviceUnpairingResultStatus
	{
		Unpaired
	}

	public class DevicePairingResult
	{
		public DevicePairingResultStatus Status { get; internal set; }
	}

	public class DeviceUnpairingResult
	{
		public DeviceUnpairingResultStatus Status { get; internal set; }
	}

	public class DeviceInformation
	{
		public DeviceInformationPairing Pairing { get; internal set; }
	}

	public class DeviceInformationPairing
	{
		private static readonly HashSet<ulong> PairedAddresses = new HashSet<ulong>();
		private readonly ulong _address;

		internal DeviceInformationPairing(ulong address)
		{
			_address = address;
		}

		public bool IsPaired
		{
			get { return PairedAddresses.Contains(_address); }
		}

		public IAsyncOperation<DevicePairingResult> PairAsync(DevicePairingProtectionLevel minProtectionLevel)
		{
			DevicePairingResultStatus status = PairedAddresses.Add(_address)
				? DevicePairingResultStatus.Paired
				: DevicePairingResultStatus.AlreadyPaired;
			Console.WriteLine($"bluetooth: {status.ToString().ToLowerInvariant()} {_address}");
			return new CompletedOperation<DevicePairingResult>(new DevicePairingResult { Status = status });
		}

		/// <summary>
		/// Unpairing an address that is not paired still reports Unpaired in this stub, where
		/// Windows reports AlreadyUnpaired.
		/// </summary>
		public IAsyncOperation<DeviceUnpairingResult> UnpairAsync()
		{
			PairedAddresses.Remove(_address);
			Console.WriteLine($"bluetooth: unpaired {_address}");
			return new CompletedOperation<DeviceUnpairingResult>(new DeviceUnpairingResult { Status = DeviceUnpairingResultStatus.Unpaired });
		}
	}

	public class DeviceInformationCustomPairing
	{
	}

	public class DevicePairingRequestedEventArgs
	{
		/// <summary>
		/// Accept does nothing in this stub; in Windows it accepts a custom pairing request.
		/// </summary>
		public void Accept()
		{
		}
	}
}
