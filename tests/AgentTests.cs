/*
 * Runs the built agent as a child process in a fresh temporary directory for each test and drives
 * it through its standard input, one JSON request per line, checking the "bluetooth: ", "message:
 * " and "response: " lines it prints. Agent turns the output into one queue that Until and Next
 * consume in order, so a line read by one call is gone for the next. Each test ends by closing the
 * input so the agent exits, and Dispose kills whatever still runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace WinBTAgent.Tests
{
	/// <summary>
	/// Starts the built agent as its own process in a working directory, as the app does, and reads
	/// what it prints line by line.
	/// </summary>
	internal sealed class Agent : IDisposable
	{
		private readonly Process _process;
		/// <summary>
		/// Filled by the output event on another thread and drained by Until, so lines wait here
		/// until a test reads them.
		/// </summary>
		private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

		public Agent(string workingDirectory)
		{
			// The agent's DLL is expected beside the test assembly and runs under dotnet; only
			// standard input and output are redirected, so standard error goes to the test
			// runner's console.
			ProcessStartInfo startInfo = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "WinBTAgent.dll"));
			startInfo.WorkingDirectory = workingDirectory;
			startInfo.RedirectStandardInput = true;
			startInfo.RedirectStandardOutput = true;
			_process = Process.Start(startInfo);
			_process.OutputDataReceived += (sender, args) =>
			{
				// A null Data marks the end of the output stream and is not a line.
				if (args.Data != null)
				{
					_lines.Add(args.Data);
				}
			};
			_process.BeginOutputReadLine();
			// Waits for the agent's ready line and discards every line before it, so a test's
			// first Until starts with the output of its first request.
			Until("Connection established - waiting for requests..");
		}

		public void Send(string request)
		{
			_process.StandardInput.WriteLine(request);
			_process.StandardInput.Flush();
		}

		/// <summary>Reads lines up to and including the next one that starts with the prefix.</summary>
		public List<string> Until(string prefix)
		{
			List<string> lines = new List<string>();
			string line;
			do
			{
				// Each line has 20 seconds to arrive; on timeout the assertion fails with the
				// lines read so far, which shows where the agent stopped.
				Assert.True(_lines.TryTake(out line, TimeSpan.FromSeconds(20)),
					$"No line starting with '{prefix}' after:\n{string.Join("\n", lines)}");
				lines.Add(line);
			}
			while (!line.StartsWith(prefix, StringComparison.Ordinal));

			return lines;
		}

		/// <summary>Reads up to the next "message: " or "response: " line and returns its values.</summary>
		public Dictionary<string, string> Next(string prefix)
		{
			// Until's last line is the one with the prefix; for example, response:
			// {"error":"Unknown Request"} becomes a dictionary with the key error and the value
			// Unknown Request. Values that are not JSON strings make the deserialization throw.
			return JsonSerializer.Deserialize<Dictionary<string, string>>(Until(prefix).Last().Substring(prefix.Length));
		}

		public void CloseInput()
		{
			// Closing standard input ends the agent's request loop; the process must then exit
			// within 20 seconds.
			_process.StandardInput.Close();
			Assert.True(_process.WaitForExit(20000), "The agent did not exit after its standard input closed");
		}

		public void Dispose()
		{
			// Kills an agent that is still running, as after a failed assertion, so no process
			// outlives the test.
			if (!_process.HasExited)
			{
				_process.Kill();
			}
		}
	}

	public class AgentTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so every test gets its own directory, which
		/// Dispose deletes with everything in it.
		/// </summary>
		private readonly string _directory = Directory.CreateTempSubdirectory("winbtagent").FullName;
		private Process _instrument;

		public void Dispose()
		{
			// Null when the test never started the instrument.
			_instrument?.Kill();
			Directory.Delete(_directory, true);
		}

		private void StartInstrument()
		{
			ProcessStartInfo startInfo = new ProcessStartInfo("python3", Path.Combine(AppContext.BaseDirectory, "instrument.py") + " COM3");
			startInfo.WorkingDirectory = _directory;
			_instrument = Process.Start(startInfo);
			// Polls every 50 ms, up to 100 times (about 5 s), for a COM3 entry in the directory;
			// if none appears the loop just ends and the test goes on.
			for (int i = 0; i < 100 && !File.Exists(Path.Combine(_directory, "COM3")); i++)
			{
				Thread.Sleep(50);
			}
		}

		[Fact]
		public void RequestsWithoutTheirKeysAreUnknownAndClosingInputEndsTheAgent()
		{
			using Agent agent = new Agent(_directory);
			// One request lacks lastDevice and the next lacks the request key; each gets the same
			// error response.
			agent.Send("{\"request\":\"pairing\"}");
			Assert.Equal("Unknown Request", agent.Next("response: ")["error"]);
			agent.Send("{\"lastDevice\":\"123456789012\"}");
			Assert.Equal("Unknown Request", agent.Next("response: ")["error"]);
			agent.CloseInput();
		}

		[Fact]
		public void PairingUnpairsAPairedDeviceFirstAndSkipsAnAddressThatIsNoNumber()
		{
			using Agent agent = new Agent(_directory);
			agent.Send("{\"request\":\"pairing\",\"lastDevice\":\"123456789012\"}");
			List<string> first = agent.Until("response: ");
			Assert.Equal(new[] { "bluetooth: paired 123456789012", "response: {\"status\":\"ok\"}" },
				first.Where(line => line.StartsWith("bluetooth: ") || line.StartsWith("response: ")));

			// The address is still paired from the first request in this agent process, so the
			// agent unpairs it before pairing again.
			agent.Send("{\"request\":\"pairing\",\"lastDevice\":\"123456789012\"}");
			List<string> second = agent.Until("response: ");
			Assert.Equal(new[] { "bluetooth: unpaired 123456789012", "bluetooth: paired 123456789012", "response: {\"status\":\"ok\"}" },
				second.Where(line => line.StartsWith("bluetooth: ") || line.StartsWith("response: ")));

			// A lastDevice that is not a number gets no response line of its own: the first
			// response read belongs to the next request, and a FormatException line comes before
			// it.
			agent.Send("{\"request\":\"pairing\",\"lastDevice\":\"abc\"}");
			agent.Send("{\"request\":\"pairing\"}");
			List<string> afterBadAddress = agent.Until("response: ");
			Assert.Contains(afterBadAddress, line => line.StartsWith("System.FormatException"));
			Assert.Equal("response: {\"error\":\"Unknown Request\"}", afterBadAddress.Last());
			agent.CloseInput();
		}

		[Fact]
		public void SerialRequestsConnectWriteAndDisconnectTheInstrument()
		{
			StartInstrument();
			using Agent agent = new Agent(_directory);
			agent.Send("{\"request\":\"connectSerial\",\"lastDevice\":\"\"}");
			Dictionary<string, string> status = agent.Next("message: ");
			Assert.Equal("status", status["type"]);
			Assert.StartsWith("connected ", status["value"]);
			Assert.EndsWith(" manifest: instrument stand-in\r\n", status["value"]);

			agent.Send("{\"request\":\"writeSerial\",\"lastDevice\":\"ping#\"}");
			Dictionary<string, string> echo = agent.Next("message: ");
			Assert.Equal("serial", echo["type"]);
			Assert.Equal("ping#", echo["value"]);

			// The first message after the disconnect has to be of type error, from writing with no
			// port open.
			agent.Send("{\"request\":\"disconnectSerial\",\"lastDevice\":\"\"}");
			agent.Send("{\"request\":\"writeSerial\",\"lastDevice\":\"ping#\"}");
			Assert.Equal("error", agent.Next("message: ")["type"]);
			agent.CloseInput();
		}

		[Fact]
		public void ConnectSerialReportsMissingAndFailingPortsAndConnectsOnTheNextOne()
		{
			using Agent agent = new Agent(_directory);
			agent.Send("{\"request\":\"connectSerial\",\"lastDevice\":\"\"}");
			// With no COM entries in the directory yet, no port answers; the pattern accepts any
			// upper-case word in the message.
			Assert.Matches("^No serial port returned [A-Z]+ manifest data$", agent.Next("message: ")["value"]);

			// COM1 sorts before COM3 in ordinal order, so the agent tries the link to /dev/null
			// first; the test expects opening it to fail, the agent to report that error and then
			// to connect to COM3 within the same request.
			File.CreateSymbolicLink(Path.Combine(_directory, "COM1"), "/dev/null");
			StartInstrument();
			agent.Send("{\"request\":\"connectSerial\",\"lastDevice\":\"\"}");
			Dictionary<string, string> error = agent.Next("message: ");
			Assert.Equal("error", error["type"]);
			Assert.StartsWith("Error while opening COM port COM1 - ", error["value"]);
			Assert.StartsWith("connected ", agent.Next("message: ")["value"]);
			agent.CloseInput();
		}
	}
}
