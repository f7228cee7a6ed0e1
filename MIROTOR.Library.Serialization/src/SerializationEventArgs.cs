/*
 * Base event data for serialization hooks, holding the SerializationInfo and StreamingContext and
 * reading the stored version tag on demand.
 */
using System;
using System.Runtime.Serialization;

namespace MIROTOR.Library.Serialization
{
	public class SerializationEventArgs : EventArgs
	{
		private SerializationInfo _serializationInfo;
		private StreamingContext _streamingContext;
		private string _serializationVersion = null;

		public SerializationEventArgs(SerializationInfo info, StreamingContext context)
		{
			_serializationInfo = info;
			_streamingContext = context;
		}

		public SerializationInfo SerializationInfo 
		{
			get { return _serializationInfo; }
		}

		public StreamingContext StreamingContext 
		{
			get { return _streamingContext; }
		}

		public string SerializationVersion 
		{
			get
			{
				if(_serializationVersion == null && SerializationInfo != null) 
				{
					try 
					{
						_serializationVersion = SerializationInfo.GetString("__VERSION");
					}
					catch 
					{
						// older items don't have this value
						_serializationVersion = "0.0.0.0";
					}
				}
				return _serializationVersion;
			}
		}
	}
}
