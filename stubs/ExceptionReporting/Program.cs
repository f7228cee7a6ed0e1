// Stand-in for the support web service behind MIROTOR.WebServices.Support.ExceptionReporting:
// an HttpListener on 127.0.0.1 that reads the SOAP 1.1 requests the client sends and answers
// them in kind. SubmitException stores the report and returns its number, SubmitDebugInfo stores
// the file under its name, EchoIP returns the caller's address; anything else is a SOAP fault.
//
//   ExceptionReporting.exe --port N --folder DIR
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace ExceptionReporting
{
	public class Program
	{
		private const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
		private const string Tempuri = "http://tempuri.org/";

		private static string _folder;
		private static int _reports;

		public static int Main(string[] args)
		{
			string port = null;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--port") port = args[i + 1];
				if (args[i] == "--folder") _folder = args[i + 1];
			}
			if (port == null || _folder == null)
			{
				Console.Error.WriteLine("usage: ExceptionReporting.exe --port N --folder DIR");
				return 1;
			}
			Directory.CreateDirectory(_folder);
			_reports = Directory.GetFiles(_folder, "exception-*.txt").Length;

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Console.WriteLine("ExceptionReporting stand-in on http://127.0.0.1:{0}/, storing in {1}", port, Path.GetFullPath(_folder));
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				string response;
				try
				{
					response = Answer(context.Request);
					context.Response.StatusCode = 200;
				}
				catch (Exception ex)
				{
					Console.WriteLine("fault: {0}", ex.Message);
					response = "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + SecurityElement.Escape(ex.Message) + "</faultstring><detail /></soap:Fault>";
					context.Response.StatusCode = 500;
				}
				byte[] body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + Soap + "\"><soap:Body>" + response + "</soap:Body></soap:Envelope>");
				context.Response.ContentType = "text/xml; charset=utf-8";
				context.Response.ContentLength64 = body.Length;
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}

		private static string Answer(HttpListenerRequest request)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(request.InputStream);
			XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("soap", Soap);
			XmlElement call = doc.SelectSingleNode("/soap:Envelope/soap:Body/*", ns) as XmlElement;
			if (call == null || call.NamespaceURI != Tempuri)
				throw new ApplicationException("The request is not a SOAP call of this service.");

			switch (call.LocalName)
			{
				case "SubmitException":
				{
					int number;
					lock (typeof(Program)) number = ++_reports;
					StringBuilder report = new StringBuilder();
					foreach (XmlNode field in call.ChildNodes)
						report.AppendFormat("{0}: {1}{2}", field.LocalName, field.InnerText, Environment.NewLine);
					File.WriteAllText(Path.Combine(_folder, "exception-" + number + ".txt"), report.ToString());
					Console.WriteLine("SubmitException: report {0} from {1}/{2}", number, Field(call, "customer"), Field(call, "application"));
					return Result("SubmitException", number.ToString());
				}
				case "SubmitDebugInfo":
				{
					string name = Field(call, "debugInfoFilename");
					if (name.Length == 0 || name != Path.GetFileName(name) || name.StartsWith("exception-"))
						throw new ApplicationException("'" + name + "' is not a file name the debug info can be stored under.");
					byte[] data = Convert.FromBase64String(Field(call, "debugInfo"));
					File.WriteAllBytes(Path.Combine(_folder, name), data);
					Console.WriteLine("SubmitDebugInfo: stored {0} ({1} bytes)", name, data.Length);
					return "<SubmitDebugInfoResponse xmlns=\"" + Tempuri + "\" />";
				}
				case "EchoIP":
				{
					string address = request.RemoteEndPoint.Address.ToString();
					Console.WriteLine("EchoIP: {0}", address);
					return Result("EchoIP", address);
				}
			}
			throw new ApplicationException("Unknown method '" + call.LocalName + "'.");
		}

		private static string Field(XmlElement call, string name)
		{
			foreach (XmlNode field in call.ChildNodes)
				if (field.LocalName == name)
					return field.InnerText;
			return "";
		}

		private static string Result(string method, string value)
		{
			return "<" + method + "Response xmlns=\"" + Tempuri + "\"><" + method + "Result>" + SecurityElement.Escape(value) + "</" + method + "Result></" + method + "Response>";
		}
	}
}
