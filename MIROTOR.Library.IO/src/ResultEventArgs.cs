/*
 * Event data for the Result event, carrying to each handler the object given to
 * DataProxyBase.ReturnObject.
 */
using System;

namespace MIROTOR.Library.IO
{
	public delegate void ResultEventHandler(object sender, ResultEventArgs e);

	public class ResultEventArgs : EventArgs
	{
		private Object _result;
		
		public ResultEventArgs(Object result)
		{
			this._result = result;
		}

		/// <summary>
		/// Returns the result.
		/// </summary>
		public Object Result
		{
			get 
			{
				return this._result;
			}
		}
	}
}
