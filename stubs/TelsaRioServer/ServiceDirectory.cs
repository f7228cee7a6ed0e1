// Stand-in for the service directory behind ServiceDirectory.rem: answers from its own
// listings, which name services relative to the host (%HOST%).
using System;
using System.Collections;
using MIROTOR.TelsaRio;
using MIROTOR.TelsaRio.Diagnostics;

namespace TelsaRioServer
{
	public class ServiceDirectory : MarshalByRefObject, IServiceDirectory
	{
		private readonly Services.DirectoryListing[] _listings = new Services.DirectoryListing[] {
			new Services.DirectoryListing(typeof(IDiagnosticsService).FullName, "%HOST%/Diagnostics.rem", (int) ServiceFlags.Remote)
		};

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public string FindListing(string securitytoken, string servicename, int serviceflags)
		{
			string[] listings = FindListings(securitytoken, servicename, serviceflags);
			return listings.Length > 0 ? listings[0] : null;
		}

		public string[] FindListings(string securitytoken, string servicename, int serviceflags)
		{
			ArrayList found = new ArrayList();
			foreach (Services.DirectoryListing listing in _listings)
			{
				if (string.Compare(servicename, listing.Name, true) == 0 && (listing.Flags & serviceflags) != 0)
					found.Add(listing.ToString());
			}
			Console.WriteLine("ServiceDirectory: {0} listings for {1}", found.Count, servicename);
			return (string[]) found.ToArray(typeof(string));
		}

		public string Ping(string echo)
		{
			return echo;
		}

		public byte[] Ping(byte[] echo)
		{
			return echo;
		}
	}
}
