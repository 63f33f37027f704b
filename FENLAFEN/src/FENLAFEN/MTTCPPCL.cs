namespace FENLAFEN
{
	using System;
	using System.Linq;
	using System.Net.Sockets;
	using System.Threading.Tasks;
	using TelsaLio;

	/// <summary>
	/// TCP link to a device: Open connects and starts a background reader, Send writes raw bytes or
	/// hex text, and OnError is raised once the reader stops for any reason.
	/// </summary>
	public class MTTCPPCL
	{
		public event EventHandler<byte[]> OnDataReceived;
		public event EventHandler OnError;

		TcpClient socket;
		Task readingTask;

		public async Task<bool> Open(string address, int port = 26)
		{
			try
			{
				socket = new TcpClient();
				// The port is 26 unless the caller gives another. Any connect failure is
				// swallowed and reported as false, and the unconnected client is closed.
				await socket.ConnectAsync(address, port);
				// The reader starts only after ConnectAsync succeeds, so it never reads from an
				// unconnected socket.
				readingTask = new Task(ReadingTaskAction);
				readingTask.Start();
				return true;
			}
			catch (Exception)
			{
				socket.Close();
				socket = null;
			}
			return false;
		}

		public void Close()
		{
			if (socket != null)
			{
				// Flush and the short pause run before Close so bytes already handed to the stream
				// are not dropped by the close; a client that never connected has no stream.
				if (socket.Connected)
					socket.GetStream().Flush();
				System.Threading.Thread.Sleep(100);
				socket.Close();
				socket = null;
			}
		}

		public async Task<bool> Send(byte[] data)
		{
			try
			{
				if (socket != null)
				{
					await socket.GetStream().WriteAsync(data, 0, data.Length);
					return true;
				}
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Hex text goes through utils.HexStringToByteArray, so odd-length text gains a leading
		/// zero and bad digit pairs become 0x00.
		/// </summary>
		public async Task<bool> Send(string hex)
		{
			return await Send(utils.HexStringToByteArray(hex));
		}

		private void ReadingTaskAction()
		{
			try
			{
				while (true)
				{
					// A fresh buffer each pass means the array given to OnDataReceived is never
					// overwritten by a later read.
					byte[] buffer = new byte[1024];
					var readingTask = socket.GetStream().ReadAsync(buffer, 0, 1024);

					readingTask.Wait();
					// A zero-byte read means the remote end closed the stream, so it ends the loop
					// the same way a fault does.
					if (readingTask.IsCompleted && !readingTask.IsFaulted && !readingTask.IsCanceled && readingTask.Result > 0)
					{
						if (OnDataReceived != null)
							OnDataReceived(this, buffer.Take(readingTask.Result).ToArray());
					}
					else
					{
						break;
					}
				}
			}
			catch (Exception)
			{
			}
			// Reached on every exit from the loop, whether an orderly close or an exception, so
			// OnError is the single signal that the link is gone.
			if (OnError != null)
				OnError(this, null);
		}
	}
}
