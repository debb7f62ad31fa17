// Stand-in for WMI's device list (System.Management), for a machine without Windows. The
// Win32_PnPEntity query that the agent makes lists, in name order, the entries of the working
// directory named COM and a number, each with the Caption "Serial port <link target> (COM<n>)".
// A link there to a terminal device is a serial port that SerialPort opens by that name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
	public enum ImpersonationLevel
	{
		Impersonate
	}

	public enum AuthenticationLevel
	{
		Default
	}

	public class ConnectionOptions
	{
		public ImpersonationLevel Impersonation { get; set; }
		public AuthenticationLevel Authentication { get; set; }
		public bool EnablePrivileges { get; set; }
	}

	public class ManagementPath
	{
		public ManagementPath(string path)
		{
		}
	}

	public class ManagementScope
	{
		public ManagementPath Path { get; set; }
		public ConnectionOptions Options { get; set; }

		public void Connect()
		{
		}
	}

	public class ObjectQuery
	{
		public ObjectQuery(string query)
		{
		}
	}

	public class ManagementObject
	{
		private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

		public object this[string propertyName]
		{
			get { return _properties[propertyName]; }
		}

		internal ManagementObject(string caption)
		{
			_properties["Caption"] = caption;
		}
	}

	public class ManagementObjectSearcher : IDisposable
	{
		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
		{
		}

		public IEnumerable<ManagementObject> Get()
		{
			return Directory.GetFiles(Directory.GetCurrentDirectory(), "COM*")
				.Select(System.IO.Path.GetFileName)
				.Where(name => Regex.IsMatch(name, @"^COM\d+$"))
				.OrderBy(name => name, StringComparer.Ordinal)
				.Select(name => new ManagementObject($"Serial port {new FileInfo(name).LinkTarget} ({name})"));
		}

		public void Dispose()
		{
		}
	}
}
