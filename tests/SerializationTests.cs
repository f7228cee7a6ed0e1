/*
 * Tests VersionSafeSerializableBase through Sample, whose static switches make it write its data
 * the way a different build would. Writing passes each field through OnSerializeField. Reading
 * hands the stored version to OnBeginRestore, a field absent from the data to OnMissingValue, and
 * a stored value of the wrong type to OnInvalidCast. The switches are static, so the test that
 * sets them clears them again in finally.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using MIROTOR.Library.Serialization;
using Xunit;

namespace TelsaRio.Tests
{
	public class SerializationTests
	{
		/// <summary>
		/// Writes its fields the way an older or different build of it would when told to.
		/// </summary>
		[Serializable]
		public class Sample : VersionSafeSerializableBase
		{
			/// <summary>
			/// When set, Added is left out of the written data.
			/// </summary>
			public static bool WriteWithoutAdded;
			public static bool WriteCountAsList;

			public string Name;
			public int Count;
			/// <summary>
			/// Field initializers also run in the deserialization constructor, so Added reads
			/// "default" when the data lacks it.
			/// </summary>
			public string Added = "default";
			[NonSerialized] public int Skipped;
			/// <summary>
			/// NonSerialized fields record what the restore hooks saw; they are never written.
			/// </summary>
			[NonSerialized] public string RestoredVersion;
			[NonSerialized] public string Missing;
			[NonSerialized] public Type CastFrom;

			public Sample() { }

			protected Sample(SerializationInfo info, StreamingContext context) : base(info, context) { }

			protected override string SerializationVersion
			{
				// Stored with the data and handed back to OnBeginRestore when reading.
				get { return "2.1.0.0"; }
			}

			protected override void OnBeginRestore(SerializationEventArgs e)
			{
				RestoredVersion = e.SerializationVersion;
			}

			protected override void OnSerializeField(FieldSerializationEventArgs e)
			{
				if (WriteWithoutAdded && e.FieldInfo.Name == "Added")
					e.Handled = true;
				if (WriteCountAsList && e.FieldInfo.Name == "Count")
				{
					// Wraps Count in an ArrayList and changes its recorded type, so reading finds
					// a list where an int is expected.
					e.Value = new ArrayList(new object[] { e.Value });
					e.ValueType = typeof(ArrayList);
				}
				base.OnSerializeField(e);
			}

			protected override void OnMissingValue(FieldSerializationEventArgs e)
			{
				Missing = e.FieldInfo.Name;
			}

			protected override void OnInvalidCast(FieldSerializationEventArgs e)
			{
				CastFrom = e.ValueType;
				// Recovers the int from the list's first element and sets the field directly.
				e.FieldInfo.SetValue(this, ((ArrayList) e.Value)[0]);
			}
		}

		private static Sample RoundTrip(Sample sample)
		{
			MemoryStream stream = new MemoryStream();
			new BinaryFormatter().Serialize(stream, sample);
			stream.Position = 0;
			return (Sample) new BinaryFormatter().Deserialize(stream);
		}

		[Fact]
		public void SubclassRoundTripsItsFieldsAndVersion()
		{
			Sample copy = RoundTrip(new Sample { Name = "n", Count = 3, Added = "a", Skipped = 9 });
			Assert.Equal("n", copy.Name);
			Assert.Equal(3, copy.Count);
			Assert.Equal("a", copy.Added);
			// Skipped is NonSerialized, so it comes back as 0.
			Assert.Equal(0, copy.Skipped);
			Assert.Equal("2.1.0.0", copy.RestoredVersion);
			// A plain round trip reaches neither OnMissingValue nor OnInvalidCast.
			Assert.Null(copy.Missing);
			Assert.Null(copy.CastFrom);
		}

		[Fact]
		public void OlderDataReachesOnMissingValueAndChangedTypesOnInvalidCast()
		{
			try
			{
				Sample.WriteWithoutAdded = true;
				Sample.WriteCountAsList = true;
				Sample copy = RoundTrip(new Sample { Name = "n", Count = 5, Added = "a" });
				Assert.Equal("Added", copy.Missing);
				Assert.Equal("default", copy.Added);
				Assert.Equal(typeof(ArrayList), copy.CastFrom);
				Assert.Equal(5, copy.Count);
				Assert.Equal("n", copy.Name);
			}
			finally
			{
				Sample.WriteWithoutAdded = false;
				Sample.WriteCountAsList = false;
			}
		}
	}
}
