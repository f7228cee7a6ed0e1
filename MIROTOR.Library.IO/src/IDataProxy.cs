using System;
using System.Collections;

namespace MIROTOR.Library.IO {
	/// <summary>
  /// common methods to proxy data from a data source.
  /// </summary>
  public interface IDataProxy : IDisposable {
    /// <summary>
    /// gets the properties of the resource or transaction.
    /// </summary>
    Hashtable GetProperties();
    /// <summary>
    /// seeks the data position of the next data returned.
    /// </summary>
    void Seek(long position);
    /// <summary>
    /// reads the next set of data available.
    /// </summary>
    byte[] Read();
    /// <summary>
    /// reads the specified amount of data.
    /// </summary>
    byte[] Read(int size);
    /// <summary>
    /// closes the data stream.
    /// </summary>
    void Close();
    /// <summary>
    /// a sub data stream.
    /// </summary>
    bool NextStream();
    /// <summary>
    /// returns the exception that occured.
    /// </summary>
    void ReturnException(Exception exception);
    /// <summary>
    /// returns the object result.
    /// </summary>
    void ReturnObject(object result);
  }
}
