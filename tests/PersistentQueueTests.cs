/*
 * Tests PersistentQueue, a first-in first-out queue kept in a file, so separate instances opened
 * on one path see the same items. Items can be any serializable object or, when a TypeCode is
 * given, a primitive converted to that type. Dequeued items stay in the file until Compact
 * rewrites it, and Clear removes the file.
 */
using System;
using System.Collections;
using System.IO;
using MIROTOR.Library.IO;
using Xunit;

namespace TelsaRio.Tests
{
	public class PersistentQueueTests
	{
		[Fact]
		public void ObjectsSurviveInTheFileAcrossInstancesInFifoOrder()
		{
			string file = Path.Combine(Temp.Folder(), "objects.queue");
			PersistentQueue writer = new PersistentQueue(file);
			writer.Enqueue("first");
			writer.Enqueue(new ArrayList(new object[] { 2, "two" }));
			writer.Enqueue(3.5);

			// A second instance on the same file sees all three items the writer added.
			PersistentQueue reader = new PersistentQueue(file);
			Assert.True(reader.HasNextItem);
			Assert.Equal(3, reader.Count);
			Assert.Equal("first", reader.Peek());
			object[] all = reader.ToArray();
			Assert.Equal(new object[] { 2, "two" }, ((ArrayList) all[1]).ToArray());
			Assert.Equal(3.5, all[2]);

			Assert.Equal("first", reader.Dequeue());
			Assert.IsType<ArrayList>(reader.Dequeue());
			Assert.Equal(3.5, reader.Dequeue());
			// On an empty queue, Dequeue and Peek return null instead of throwing.
			Assert.Null(reader.Dequeue());
			Assert.Null(reader.Peek());
			Assert.False(reader.HasNextItem);
			Assert.Equal(0, reader.Count);

			PersistentQueue large = new PersistentQueue(Path.Combine(Temp.Folder(), "large.queue"));
			large.Enqueue(new string('x', 40000));
			Assert.Equal(40, large.PageSize);
			Assert.Equal(40000, ((string) large.Dequeue()).Length);
		}

		[Fact]
		public void PrimitivesAreStoredByTheirTypeCode()
		{
			string file = Path.Combine(Temp.Folder(), "numbers.queue");
			PersistentQueue writer = new PersistentQueue(file, TypeCode.Int32);
			writer.Enqueue(7);
			// With TypeCode.Int32, the string "8" is converted and read back as the integer 8.
			writer.Enqueue("8");
			// Each new instance reads from the file's current front, so the second sees 8 after
			// the first has taken 7.
			Assert.Equal(7, new PersistentQueue(file, TypeCode.Int32).Dequeue());
			Assert.Equal(8, new PersistentQueue(file, TypeCode.Int32).Dequeue());

			// Opening with TypeCode.DateTime or TypeCode.Object is refused with
			// ApplicationException.
			Assert.Throws<ApplicationException>(() => new PersistentQueue(file, TypeCode.DateTime));
			Assert.Throws<ApplicationException>(() => new PersistentQueue(file, TypeCode.Object));
		}

		[Fact]
		public void CompactDropsDequeuedItemsAndClearDeletesTheFile()
		{
			string file = Path.Combine(Temp.Folder(), "compact.queue");
			PersistentQueue queue = new PersistentQueue(file, TypeCode.String);
			// Only compacted when asked, as Log's queue is.
			queue.PageSize = -1;
			for (int i = 0; i < 50; i++)
				queue.Enqueue(new string('x', 100) + i);
			for (int i = 0; i < 45; i++)
				queue.Dequeue();
			long before = new FileInfo(file).Length;

			queue.Compact(false);

			// Of 50 items of about 102 characters, 45 were dequeued; compaction must shrink the
			// file below a fifth of its size and leave 5 items, starting with item 45.
			Assert.True(new FileInfo(file).Length < before / 5);
			Assert.Equal(5, queue.Count);
			Assert.Equal(new string('x', 100) + 45, queue.Dequeue());
			// Clear deletes the file itself and resets the count to 0.
			queue.Clear();
			Assert.False(File.Exists(file));
			Assert.Equal(0, queue.Count);
		}
	}
}
