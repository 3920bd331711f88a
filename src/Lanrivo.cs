using System;
using System.IO.Ports;
using LANRIVO.Logging.Disk;
using System.Collections.Generic;
using System.Threading;

namespace LANRIVO
{
	public class Lanrivo
	{
		private SerialPort port;

		public delegate void ChangedEventHandler(object sender, int val);

		public event ChangedEventHandler Changed;

		protected virtual void OnChanged(int val) {
			if (Changed != null)
				Changed(this, val);
		}

		private void Log(string msg) {
			if (loggers != null)
				foreach (var log in loggers)
					log.Log(msg);
		}

		#region Private_members
		/// <summary>
		/// Raw bytes of one reply; bufferpos counts them from 0 to 8.
		/// </summary>
		private byte[] buffer = new byte[8];
		private int bufferpos = 0;
		private DateTime preDT = DateTime.Now;
		private DateTime requestDT = DateTime.Now;
		/// <summary>
		/// Decoded values are never negative, so the first valid reply always raises Changed.
		/// </summary>
		private int preval = -999999;

		private List<ILogger> loggers = null;

		Thread thread = null;
		bool isRunning = false;
		bool isCyclic = false;
		bool turnOnCyclic = false;

		#endregion

		public Lanrivo(List<ILogger> loggers) {
			this.loggers = loggers;
		}

		/// <summary>
		/// Polling loop: sends "S" only while isCyclic is set, then waits for a full eight-byte
		/// reply to set it again, so only one request is outstanding. A request left with no reply
		/// for a second, lost or never sent, is sent again. Exceptions are swallowed to keep
		/// polling alive.
		/// </summary>
		public void Cycle() {
			
			this.isCyclic = true;
			this.turnOnCyclic = false;

			while (this.isRunning) {
				try {
					Thread.Sleep(10);
					if (this.isCyclic || (this.turnOnCyclic && DateTime.Now - requestDT > TimeSpan.FromSeconds(1))) {
						if (port != null && port.IsOpen) {
							this.isCyclic = false;
							this.turnOnCyclic = true;
							requestDT = DateTime.Now;
							// Not logged, so polling does not flood the log.
							Write("S", false);
						}
					}
				} catch (Exception) {
				}
			}
		}

		public bool Open(int com, int baud) {

			bool rez = false;

			if (port != null && port.IsOpen) {
				Log("port is already opened");
				return false;
			}

			try {
				port = new SerialPort($"COM{com}", baud, Parity.None, 8, StopBits.One);
				port.RtsEnable = false;
				port.DtrEnable = true;
				port.ReadTimeout = SerialPort.InfiniteTimeout;
				port.WriteTimeout = SerialPort.InfiniteTimeout;
				// Handlers are attached before Open so no early data or error is missed.
				port.DataReceived += ComDataReceived;
				port.ErrorReceived += ComErrorReceived;
				port.Open();

				rez = true;

				// Returns true from here on, once the port is open.
				this.Reset();

				// Set before the thread starts, so a Close right after Open still stops it.
				this.isRunning = true;
				this.thread = new Thread(this.Cycle);
				this.thread.Start();
			} catch (Exception e1) {
				Log(e1.Message);
			}
			
			return rez;
		}

		public void Write(string msg) {
			this.Write(msg, true);
		}

		public void Reset() {
			this.Write("R", true);
			this.Write("D", true);
			this.Write("A", true);
		}

		/// <summary>
		/// Locking port keeps polling writes from interleaving with caller writes.
		/// </summary>
		public void Write(string msg, bool log) {
			lock (port) {
				if (log)
					this.Log(msg);
				port.Write(msg);
			}
		}

		public int Val() {
			return preval;
		}

		public string FormatedVal() {
			return $"lastVal = {preval.ToString()} on {preDT.ToString()}";
		}

		public void Close() {
			isCyclic = false;
			// Join before closing so Cycle never writes to a closed port.
			isRunning = false;
			//
			// Wait until thread ends
			//
			// thread is null until an Open succeeds.
			this.thread?.Join();

			lock (port)
				port.Close();

			port.DataReceived -= ComDataReceived;
			port.ErrorReceived -= ComErrorReceived;
			port = null;
		}

		private void ComErrorReceived(object sender, SerialErrorReceivedEventArgs e) {
			Log($"error: {e.EventType.ToString()}");
		}

		public void ComDataReceived(object sender, SerialDataReceivedEventArgs e) {
			if (sender == null)
				return;
			var sp = (SerialPort)sender;

			// Close() takes the same lock, so the port is never closed in the middle of a read.
			lock (sp)
			while (sp.IsOpen && sp.BytesToRead > 0) {
				byte[] buf = new byte[sp.BytesToRead];
				int count = sp.Read(buf, 0, buf.Length);

				for (int i = 0; i < count; i++) {
					buffer[bufferpos++] = buf[i];
					// A reply ends at its eighth byte or at an earlier LF, which no digit value is, so
					// the framing recovers after a lost or extra byte.
					if (bufferpos == 8 || buf[i] == 10) {
						// A valid reply is eight bytes ending in CR LF.
						if (bufferpos == 8 && buffer[6] == 13 && buffer[7] == 10) {
							// Each byte is a decimal digit by raw value: bytes 0,0,1,2,3,4 give
							// 1234.
							int val = buffer[5] + (buffer[4] * 10) + (buffer[3] * 100) + (buffer[2] * 1000) + (buffer[1] * 10000) + (buffer[0] * 100000);

							preDT = DateTime.Now;

							if (preval != val) {
								// Handlers still see the old Val() during the event.
								OnChanged(val);
								preval = val;
							}
						} else {
							Log("data format mishmash");
						}

						bufferpos = 0;

						// Re-arm polling after any reply that ended, valid or not.
						if (this.turnOnCyclic) {
							this.turnOnCyclic = false;
							this.isCyclic = true;
						}
					}
				}
			}
		}
	}
}
