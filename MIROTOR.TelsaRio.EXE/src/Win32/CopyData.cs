using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

namespace MIROTOR.TelsaRio.EXE.Win32
{
	public delegate void DataReceivedEventHandler(object sender, DataReceivedEventArgs e);

	/// <summary>
	/// The channel name and object that arrived in one WM_COPYDATA message.
	/// </summary>
	public class DataReceivedEventArgs : EventArgs
	{
		private readonly string _channelName;
		private readonly object _data;

		public DataReceivedEventArgs(string channelName, object data)
		{
			_channelName = channelName;
			_data = data;
		}

		public string ChannelName
		{
			get { return _channelName; }
		}

		public object Data
		{
			get { return _data; }
		}
	}

	/// <summary>
	/// Listens on the window it is assigned to for WM_COPYDATA messages. Each message carries a
	/// channel name and a serialized object; DataReceived is raised for those on one of Channels.
	/// Send puts such a message to every top-level window.
	/// </summary>
	public class CopyData : NativeWindow
	{
		private const int WM_COPYDATA = 0x004A;
		private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);

		[StructLayout(LayoutKind.Sequential)]
		private struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public int cbData;
			public IntPtr lpData;
		}

		[DllImport("user32.dll")]
		private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

		private readonly ArrayList _channels = new ArrayList();

		public event DataReceivedEventHandler DataReceived;

		public ArrayList Channels
		{
			get { return _channels; }
		}

		public static void Send(IntPtr sender, string channelName, object data)
		{
			MemoryStream stream = new MemoryStream();
			new BinaryFormatter().Serialize(stream, new object[] { channelName, data });
			byte[] bytes = stream.ToArray();

			COPYDATASTRUCT cds;
			cds.dwData = IntPtr.Zero;
			cds.cbData = bytes.Length;
			cds.lpData = Marshal.AllocHGlobal(bytes.Length);
			try
			{
				Marshal.Copy(bytes, 0, cds.lpData, bytes.Length);
				SendMessage(HWND_BROADCAST, WM_COPYDATA, sender, ref cds);
			}
			finally
			{
				Marshal.FreeHGlobal(cds.lpData);
			}
		}

		protected override void WndProc(ref Message m)
		{
			if (m.Msg == WM_COPYDATA)
			{
				object[] packet = null;
				try
				{
					COPYDATASTRUCT cds = (COPYDATASTRUCT) Marshal.PtrToStructure(m.LParam, typeof(COPYDATASTRUCT));
					byte[] bytes = new byte[cds.cbData];
					Marshal.Copy(cds.lpData, bytes, 0, cds.cbData);
					packet = new BinaryFormatter().Deserialize(new MemoryStream(bytes)) as object[];
				}
				catch (Exception)
				{
					// Another program's WM_COPYDATA: not ours to read.
				}
				if (packet != null && packet.Length == 2 && _channels.Contains(packet[0]))
				{
					m.Result = new IntPtr(1);
					if (DataReceived != null)
						DataReceived(this, new DataReceivedEventArgs((string) packet[0], packet[1]));
					return;
				}
			}
			// Where the runtime hands each message to every NativeWindow of a handle (Mono), the
			// window's own control comes first and has already given it its default handling.
			if (NativeWindow.FromHandle(m.HWnd) == this)
				base.WndProc(ref m);
		}
	}
}
