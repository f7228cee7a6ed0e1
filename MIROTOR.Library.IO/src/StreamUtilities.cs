/*
 * Static helpers that turn a stream into a string or a byte array, turn a string or an array into
 * a rewound MemoryStream, and copy one stream into another.
 */
using System.IO;

namespace MIROTOR.Library.IO {
  public class StreamUtilities {
    private StreamUtilities() {
    }

    /// <summary>
    /// Reads from the stream's current position to its end. The reader is not disposed, so s stays
    /// open.
    /// </summary>
    public static string ToString(Stream s) {
      TextReader tr = new StreamReader(s);
      try {
        return tr.ReadToEnd();
      } finally {
        tr = null;
      }
    }

    /// <summary>
    /// Asks for s.Length bytes starting at the current position, so a stream that isn't at 0
    /// returns fewer bytes. The stream must also support Length.
    /// </summary>
    public static byte[] ToArray(Stream s) {
      BinaryReader br = new BinaryReader(s);
      try {
        return br.ReadBytes((int)s.Length);  
      } finally {
        br = null;
      }
    }

    /// <summary>
    /// Writes the string as UTF-8 through StreamWriter. The capacity is the character count and
    /// grows as needed, and the stream is rewound before it is returned.
    /// </summary>
    public static MemoryStream ToStream(string s) {
      MemoryStream ms = new MemoryStream(s.Length);
      TextWriter tw = new StreamWriter(ms);
      try {
        tw.Write(s);
        tw.Flush();
        ms.Seek(0, SeekOrigin.Begin);
        return ms;
      } finally {
        tw = null;
      }
    }

    public static MemoryStream ToStream(byte[] a) {
      MemoryStream ms = new MemoryStream(a);
      ms.Seek(0, SeekOrigin.Begin);
      return ms;
    }

    /// <summary>
    /// Copies from the current position of original in 56 KB chunks, flushing the target after
    /// every chunk.
    /// </summary>
    public static void CopyStream(Stream original, Stream stream) {
      int c = 0;
      byte[] buffer = new byte[56 * 1024];
      while((c = original.Read(buffer, 0, 56 * 1024)) > 0) {
        stream.Write(buffer, 0, c);
        stream.Flush();
      }
    }
  }
}
