/*
 * Tests the TelsaRio security and call contexts: rebuilding a SecurityContext from its token,
 * refreshing an expired context in place, forking a CallContext, its static BeginCall and
 * CompleteCall events, and how a CallContext behaves after a serialization round trip. Hop copies
 * an object graph by serializing and deserializing it in memory with BinaryFormatter.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using MIROTOR.Library.Cryptography;
using MIROTOR.TelsaRio;
using Xunit;

namespace TelsaRio.Tests
{
	public class ContextTests
	{
		private static T Hop<T>(T graph)
		{
			MemoryStream stream = new MemoryStream();
			new BinaryFormatter().Serialize(stream, graph);
			stream.Position = 0;
			return (T) new BinaryFormatter().Deserialize(stream);
		}

		[Fact]
		public void GuestAndAContextRebuiltFromItsTokenAgree()
		{
			SecurityContext guest = SecurityContext.Guest;
			// The guest identity survives a trip through its token: user id -1, the name Guest, a
			// foreground session and no roles.
			SecurityContext rebuilt = new SecurityContext(guest.Token);
			Assert.Equal(-1, rebuilt.UserId);
			Assert.Equal("Guest", rebuilt.UserName);
			Assert.Equal(SessionType.Foreground, rebuilt.SessionType);
			Assert.Empty(rebuilt.Roles);
			Assert.True(SecurityContext.IsGuest(rebuilt));
			// Two reads of Guest give different tokens.
			Assert.NotEqual(guest.Token, SecurityContext.Guest.Token);
			Assert.Equal("Guest", Hop(guest).UserName);
			// A token that doesn't decode throws FormatException, either from the constructor or
			// from the read of UserId.
			Assert.Throws<FormatException>(() => new SecurityContext("not a token").UserId);
		}

		[Fact]
		public void NewSessionReplacesTheIdentityOfTheExpiredContext()
		{
			SecurityContext expired = SecurityContext.Guest;
			Assert.Equal("Guest", expired.UserName);
			string token;
			// Fields are separated by '|' and roles by '$'; the asserts below read 7 as the user
			// id, alice as the name, admin as the authority, sales and support as the roles and
			// s-1 as the session id.
			SymmetricCrypter.Create(SymmetricCrypters.RC2, "YOUR_ENCRYPTION_KEY", "YOUR_ENCRYPTION_SALT").Encrypt("7|alice|0|en-US|1|12|Alice A|2|admin|sales$support|3|0|0|s-1|0", out token);

			// NewSession copies the new identity into the expired context object itself, which is
			// why the asserts read expired and not the new context.
			new SessionExpiredEventArgs(expired, null).NewSession(new SecurityContext(token));

			Assert.Equal(7, expired.UserId);
			Assert.Equal("alice", expired.UserName);
			Assert.Equal("admin", expired.Authority);
			Assert.Equal(new string[] { "sales", "support" }, expired.Roles);
			Assert.Equal("s-1", expired.SessionId);
		}

		[Fact]
		public void CallContextForksWithItsTrackingIdAndCopiesItsProperties()
		{
			using (CallContext context = new CallContext())
			{
				// A root context uses its own instance id as its tracking id and sits at depth 0.
				Assert.Equal(context.InstanceId, context.TrackingId);
				Assert.Equal(0, context.Depth);
				Assert.Equal(MIROTOR.TelsaRio.Process.ApplicationName, context.OriginatingProcessName);
				Assert.True(SecurityContext.IsGuest(context.SecurityContext));
				// The type indexer returns the security context, and under typeof(Context) it
				// returns the call context itself.
				Assert.Same(context.SecurityContext, context[typeof(SecurityContext)]);
				Assert.Same(context, context[typeof(Context)]);

				ArrayList list = new ArrayList(new object[] { 1 });
				object shared = new object();
				context.SetExtendedProperty("List", list);
				context.SetExtendedProperty("Shared", shared);
				// Extended property names match regardless of case.
				Assert.Same(list, context.GetExtendedProperty("LIST"));

				using (CallContext fork = context.Fork())
				{
					Assert.Equal(context.TrackingId, fork.TrackingId);
					Assert.NotEqual(context.InstanceId, fork.InstanceId);
					// The fork holds a copy of the ArrayList with the same items, while the plain
					// object is shared by reference.
					Assert.NotSame(list, fork.GetExtendedProperty("list"));
					Assert.Equal(list.ToArray(), ((ArrayList) fork.GetExtendedProperty("list")).ToArray());
					Assert.Same(shared, fork.GetExtendedProperty("shared"));
				}

				context.ClearExtendedProperties();
				Assert.Null(context.GetExtendedProperty("list"));
			}

			// Even a context created with a null security context forks into one with the guest
			// identity.
			using (CallContext bare = new CallContext(null))
			using (CallContext fork = bare.Fork())
				Assert.True(SecurityContext.IsGuest(fork.SecurityContext));
		}

		[Fact]
		public void BeginAndCompleteCallAreRaisedOncePerContext()
		{
			ArrayList events = new ArrayList();
			// The failing handler is added first, yet the begin handler still runs and the
			// constructor doesn't throw, so one handler's exception doesn't stop the others.
			EventHandler failing = delegate { throw new InvalidOperationException(); };
			EventHandler begin = delegate(object sender, EventArgs e) { events.Add("begin " + ((CallContext) sender).InstanceId); };
			EventHandler complete = delegate(object sender, EventArgs e) { events.Add("complete " + ((CallContext) sender).InstanceId); };
			CallContext.BeginCall += failing;
			CallContext.BeginCall += begin;
			CallContext.CompleteCall += complete;
			try
			{
				CallContext context = new CallContext();
				context.Dispose();
				// A second Dispose doesn't raise CompleteCall again.
				context.Dispose();
				Assert.Equal(new object[] { "begin " + context.InstanceId, "complete " + context.InstanceId }, events.ToArray());
			}
			finally
			{
				// The events are static, so the handlers are removed to keep them from firing
				// during other tests.
				CallContext.BeginCall -= failing;
				CallContext.BeginCall -= begin;
				CallContext.CompleteCall -= complete;
			}
		}

		[Fact]
		public void CallContextSurvivesASerializationHopAtTheSameDepth()
		{
			CallContext context = new CallContext();
			CallContext copy = Hop(context);
			Assert.Equal(context.InstanceId, copy.InstanceId);
			Assert.Equal(context.TrackingId, copy.TrackingId);
			Assert.Equal(context.Depth, copy.Depth);
			// While the original is alive, the copy holds the very same SecurityContext object,
			// and disposing the copy doesn't change that for later copies.
			Assert.Same(context.SecurityContext, copy.SecurityContext);
			copy.Dispose();
			Assert.Same(context.SecurityContext, Hop(context).SecurityContext);

			context.Dispose();
			// Once the original is disposed, a copy gets a new guest security context instead.
			CallContext afterDispose = Hop(context);
			Assert.NotSame(context.SecurityContext, afterDispose.SecurityContext);
			Assert.Equal("Guest", afterDispose.SecurityContext.UserName);
		}
	}
}
