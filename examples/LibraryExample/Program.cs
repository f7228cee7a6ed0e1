// One short use of each library, printing what came back. Start the two server stand-ins first
// (see the README): Log, Counter and ExceptionReporting talk to them.
using System;
using System.Configuration;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Xml;
using MIROTOR.Library.Cryptography;
using MIROTOR.Library.Diagnostics;
using MIROTOR.Library.IO;
using MIROTOR.Library.Parsing;
using MIROTOR.TelsaRio;
using MIROTOR.TelsaRio.Diagnostics;
using MIROTOR.WebServices.Support;

namespace LibraryExample
{
	public class Program
	{
		public static void Main(string[] args)
		{
			// Applies the remoting channels and types from this program's .config file, so it must
			// come before any remoted object is created below.
			RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);

			// Cryptography
			SymmetricCrypter crypter = SymmetricCrypter.Create(SymmetricCrypters.Rijndael, "secret key", "salt");
			string encrypted, decrypted;
			crypter.Encrypt("Hello TelsaRio", out encrypted);
			// Decrypting the encrypted text with the same crypter should print the original string
			// on the right.
			crypter.Decrypt(encrypted, out decrypted);
			Console.WriteLine("Cryptography: {0} -> {1}", encrypted, decrypted);

			// Diagnostics
			TraceTimer timer = TraceTimer.Timer("example block");
			// The timer is disposed when the block ends, right after the 20 ms sleep, so the line
			// below prints its state after that.
			using (timer)
				Thread.Sleep(20);
			Console.WriteLine("Diagnostics: {0}", timer);

			// IO: a file in chunks through a StreamProxy
			string file = Path.GetTempFileName();
			// 70000 ASCII characters give a 70000-byte file. The same file is later sent as debug
			// info.
			File.WriteAllText(file, new string('x', 70000));
			StreamProxy proxy = new StreamProxy(new FileInfo(file));
			proxy.Progress += delegate(object sender, ProgressEventArgs e) { Console.WriteLine("IO: streamed {0} of {1} bytes", e.Step, e.Total); };
			// Reads chunks until Read returns null. The Progress handler prints each step as it
			// happens.
			while (proxy.Read() != null) { }

			// IO: a persistent queue
			PersistentQueue queue = new PersistentQueue(file + ".queue");
			queue.Enqueue("first");
			queue.Enqueue("second");
			// C# evaluates arguments left to right, so Count reads 2 before Dequeue removes
			// "first".
			Console.WriteLine("IO: queue holds {0}, dequeued '{1}'", queue.Count, queue.Dequeue());
			// Deletes the .queue file; the final File.Delete removes only the temp file.
			queue.Clear();

			// Parsing
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<host address=\"127.0.0.1\" />");
			// The element has no port attribute, so the second lookup tries the overload that
			// takes "(none)" as its third argument.
			Console.WriteLine("Parsing: address={0} port={1}", XmlDocumentUtilities.GetAttribute(doc.DocumentElement, "address"), XmlDocumentUtilities.GetAttribute(doc.DocumentElement, "port", "(none)"));

			// TelsaRio: a call context across a serialization hop
			using (CallContext context = new CallContext())
			{
				MemoryStream stream = new MemoryStream();
				new BinaryFormatter().Serialize(stream, context);
				stream.Position = 0;
				// The copy is a separate object rebuilt from the bytes. Printing both InstanceId
				// values shows what survived the serialization.
				CallContext copy = (CallContext) new BinaryFormatter().Deserialize(stream);
				Console.WriteLine("TelsaRio: call {0} arrived as {1}, user {2}", context.InstanceId, copy.InstanceId, copy.SecurityContext.UserName);
			}

			// MIROTOR: a log entry and a counter value for the diagnostics server (sent from a pool thread)
			Log.Write(LogEntryType.Audit, "LibraryExample", "Hello from the library example");
			Counter.Write("LibraryExample", 42m, (int) CounterEntryUnit.Count);
			// Gives the pool threads time to send before LoggingFlags is read and the program
			// moves on.
			Thread.Sleep(2000);
			Console.WriteLine("MIROTOR: logging flags from the server: {0}", Log.LoggingFlags);

			// MIROTOR: the support web service
			ExceptionReporting reporting = new ExceptionReporting();
			// If the key is missing from appSettings, this sets Url to null.
			reporting.Url = ConfigurationSettings.AppSettings["ExceptionReportingUrl"];
			Exception problem = new InvalidOperationException("Example problem");
			int report = reporting.SubmitException("Example Customer", "LibraryExample", Environment.UserName, "sent by the example", DateTime.UtcNow, "Low", problem.GetType().FullName, "LibraryExample", problem.Message, problem.ToString());
			IAsyncResult pending = reporting.BeginSubmitException("Example Customer", "LibraryExample", Environment.UserName, "sent again, asynchronously", DateTime.UtcNow, "Low", problem.GetType().FullName, "LibraryExample", problem.Message, problem.ToString(), null, null);
			// EndSubmitException blocks until the asynchronous call replies.
			Console.WriteLine("MIROTOR: exception reports {0} and {1}", report, reporting.EndSubmitException(pending));
			reporting.SubmitDebugInfo("Example Customer", "LibraryExample", Environment.UserName, DateTime.UtcNow, "example debug file", "example-debug.txt", File.ReadAllBytes(file));
			// Calling EndEchoIP right after BeginEchoIP just waits for the reply.
			Console.WriteLine("MIROTOR: debug info sent; the service sees us as {0}", reporting.EndEchoIP(reporting.BeginEchoIP(null, null)));

			File.Delete(file);
		}
	}
}
