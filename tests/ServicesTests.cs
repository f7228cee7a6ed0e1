/*
 * Tests service lookup: interface requests, listing searches, and the text forms of directory
 * listings and service flags. Tests that depend on configuration hand Isolated.Run the Listings
 * configuration, the test type and the name of a private static method, which is the body run
 * there. The parsing tests need no configuration and run directly.
 */
using System;
using System.Threading;
using MIROTOR.TelsaRio;
using Xunit;

namespace TelsaRio.Tests
{
	public interface IGreeter
	{
		string Greet();
	}

	public class LocalGreeter : IGreeter
	{
		public string Greet() { return "local"; }
	}

	public class SubstituteGreeter : IGreeter
	{
		private readonly string _name;
		public SubstituteGreeter(string name) { _name = name; }
		public string Greet() { return _name; }
	}

	public class ServicesTests
	{
		/// <summary>
		/// Two listings: IGreeter mapped to LocalGreeter by assembly-qualified type name, and
		/// Remote.Thing mapped to a gtcp URL with Remote|Relay flags; GetLocalListings is expected
		/// to return exactly these two.
		/// </summary>
		private static readonly string Listings = Isolated.Config(
			"<mirotor.telsario.servicedirectory><listings>"
			+ "<listing name=\"TelsaRio.Tests.IGreeter\" value=\"TelsaRio.Tests.LocalGreeter, TelsaRio.Tests\" />"
			+ "<listing name=\"Remote.Thing\" value=\"gtcp://127.0.0.1:1/Thing.rem\" flags=\"Remote|Relay\" />"
			+ "</listings></mirotor.telsario.servicedirectory>");

		[Fact]
		public void RequestInterfaceTakesSubstitutesFirstThenLocalListings()
		{
			// The method is named by a string, so renaming Substitutes breaks this test only when
			// it runs.
			Isolated.Run(Listings, typeof(ServicesTests), "Substitutes");
		}

		private static void Substitutes()
		{
			SecurityContext guest = SecurityContext.Guest;
			Assert.Equal("local", ((IGreeter) Services.RequestInterface(guest, typeof(IGreeter))).Greet());

			// The substitute set through the three-argument call is the one another thread sees;
			// the two-argument one is seen only on this thread and takes precedence over the other
			// here.
			Services.SetReentrantInterfaceProvider(null, typeof(IGreeter), new SubstituteGreeter("process"));
			Services.SetReentrantInterfaceProvider(typeof(IGreeter), new SubstituteGreeter("thread"));
			Assert.Equal("thread", ((IGreeter) Services.RequestInterface(guest, typeof(IGreeter))).Greet());
			string onOtherThread = null;
			Thread other = new Thread(delegate() { onOtherThread = ((IGreeter) Services.RequestInterface(guest, typeof(IGreeter))).Greet(); });
			other.Start();
			other.Join();
			Assert.Equal("process", onOtherThread);

			// Both substitutes must be removed, each through its matching overload, before the
			// configured LocalGreeter is returned again.
			Services.RemoveReentrantInterfaceProvider(typeof(IGreeter));
			Services.RemoveReentrantInterfaceProvider(null, typeof(IGreeter));
			Assert.Equal("local", ((IGreeter) Services.RequestInterface(guest, typeof(IGreeter))).Greet());
		}

		[Fact]
		public void LocalListingsMatchByNameAndFlags()
		{
			Isolated.Run(Listings, typeof(ServicesTests), "ListingFlags");
		}

		private static void ListingFlags()
		{
			SecurityContext guest = SecurityContext.Guest;
			// Names match without regard to case ("remote.thing" finds Remote.Thing). A listing is
			// returned only when it carries the requested flag: Relay matches, Local gives null.
			Assert.Equal("gtcp://127.0.0.1:1/Thing.rem", Services.FindExpandedListing(guest, "remote.thing", ServiceFlags.Relay));
			Assert.Null(Services.FindExpandedListing(guest, "Remote.Thing", ServiceFlags.Local));
			Assert.Equal("TelsaRio.Tests.LocalGreeter, TelsaRio.Tests", Services.FindExpandedListing(guest, "TelsaRio.Tests.IGreeter", ServiceFlags.Local));
			Assert.Equal(2, Services.GetLocalListings().Length);
			Assert.Empty(Services.GetDirectories());

			// An interface with no substitute and no listing throws ApplicationException, and the
			// message names the interface's full name.
			ApplicationException unknown = Assert.Throws<ApplicationException>(() => Services.RequestInterface(guest, typeof(IDisposable)));
			Assert.Equal("Unable to find an implementation for interface 'System.IDisposable'", unknown.Message);
		}

		[Fact]
		public void DirectoryListingEncodesAndParsesItself()
		{
			Services.DirectoryListing listing = new Services.DirectoryListing("Name.Of.It", "%HOST%/It.rem", 31);
			// Flags print in lowercase hexadecimal: 31 becomes 1f.
			Assert.Equal("DirectoryListing [Name=Name.Of.It] [Listing=%HOST%/It.rem] [Flags=1f]", listing.ToString());
			Services.DirectoryListing parsed = Services.DirectoryListing.Parse(listing.ToString(), true);
			Assert.Equal("Name.Of.It", parsed.Name);
			Assert.Equal("%HOST%/It.rem", parsed.Listing);
			Assert.Equal(31, parsed.Flags);
			Assert.Equal("gtcp://h:1/It.rem", Services.ExpandListing(new Services.Directory("gtcp", "h", "1"), parsed));

			// The boolean chooses between throwing InvalidCastException and returning null on bad
			// text. Fields out of order and a non-hexadecimal flags value both count as bad.
			Assert.Throws<InvalidCastException>(() => Services.DirectoryListing.Parse("Something else", true));
			Assert.Null(Services.DirectoryListing.Parse("Something else", false));
			Assert.Throws<InvalidCastException>(() => Services.DirectoryListing.Parse("DirectoryListing [Listing=x] [Name=n]", true));
			Assert.Null(Services.DirectoryListing.Parse("DirectoryListing [Name=n] [Flags=zz]", false));
		}

		[Fact]
		public void ServiceFlagsParseByNameIgnoringUnknownOnes()
		{
			// Names match regardless of case and surrounding spaces, and unknown names are
			// skipped: "Local|Bogus| remote" yields Local|Remote, while "Bogus" alone yields None.
			Assert.Equal(ServiceFlags.Local | ServiceFlags.Remote, Services.DirectoryListing.ParseServiceFlags("Local|Bogus| remote"));
			Assert.Equal(ServiceFlags.None, Services.DirectoryListing.ParseServiceFlags("Bogus"));
			// With a null port HostUrl has no colon; DirectoryUrl adds the port and
			// /ServiceDirectory.rem.
			Assert.Equal("gtcp://h", new Services.Directory("gtcp", "h", null).HostUrl);
			Assert.Equal("gtcp://h:1/ServiceDirectory.rem", new Services.Directory("gtcp", "h", "1").DirectoryUrl);
		}
	}
}
