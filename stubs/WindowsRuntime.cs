// Stand-in for the Windows Runtime types that the agent uses, for a machine without Windows.
// The AppServiceConnection stands for the app on the other end of the connection, through the
// console: each line of standard input is one request, a JSON object of string values; messages
// and responses are printed as "message: " and "response: " with their ValueSet as JSON; the end
// of standard input closes the service. A request completes when its handler returns or, where the
// handler took a deferral, when that deferral completes; a response sent after that fails and is not
// printed. Every operation here completes at once.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.Foundation
{
	public interface IAsyncOperation<TResult>
	{
		TaskAwaiter<TResult> GetAwaiter();
	}

	public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

	internal class TaskOperation<TResult> : IAsyncOperation<TResult>
	{
		private readonly Task<TResult> _task;

		public TaskOperation(Task<TResult> task)
		{
			_task = task;
		}

		public TaskAwaiter<TResult> GetAwaiter()
		{
			return _task.GetAwaiter();
		}
	}

	internal class CompletedOperation<TResult> : TaskOperation<TResult>
	{
		public CompletedOperation(TResult result) : base(Task.FromResult(result))
		{
		}
	}
}

namespace Windows.Foundation.Collections
{
	public class ValueSet : Dictionary<string, object>
	{
	}
}

namespace Windows.ApplicationModel
{
	public class Package
	{
		public static Package Current { get; } = new Package();
		public PackageId Id { get; } = new PackageId();
	}

	public class PackageId
	{
		public string FamilyName { get; } = AppDomain.CurrentDomain.FriendlyName;
	}
}

namespace Windows.ApplicationModel.AppService
{
	public enum AppServiceConnectionStatus
	{
		Success,
		AppNotInstalled,
		AppUnavailable,
		AppServiceUnavailable,
		Unknown
	}

	public enum AppServiceResponseStatus
	{
		Success,
		Failure
	}

	public class AppServiceResponse
	{
	}

	public class AppServiceClosedEventArgs
	{
	}

	public class AppServiceRequestReceivedEventArgs
	{
		public AppServiceRequest Request { get; internal set; }
		internal bool Deferred { get; private set; }

		public AppServiceDeferral GetDeferral()
		{
			Deferred = true;
			return new AppServiceDeferral(Request);
		}
	}

	public class AppServiceDeferral
	{
		private readonly AppServiceRequest _request;

		internal AppServiceDeferral(AppServiceRequest request)
		{
			_request = request;
		}

		public void Complete()
		{
			_request.Completed = true;
		}
	}

	public class AppServiceRequest
	{
		public ValueSet Message { get; internal set; }
		internal bool Completed { get; set; }

		public IAsyncOperation<AppServiceResponseStatus> SendResponseAsync(ValueSet message)
		{
			if (Completed)
			{
				return new CompletedOperation<AppServiceResponseStatus>(AppServiceResponseStatus.Failure);
			}

			AppServiceConnection.Print("response: ", message);
			return new CompletedOperation<AppServiceResponseStatus>(AppServiceResponseStatus.Success);
		}
	}

	public class AppServiceConnection
	{
		public string AppServiceName { get; set; }
		public string PackageFamilyName { get; set; }
		public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;
		public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

		public IAsyncOperation<AppServiceConnectionStatus> OpenAsync()
		{
			Task.Run(ReadRequests);
			return new CompletedOperation<AppServiceConnectionStatus>(AppServiceConnectionStatus.Success);
		}

		public IAsyncOperation<AppServiceResponse> SendMessageAsync(ValueSet message)
		{
			Print("message: ", message);
			return new CompletedOperation<AppServiceResponse>(new AppServiceResponse());
		}

		internal static void Print(string prefix, ValueSet message)
		{
			Console.WriteLine(prefix + JsonSerializer.Serialize(message));
		}

		private void ReadRequests()
		{
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				ValueSet message = new ValueSet();
				foreach (KeyValuePair<string, string> pair in JsonSerializer.Deserialize<Dictionary<string, string>>(line))
				{
					message.Add(pair.Key, pair.Value);
				}

				AppServiceRequest request = new AppServiceRequest { Message = message };
				AppServiceRequestReceivedEventArgs args = new AppServiceRequestReceivedEventArgs { Request = request };
				RequestReceived?.Invoke(this, args);
				if (!args.Deferred)
				{
					request.Completed = true;
				}
			}

			ServiceClosed?.Invoke(this, new AppServiceClosedEventArgs());
		}
	}
}
