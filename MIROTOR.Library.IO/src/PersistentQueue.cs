/*
 * A first-in, first-out queue kept in one file as a linked list of blocks. The file starts with a
 * 32-byte header holding the offsets of the first and last block plus two reserved longs. Each
 * block is a 12-byte header (the offset of the next block and the payload size) followed by the
 * payload, and offset 0 means "none". Every public operation takes the mutex, opens the file
 * exclusively, reads the header, does its work and closes the file again, so no stream stays open
 * between calls. Dequeue only moves the first-block offset forward and leaves dead bytes in front.
 * A background compaction later copies the live chain back to offset 32.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace MIROTOR.Library.IO {
	/// <summary>
	/// Picks which operation may start a compaction. OptimizeForEnqueue lets Dequeue start it, and
	/// OptimizeForDequeue lets Enqueue start it.
	/// </summary>
	public enum PersistentQueueOptions {
		OptimizeForEnqueue,
		OptimizeForDequeue
	}
	
	public class PersistentQueue {
		/// <summary>
		/// Guards every file access. When it is created with a name it is shared with other
		/// processes that use the same name.
		/// </summary>
		private readonly System.Threading.Mutex m_fileLock;
	    private readonly string m_fileName;
	    private readonly System.Runtime.Serialization.IFormatter m_formatter;
		/// <summary>
		/// TypeCode.Object means items go through m_formatter; any other value means they are
		/// written as that primitive with BinaryWriter.
		/// </summary>
		private readonly TypeCode m_typecode;
	    private readonly PersistentQueueOptions m_options;
	    /// <summary>
	    /// On disk this is 32 bytes: firstItem, lastItem and two longs that are always written as
	    /// zero.
	    /// </summary>
	    private struct FileHeader {
		    public static FileHeader Empty {
			    get {
				    FileHeader fh;
				    fh.firstItem = 0;
				    fh.lastItem = 0;
				    return fh;
			    }
		    }
		    public const int LENGTH = 32;
		    public long firstItem;
		    public long lastItem;
	    }
	    /// <summary>
	    /// On disk this is 12 bytes: an 8-byte nextitem followed by a 4-byte size.
	    /// </summary>
	    private struct BlockHeader {
		    public static BlockHeader Empty {
			    get {
				    BlockHeader bh;
				    bh.nextitem = 0;
				    bh.size = 0;
				    return bh;
			    }
		    }
		    public long nextitem;
		    public int size;
		    public BlockHeader (BlockHeader bh) : this(bh.nextitem, bh.size){}
		    public BlockHeader (long ni, int s) {
			    nextitem = ni;
			    size = s;
		    }
	    }
	    public PersistentQueue(string fileName) : this(fileName, null, new BinaryFormatter(), PersistentQueueOptions.OptimizeForEnqueue) {
	    }
	    public PersistentQueue(string fileName, PersistentQueueOptions options) : this(fileName, null, new BinaryFormatter(), options) {}
	    public PersistentQueue(string fileName, string mutexName) : this(fileName, mutexName, new BinaryFormatter(), PersistentQueueOptions.OptimizeForEnqueue) {}
	    public PersistentQueue(string fileName, string mutexName, PersistentQueueOptions options) : this(fileName, mutexName, new BinaryFormatter(), options) {}
	    public PersistentQueue(string fileName, IFormatter formatter) : this(fileName, null, formatter, PersistentQueueOptions.OptimizeForEnqueue) {}
	    public PersistentQueue(string fileName, IFormatter formatter, PersistentQueueOptions options) : this(fileName, null, formatter, options) {}
		public PersistentQueue(string fileName, TypeCode typeCode) : this(fileName, null, typeCode, PersistentQueueOptions.OptimizeForEnqueue) {}
		public PersistentQueue(string fileName, TypeCode typeCode, PersistentQueueOptions options) : this(fileName, null, typeCode, options) {}
		/// <summary>
		/// The compaction threshold in kilobytes. A value of 0 is replaced by a value derived from
		/// the first item enqueued, and a negative value never triggers a compaction.
		/// </summary>
		private short m_pageSize = 0;
		/// <summary>
		/// Set before a compaction thread starts and cleared when it finishes, so the threshold
		/// checks in Enqueue and Dequeue don't start a second one.
		/// </summary>
		private bool m_compacting = false;
        private Thread m_compactThread = null;
        /// <summary>
        /// Once set, a compaction that has not yet got the mutex returns without touching the file.
        /// </summary>
        private bool m_closed = false;

	    /// <summary>
	    /// The mutex is created without being owned. An unnamed one is private to this instance, so
	    /// two instances on the same file only exclude each other when they share a mutex name.
	    /// </summary>
	    public PersistentQueue(string fileName, string mutexName, IFormatter formatter, PersistentQueueOptions options) {
		    if(mutexName != null && mutexName.Length > 0) {
			    m_fileLock = new Mutex(false, mutexName);
		    } else {
			    m_fileLock = new Mutex(false);
		    }
		    m_fileName = fileName;
		    m_formatter = formatter;
			m_typecode = TypeCode.Object;
		    m_options = options;
	    }
		/// <summary>
		/// Only the listed primitive codes and String are accepted. Any other code throws before
		/// the mutex is created.
		/// </summary>
		public PersistentQueue(string fileName, string mutexName, TypeCode typeCode, PersistentQueueOptions options) {
			switch(typeCode) {
				case TypeCode.Boolean:
				case TypeCode.Byte:
				case TypeCode.Char:
				case TypeCode.Decimal:
				case TypeCode.Double:
				case TypeCode.Int16:
				case TypeCode.Int32:
				case TypeCode.Int64:
				case TypeCode.SByte:
				case TypeCode.Single:
				case TypeCode.String:
				case TypeCode.UInt16:
				case TypeCode.UInt32:
				case TypeCode.UInt64:
				break;
				default:
					throw new ApplicationException("The typecode optimization for the persistent queue, is only for primitive types.  Please use a formatter for this type.");
			}
			if(mutexName != null && mutexName.Length > 0) {
				m_fileLock = new Mutex(false, mutexName);
			} else {
				m_fileLock = new Mutex(false);
			}
			m_fileName = fileName;
			m_formatter = null;
			m_typecode = typeCode;
			m_options = options;
		}

		/// <summary>
		/// gets or sets the page size, in kilobytes, used to decide when the file is compacted.
		/// </summary>
		public short PageSize {
			get {
				short i;
				lock(this) {
					i = m_pageSize;
				}
				return i;
			}
			set {
				lock(this) {
					m_pageSize = value;
				}
			}
		}

	    /// <summary>
	    /// Deletes the whole file. The next Enqueue recreates it with an empty header.
	    /// </summary>
	    public void Clear() {
		    m_fileLock.WaitOne();
		    try {
			    FileInfo fi = new FileInfo(m_fileName);
			    if(fi.Exists) {
				    fi.Delete();
			    }
		    } finally {
			    m_fileLock.ReleaseMutex();
		    }
	    }
	    /// <summary>
	    /// The queue counts as empty when the file is missing or its header's firstItem is 0.
	    /// </summary>
	    public bool HasNextItem {
		    get {
			    m_fileLock.WaitOne();
			    FileStream fs = null;
			    try {
				    FileInfo fi = new FileInfo(m_fileName);
				    if(!fi.Exists) return false;
				    fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
				    BinaryReader br = new BinaryReader(fs);
				    fs.Seek(0, SeekOrigin.Begin);
				    FileHeader fh = ReadFileHeader(br);
				    if(fh.firstItem == 0) return false;
				    return true;
			    } finally {
				    if(fs != null) fs.Close();
				    m_fileLock.ReleaseMutex();
			    }
		    }
	    }

	    /// <summary>
	    /// Reads the first item but does not write the header back, so the queue is unchanged. It
	    /// returns null when the file is missing or the queue is empty.
	    /// </summary>
	    public object Peek() {
		    m_fileLock.WaitOne();
		    FileStream fs = null;
		    try {
			    FileInfo fi = new FileInfo(m_fileName);
			    if(!fi.Exists) return null;
			    fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
			    BinaryReader br = new BinaryReader(fs);
			    fs.Seek(0, SeekOrigin.Begin);
			    FileHeader fh = ReadFileHeader(br);
			    if(fh.firstItem == 0) return null;
			    fs.Seek(fh.firstItem, SeekOrigin.Begin);
			    BlockHeader bh = ReadBlockHeader(br);
			    object o = ReadEntry(br, bh.size);
			    return o;
		    } finally {
			    if(fs != null) fs.Close();
			    m_fileLock.ReleaseMutex();
		    }
	    }

	    /// <summary>
	    /// Walks the chain by reading only the block headers, following nextitem until it reaches
	    /// 0. The cost grows with the number of items.
	    /// </summary>
	    public int Count {
		    get {
				m_fileLock.WaitOne();
				FileStream fs = null;
				try {
					FileInfo fi = new FileInfo(m_fileName);
					if(!fi.Exists) return 0;
					fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
					BinaryReader br = new BinaryReader(fs);
					fs.Seek(0, SeekOrigin.Begin);
					FileHeader fh = ReadFileHeader(br);
					if(fh.firstItem == 0) return 0;
					fs.Seek(fh.firstItem, SeekOrigin.Begin);
					BlockHeader bh = ReadBlockHeader(br);
					int c = 1;
					while(bh.nextitem != 0) {
						c++;
						fs.Seek(bh.nextitem, SeekOrigin.Begin);
						bh = ReadBlockHeader(br);
					}
					return c;
				} finally {
					if(fs != null) fs.Close();
					m_fileLock.ReleaseMutex();
				}
		    }
	    }

	    /// <summary>
	    /// After ReadBlockHeader the stream sits at the payload, so ReadEntry can decode the item
	    /// right there. The items come back in queue order.
	    /// </summary>
	    public object[] ToArray() {
		    m_fileLock.WaitOne();
		    FileStream fs = null;
		    try {
			    FileInfo fi = new FileInfo(m_fileName);
			    if(!fi.Exists) return new object[]{};
			    fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
			    BinaryReader br = new BinaryReader(fs);
			    fs.Seek(0, SeekOrigin.Begin);
			    FileHeader fh = ReadFileHeader(br);
			    if(fh.firstItem == 0) return new object[]{};
			    fs.Seek(fh.firstItem, SeekOrigin.Begin);
			    BlockHeader bh = ReadBlockHeader(br);
			    ArrayList al = new ArrayList();
			    al.Add(ReadEntry(br, bh.size));
			    while(bh.nextitem != 0) {
				    fs.Seek(bh.nextitem, SeekOrigin.Begin);
				    bh = ReadBlockHeader(br);
				    al.Add(ReadEntry(br, bh.size));
			    }
			    return al.ToArray();
		    } finally {
			    if(fs != null) fs.Close();
			    m_fileLock.ReleaseMutex();
		    }
	    }
		
		/// <summary>
		/// Decodes the first item and points the header at the next block. When the last item
		/// leaves, both offsets go back to 0 but the file keeps its length, and the next Enqueue
		/// starts again at offset 32.
		/// </summary>
		public object Dequeue() {
			    m_fileLock.WaitOne();
			    FileStream fs = null;
			    try {
				    FileInfo fi = new FileInfo(m_fileName);
				    if(!fi.Exists) return null;
				    fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
				    BinaryReader br = new BinaryReader(fs);
				    BinaryWriter bw = new BinaryWriter(fs);
				    fs.Seek(0, SeekOrigin.Begin);
				    FileHeader fh = ReadFileHeader(br);
				    if(fh.firstItem == 0) return null;
				    fs.Seek(fh.firstItem, SeekOrigin.Begin);
				    BlockHeader bh = ReadBlockHeader(br);
			        object o = ReadEntry(br, bh.size);
					
				    if(bh.nextitem == 0) {
					    fh.firstItem = 0;
					    fh.lastItem = 0;
				    } else {
					    fh.firstItem = bh.nextitem;
				    }
					
				    fs.Seek(0, SeekOrigin.Begin);
				    WriteHeader(bw, fh);
				
				    // The bytes before firstItem are dead space. With PageSize 4 the threshold is
				    // 4*1024+32 = 4128, so a firstItem of 5000 starts a compaction. The new thread
				    // blocks on the mutex until the finally block below releases it.
				    if(PageSize > 0 && m_options == PersistentQueueOptions.OptimizeForEnqueue && !m_compacting && fh.firstItem > ((PageSize * 1024) + 32)) {
					    BeginCompacting();
				    }				
				    return o;
			    } finally {
				    if(fs != null) fs.Close();
				    m_fileLock.ReleaseMutex();
			    }
		    }
		
	    /// <summary>
	    /// Creates the file with an empty header if it is missing. The new item is always linked in
	    /// as the last block.
	    /// </summary>
	    public void Enqueue(object item) {
		    m_fileLock.WaitOne();
		    FileStream fs = null;
		    try {
			    FileInfo fi = new FileInfo(m_fileName);
			    if(!fi.Exists) {
				    fs = new FileStream(fi.FullName, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
				    WriteHeader(new BinaryWriter(fs), FileHeader.Empty);
			    } else {
				    fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
			    }
			    BinaryReader br = new BinaryReader(fs);
			    BinaryWriter bw = new BinaryWriter(fs);
			    byte[] ba = EncodeEntry(item);
				// When no page size is set, the first item sets it to its own size rounded up to
				// whole kilobytes. A 2500-byte item gives Ceiling(2.44) = 3. A zero-length item
				// gives 0, which is then raised to 1. Items over 32767 KB make Convert.ToInt16
				// throw an OverflowException.
				if(PageSize == 0) {
					// if the pagesize is 0, that means we need one item packed into one page
					PageSize = Convert.ToInt16(System.Math.Ceiling(ba.Length / 1024.0));
					if(m_pageSize <= 0) {
						m_pageSize = 1;
					}
				}
			    fs.Seek(0, SeekOrigin.Begin);
			    FileHeader fh = ReadFileHeader(br);
						
			    BlockHeader bh;
			    bh.nextitem = 0;
			    bh.size = ba.Length;
			    long position;
				    
					
			    // An empty queue writes at offset 32, over any stale bytes. Otherwise the new
			    // block goes right after the last block's payload, and the last block's nextitem
			    // is patched to point at it. For example, a last block at 32 with size 20 gives
			    // 32+12+20 = 64.
			    if(fh.firstItem == 0) {
				    position = FileHeader.LENGTH;
			    } else if(fh.lastItem != 0) {
				    fs.Seek(fh.lastItem, SeekOrigin.Begin);
				    BlockHeader bh2 = ReadBlockHeader(br);
				    position = fs.Position + bh2.size;
				    bh2.nextitem = position;
				    fs.Seek(fh.lastItem, SeekOrigin.Begin);
				    WriteHeader(bw, bh2);
			    } else {
				    position = fs.Length;
			    }
					
			    fs.Seek(position, SeekOrigin.Begin);
			    WriteHeader(bw, bh);
			    WriteEntry(bw, ba);
			    // When the queue was empty, the new block is both the first and the last block.
			    if(fh.firstItem == 0) {
				    fh.firstItem = position;
			    }
			    fh.lastItem = position;
			    fs.Seek(0, SeekOrigin.Begin);
			    WriteHeader(bw, fh);
				
				if(PageSize > 0 && m_options == PersistentQueueOptions.OptimizeForDequeue && !m_compacting && fh.firstItem > ((PageSize * 1024) + 32)) {
					BeginCompacting();
				}
				
		    } finally {
			    if(fs != null) fs.Close();
			    m_fileLock.ReleaseMutex();
		    }
	    }

		public void Compact() {
			this.Compact(true);
		}
		/// <summary>
		/// The asynchronous path holds the mutex only while it starts the thread. The synchronous
		/// path runs the compaction on the caller's thread, and that code takes the mutex itself.
		/// </summary>
		public void Compact(bool asynch) {
			if(asynch) {
				m_fileLock.WaitOne();
				try {
					this.BeginCompacting();
				} finally {
					m_fileLock.ReleaseMutex();
				}
			} else {
				this.CompactThread();
			}
		}
        /// <summary>
        /// Marks the queue closed under the mutex, then waits for any running compaction thread to
        /// finish.
        /// </summary>
        public void Close()
        {
            m_fileLock.WaitOne();
            try
            {
                this.m_closed = true;
            }
            finally
            {
                m_fileLock.ReleaseMutex();
            }
            // if we have a compact thread, block until it finished processing
            if (this.m_compactThread != null && this.m_compactThread.IsAlive)
            {
                this.m_compactThread.Join();
            }
        }
		/// <summary>
		/// m_compacting is set before Start, so a threshold check made before the thread runs sees
		/// a compaction already under way.
		/// </summary>
		private void BeginCompacting() {
			if(m_compacting) return;
			ThreadStart ts = new ThreadStart(CompactThread);
			m_compactThread = new Thread(ts);
			m_compacting = true;
			m_compactThread.Start();
		}
		/// <summary>
		/// Rebuilds the live chain in memory with every offset reduced by the dead space, writes it
		/// over the start of the file and truncates the rest. The whole live content is held in
		/// memory at once.
		/// </summary>
		private void CompactThread() {
			m_fileLock.WaitOne();
			FileStream fs = null;
			try {
				m_compacting = true;
                if (this.m_closed) {
                    return;
                }
				FileInfo fi = new FileInfo(m_fileName);
				if(!fi.Exists) return;
					fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
					BinaryReader br = new BinaryReader(fs);
					fs.Seek(0, SeekOrigin.Begin);
					FileHeader fh = ReadFileHeader(br);
			    // An empty queue is cut back to just its 32-byte header.
			    if(fh.firstItem == 0) {
					fs.SetLength(FileHeader.LENGTH); // clear the file
					return;
				}
				// For example, a firstItem of 5000 gives an offset of 4968, so that block moves to
				// 32 and every non-zero nextitem drops by 4968.
				long offset = fh.firstItem - FileHeader.LENGTH;
				// a page size of -1 (no compaction on dequeue) gives no starting capacity
				MemoryStream ms = new MemoryStream(System.Math.Max(0, m_pageSize * 1024));
				BinaryWriter bw = new BinaryWriter(ms);
				long position = fh.firstItem;
				fh.firstItem = fh.firstItem - offset;
				fh.lastItem = fh.lastItem - offset;
				WriteHeader(bw, fh);
	
				while(position > 0) {
					fs.Seek(position, SeekOrigin.Begin);
					BlockHeader bh = ReadBlockHeader(br);
					position = bh.nextitem;
					byte[] buffer = new byte[bh.size];
					br.Read(buffer, 0, buffer.Length);
					// Only non-zero links are shifted, so 0 stays the end-of-chain marker.
					if(position > 0)
						bh.nextitem = bh.nextitem - offset;
					WriteHeader(bw, bh);	
					bw.Write(buffer);
				}
				bw.Flush();
				fs.Seek(0, SeekOrigin.Begin);
				ms.Seek(0, SeekOrigin.Begin);	
				byte[] chunk = new byte[1024];
				int count = 1024;
				while(count > 0) {
					count = ms.Read(chunk, 0, 1024);
					if(count > 0)
						fs.Write(chunk, 0, count);
				}
				fs.Flush();
				// The rebuilt content is never longer than the old file, so setting the length
				// drops the old tail.
				fs.SetLength(ms.Length);
		    } finally {
				// Cleared even when the compaction fails, so a later threshold check can start a
				// new one.
				m_compacting = false;
			    if(fs != null) fs.Close();
			    m_fileLock.ReleaseMutex();
		    }
		}
		/// <summary>
		/// Primitives are written with BinaryWriter as fixed-size values, and a string gets a
		/// length prefix. A Convert.ToX call throws when the value can't be converted to the
		/// configured type.
		/// </summary>
		private byte[] EncodeEntry(object o) {
			BinaryWriter bw = null;
			MemoryStream ms = new MemoryStream();
			if(m_typecode != TypeCode.Object) {
				bw = new BinaryWriter(ms);
			}
			switch(m_typecode) {
				case TypeCode.Object:
				m_formatter.Serialize(ms, o);
            break;
            case TypeCode.Int16:
				bw.Write(Convert.ToInt16(o));
            break;
            case TypeCode.Int32:
				bw.Write(Convert.ToInt32(o));
            break;
            case TypeCode.Int64:
				bw.Write(Convert.ToInt64(o));
            break;
            case TypeCode.SByte:
				bw.Write(Convert.ToSByte(o));
            break;
			case TypeCode.Single:
				bw.Write(Convert.ToSingle(o));
            break;
			case TypeCode.String:
				bw.Write(Convert.ToString(o));
            break;
			case TypeCode.UInt16:
				bw.Write(Convert.ToUInt16(o));
            break;
			case TypeCode.UInt32:
				bw.Write(Convert.ToUInt32(o));
            break;
			case TypeCode.UInt64:
				bw.Write(Convert.ToUInt64(o));
            break;
			case TypeCode.Boolean:
				bw.Write(Convert.ToBoolean(o));
            break;
			case TypeCode.Byte:
				bw.Write(Convert.ToByte(o));
            break;
			case TypeCode.Char:
				bw.Write(Convert.ToChar(o));
            break;
			case TypeCode.Decimal:
				bw.Write(Convert.ToDecimal(o));
            break;
			case TypeCode.Double:
				bw.Write(Convert.ToDouble(o));
            break;
			}
			if(bw != null) {
				bw.Flush();
			}
			return ms.ToArray();
		}
		private void WriteEntry(BinaryWriter bw, byte[] buffer) {
	        bw.Write(buffer, 0, buffer.Length);
	        bw.Flush();
		}
		/// <summary>
		/// Each branch reads exactly the bytes that the matching EncodeEntry branch wrote, so the
		/// length argument isn't needed to find the end of the entry.
		/// </summary>
		private object ReadEntry(BinaryReader br, int length) {
			switch(m_typecode) {
				case TypeCode.Object:
				return m_formatter.Deserialize(br.BaseStream);
            case TypeCode.Int16:
            return br.ReadInt16();
            case TypeCode.Int32:
            return br.ReadInt32();
            case TypeCode.Int64:
            return br.ReadInt64();
            case TypeCode.SByte:
			return br.ReadSByte();
			case TypeCode.Single:
			return br.ReadSingle();
			case TypeCode.String:
			return br.ReadString();
			case TypeCode.UInt16:
			return br.ReadUInt16();
			case TypeCode.UInt32:
			return br.ReadUInt32();
			case TypeCode.UInt64:
			return br.ReadUInt64();
			case TypeCode.Boolean:
			return br.ReadBoolean();
			case TypeCode.Byte:
			return br.ReadByte();
			case TypeCode.Char:
			return br.ReadChar();
			case TypeCode.Decimal:
			return br.ReadDecimal();
			case TypeCode.Double:
			return br.ReadDouble();
			default:
			return null;
			}
		}
	    private BlockHeader ReadBlockHeader(BinaryReader br) {
		    BlockHeader bh;
		    bh.nextitem = br.ReadInt64();
		    bh.size = br.ReadInt32();
		    return bh;
	    }
	    /// <summary>
	    /// All 32 bytes are read, so the stream is left at offset 32.
	    /// </summary>
	    private FileHeader ReadFileHeader(BinaryReader br) {
		    FileHeader fh;
		    fh.firstItem = br.ReadInt64();
		    fh.lastItem = br.ReadInt64();
			// skip the rest
			br.ReadInt64();
			br.ReadInt64();
		    return fh;
	    }
	    private void WriteHeader(BinaryWriter bw, BlockHeader bh) {
		    bw.Write(bh.nextitem);
		    bw.Write(bh.size);
		    bw.Flush();
	    }
	    private void WriteHeader(BinaryWriter bw, FileHeader fh) {
		    bw.Write(fh.firstItem);
		    bw.Write(fh.lastItem);
		    bw.Write(0L);
		    bw.Write(0L);
		    bw.Flush();
	    }
	}
}
