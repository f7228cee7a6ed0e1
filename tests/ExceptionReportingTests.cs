using System;
using System.IO;
using System.Net;
using System.Web.Services.Protocols;
using ExceptionReportingClient = MIROTOR.WebServices.Support.ExceptionReporting;
using Xunit;

namespace TelsaRio.Tests
{
	public class ExceptionReportingTests : IDisposable
	{
		private readonly string _folder = Temp.Folder();
		private readonly StandIn _service;
		private readonly ExceptionReportingClient _client = new ExceptionReportingClient();

		public ExceptionReportingTests()
		{
			_service = new StandIn("ExceptionReporting.exe", "--folder " + _folder, "stand-in on");
			_client.Url = "http://127.0.0.1:" + _service.Port + "/WebServices/Support/ExceptionReporting.asmx";
		}

		public void Dispose()
		{
			_service.Dispose();
		}

		private int Submit(string notes)
		{
			return _client.SubmitException("Customer", "TelsaRio", "user", notes, DateTime.UtcNow, "High", "System.IO.IOException", "Tests", "disk gone", "stack");
		}

		[Fact]
		public void ReportsAreNumberedDebugFilesStoredAndTheAddressEchoed()
		{
			// Reports are numbered in order, whether sent synchronously or through Begin and End;
			// report 1 is written to exception-1.txt.
			Assert.Equal(1, Submit("first"));
			IAsyncResult pending = _client.BeginSubmitException("Customer", "TelsaRio", "user", "second", DateTime.UtcNow, "High", "T", "S", "M", "D", null, null);
			Assert.Equal(2, _client.EndSubmitException(pending));
			Assert.Contains("usersNotes: first", File.ReadAllText(Path.Combine(_folder, "exception-1.txt")));

			// Debug info is stored byte for byte under the file name it was sent with.
			_client.SubmitDebugInfo("Customer", "TelsaRio", "user", DateTime.UtcNow, "log", "debug.log", new byte[] { 0, 1, 2, 255 });
			_client.EndSubmitDebugInfo(_client.BeginSubmitDebugInfo("Customer", "TelsaRio", "user", DateTime.UtcNow, "log", "other.log", new byte[] { 9 }, null, null));
			Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes(Path.Combine(_folder, "debug.log")));
			Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(Path.Combine(_folder, "other.log")));

			// The client calls over loopback, so the echoed address is 127.0.0.1.
			Assert.Equal("127.0.0.1", _client.EchoIP());
			Assert.Equal("127.0.0.1", _client.EndEchoIP(_client.BeginEchoIP(null, null)));
		}

		[Fact]
		public void FaultsAndUnreachableServicesRaiseToTheCaller()
		{
			// A file name leading out of the folder comes back as a SOAP fault that quotes the
			// name.
			SoapException fault = Assert.Throws<SoapException>(() => _client.SubmitDebugInfo("Customer", "TelsaRio", "user", DateTime.UtcNow, "log", "../escape.log", new byte[] { 1 }));
			Assert.Contains("'../escape.log'", fault.Message);

			// No service listens on this free port, so the call fails with WebException.
			_client.Url = "http://127.0.0.1:" + StandIn.FreePort() + "/WebServices/Support/ExceptionReporting.asmx";
			Assert.Throws<WebException>(() => Submit("lost"));
		}
	}
}
