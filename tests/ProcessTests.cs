/*
 * Tests Process, which names the application and raises Exiting and ClearCache events, and the
 * Exceptions helpers that prepare exceptions for serialization. Process state is static, so its
 * fact runs in an isolated process. The exception facts check unwrapping, serializable copies and
 * BinaryFormatter round trips.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using MIROTOR.TelsaRio;
using Xunit;

namespace TelsaRio.Tests
{
	public class ProcessTests
	{
		[Fact]
		public void ProcessNamesItselfOnceAndRaisesItsEvents()
		{
			Isolated.Run(Isolated.Config(""), typeof(ProcessTests), "NamesAndEvents");
		}

		private static void NamesAndEvents()
		{
			ArrayList events = new ArrayList();
			MIROTOR.TelsaRio.Process.Exiting += delegate { events.Add("exiting"); };
			MIROTOR.TelsaRio.Process.ClearCache += delegate { throw new InvalidOperationException(); };
			MIROTOR.TelsaRio.Process.ClearCache += delegate { events.Add("clear"); };

			// Before Initialize, Exit raises no events.
			MIROTOR.TelsaRio.Process.Exit();
			Assert.Empty(events);
			Assert.Equal("TelsaRioTests", MIROTOR.TelsaRio.Process.ApplicationName);
			// Without Initialize, Path is the folder that holds the config file.
			Assert.Equal(Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile), MIROTOR.TelsaRio.Process.Path);

			MIROTOR.TelsaRio.Process.Initialize("First");
			// A second Initialize does not change the name set by the first.
			MIROTOR.TelsaRio.Process.Initialize("Second");
			Assert.Equal("First", MIROTOR.TelsaRio.Process.ApplicationName);

			MIROTOR.TelsaRio.Process.Exit();
			// The handler that throws does not stop the next ClearCache handler from running.
			MIROTOR.TelsaRio.Process.NotifyToClearCache();
			Assert.Equal(new object[] { "exiting", "clear" }, events.ToArray());
		}

		[Fact]
		public void RipInnerExceptionUnwrapsReflectionWrappers()
		{
			InvalidOperationException inner = new InvalidOperationException("inner");
			// Nested TargetInvocationExceptions are peeled down to the first non-wrapper; a
			// wrapper with no inner exception is returned as it is.
			Assert.Same(inner, Exceptions.RipInnerException(new TargetInvocationException(new TargetInvocationException(inner))));
			TargetInvocationException empty = new TargetInvocationException(null);
			Assert.Same(empty, Exceptions.RipInnerException(empty));
		}

		/// <summary>
		/// Lacks [Serializable], so BinaryFormatter cannot write it.
		/// </summary>
		public class Unserializable : Exception
		{
			public Unserializable(string message, Exception inner) : base(message, inner) { }
		}

		public class UnserializableRule : ApplicationException
		{
			public UnserializableRule(string message) : base(message) { }
		}

		[Fact]
		public void EnsureSerializableCopiesOnlyWhatCannotBeSerialized()
		{
			IOException serializable = new IOException("fine");
			Assert.Same(serializable, Exceptions.EnsureSerializable(serializable));

			// A chain containing an unserializable exception is copied: Exception types become
			// InnerSystemException and ApplicationException types become
			// InnerApplicationException, with their messages kept.
			Exception copy = Exceptions.EnsureSerializable(new IOException("outer", new Unserializable("middle", new UnserializableRule("rule"))));
			Assert.IsType<InnerSystemException>(copy);
			Assert.Equal("outer", copy.Message);
			Assert.IsType<InnerSystemException>(copy.InnerException);
			Assert.IsType<InnerApplicationException>(copy.InnerException.InnerException);
			Assert.Equal("rule", copy.InnerException.InnerException.Message);

			MemoryStream stream = new MemoryStream();
			new BinaryFormatter().Serialize(stream, copy);
			stream.Position = 0;
			// The copy survives a BinaryFormatter round trip with its inner messages intact.
			Assert.Equal("middle", ((Exception) new BinaryFormatter().Deserialize(stream)).InnerException.Message);
		}

		[Serializable]
		public class OrderRejected : SerializableExceptionBase
		{
			public string OrderId;
			protected int Attempts;

			public OrderRejected(string orderId, int attempts)
			{
				OrderId = orderId;
				Attempts = attempts;
			}

			/// <summary>
			/// BinaryFormatter calls this constructor; the base fills in OrderId and the protected
			/// Attempts.
			/// </summary>
			protected OrderRejected(SerializationInfo info, StreamingContext context) : base(info, context) { }

			public int AttemptCount { get { return Attempts; } }
		}

		[Fact]
		public void SerializableExceptionRoundTripsItsFields()
		{
			MemoryStream stream = new MemoryStream();
			OrderRejected original = new OrderRejected("A-17", 3);
			original.Source = "orders";
			new BinaryFormatter().Serialize(stream, original);
			stream.Position = 0;
			OrderRejected copy = (OrderRejected) new BinaryFormatter().Deserialize(stream);
			Assert.Equal("A-17", copy.OrderId);
			Assert.Equal(3, copy.AttemptCount);
			Assert.Equal("orders", copy.Source);
			Assert.Equal(original.Message, copy.Message);
		}
	}
}
