using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace UsbRfKitLib
{
	/// <summary>
	/// Process-wide singleton reached through Instance. It starts disabled, so no boards are listed
	/// until Enabled is set to true.
	/// </summary>
	public sealed class MasterBoardManager : IDisposable
	{
		public event MasterBoardChangedHandler MasterBoardConnected;
		public event MasterBoardChangedHandler MasterBoardDisconnected;

		/// <summary>
		/// Assigned once by the static constructor, so Instance is never null.
		/// </summary>
		private static readonly MasterBoardManager instance = null;

		private IList connectedBoards;
		private bool isMessageFilteringEnabled;
		private IntPtr windowHandle;
		private Form messageFilterForm;
		private MessageFilter messageFilter;
		private bool enabled;

		private bool disposed = false;
		private readonly object lockObj = new object();

		static MasterBoardManager()
		{
			instance = new MasterBoardManager();
		}

		private MasterBoardManager()
		{
			connectedBoards = new ArrayList();
			windowHandle = IntPtr.Zero;
			messageFilter = new MessageFilter();
			// DevicesChanged fires on whichever thread owns the window the filter is attached to.
			messageFilter.DevicesChanged += new EventHandler(DeviceConfigurationChanged);
		}

		///<summary>
		/// Retrieves the connected MasterBoards.
		///</summary>
		///<returns>An array of all connected MasterBoards.</returns>
		public MasterBoard[] GetConnectedMasterBoards()
		{
			// Returns a snapshot copy, so boards added or removed later do not change the returned
			// array.
			CheckDisposed();

			lock(lockObj)
			{
				MasterBoard[] array = new MasterBoard[connectedBoards.Count];
				connectedBoards.CopyTo(array, 0);

				return array;
			}
		}

		///<summary>
		/// Retrieves the instance of the USB Device Manager.
		///</summary>
		public static MasterBoardManager Instance
		{
			get { return instance; }
		}

		///<summary>
		/// Retrieves the version of the software driver.
		///</summary>
		public Version ServerVersion
		{
			get
			{
				return Assembly.GetAssembly(typeof(MasterBoardManager)).GetName().Version;
			}
		}

		///<summary>
		/// Retrieves the version of the FTDI library installed on the system.
		///</summary>
		public Version FtdiLibraryVersion
		{
			get
			{
				uint ftdiLibVersion;

				// On failure callers get version 0.0 rather than an exception.
				FTD2XXNative.FT_STATUS status = FTD2XXNative.FT_GetLibraryVersion(out ftdiLibVersion);

				if(status != FTD2XXNative.FT_STATUS.FT_OK)
				{
					return new Version();
				}

				// Bits 16-23, 8-15 and 0-7 hold major, minor and patch, and the top byte is
				// ignored. Example: 0x00020C18 gives 2.12.24.
				int major = (int)((ftdiLibVersion & 0x00ff0000) >> 16);
				int minor = (int)((ftdiLibVersion & 0x0000ff00) >> 8);
				int patch = (int)(ftdiLibVersion & 0x000000ff);

				return new Version(major, minor, patch);
			}
		}

		///<summary>
		/// Retrieves the version of the FTDI driver installed on the system.
		///</summary>
		public Version FtdiDriverVersion
		{
			get
			{
				// Reading the driver version needs an open device handle. The first board with
				// port A or port B open supplies it.
				IntPtr handle = IntPtr.Zero;

				lock(lockObj)
				{
					foreach(MasterBoard m in connectedBoards)
					{
						if(m.IsPortAOpen == true)
						{
							handle = m.HandlePortA;
							break;
						}
						else if(m.IsPortBOpen == true)
						{
							handle = m.HandlePortB;
							break;
						}
					}
				}

				// With no board open, version 0.0 is returned.
				if(handle == IntPtr.Zero)
				{
					return new Version();
				}

				uint driverVersion;
				FTD2XXNative.FT_STATUS status = FTD2XXNative.FT_GetDriverVersion(handle, out driverVersion);

				if(status != FTD2XXNative.FT_STATUS.FT_OK)
				{
					return new Version();
				}

				int major = (int)((driverVersion & 0x00ff0000) >> 16);
				int minor = (int)((driverVersion & 0x0000ff00) >> 8);
				int patch = (int)(driverVersion & 0x000000ff);

				return new Version(major, minor, patch);
			}
		}

		///<summary>
		/// Gets or sets whether or not the MasterBoardManager is enabled.
		///</summary>
		///<value><i>true</i> if the MasterBoardManager is enabled, otherwise <i>false</i>.</value>
		public bool Enabled
		{
			get { return enabled; }
			set
			{
				CheckDisposed();

				// Only a change of value does anything. Enabling rebuilds the list and raises
				// MasterBoardConnected for each board. Disabling closes every board and raises
				// MasterBoardDisconnected for each.
				if (!enabled && value)
				{
					enabled = true;
					RecreateDeviceList();
				}
				else if (enabled && !value)
				{
					enabled = false;
					CloseMasterBoards();
				}
			}
		}

		///<summary>
		/// Gets or sets the window handle to process USB window messages.
		///</summary>
		///<value>A handle to a window. The default value is <b>IntPtr.Zero</b>.</value>
		public IntPtr WindowHandle
		{
			get { return windowHandle; }
			set
			{
				CheckDisposed();

				// The filter holds at most one window, so the old one is released before the new
				// one is attached. While filtering is off, only the handle is stored.
				if(isMessageFilteringEnabled == true)
				{
					if(messageFilter.Handle != IntPtr.Zero)
					{
						messageFilter.ReleaseHandle();
					}

					if(value != IntPtr.Zero)
					{
						messageFilter.AssignHandle(value);
					}
				}
				windowHandle = value;
			}
		}

		///<summary>
		/// Gets or sets whether or not the manager catches USB window messages and raises events when USB devices are connected or disconnected.
		///</summary>
		///<value><i>true</i> if the application should monitor for USB device messages, otherwise <i>false</i>. The default value is <i>false</i>.
		///<para>Set this value to <i>false</i> to stop the manager from monitoring for USB messages.</para></value>
		public bool IsMessageFilteringEnabled
		{
			get { return isMessageFilteringEnabled; }
			set
			{
				CheckDisposed();

				if (!isMessageFilteringEnabled && value)
				{
					// With no window yet, only the flag changes. Setting WindowHandle later
					// attaches the filter.
					if (windowHandle != IntPtr.Zero)
					{
						messageFilter.AssignHandle(windowHandle);
					}
				}
				else if (isMessageFilteringEnabled && !value)
				{
					if (messageFilter.Handle != IntPtr.Zero)
					{
						messageFilter.ReleaseHandle();
					}
				}
				isMessageFilteringEnabled = value;
			}
		}

		///<summary>
		/// Gets whether or not the manager has created its optional dispatch thread.
		///</summary>
		///<value><i>true</i> if the USB dispatch thread is running, otherwise <i>false</i>.</value>
		public bool IsMessageLoopRunning
		{
			// This becomes true once the loop thread has created its form, before
			// CreateMessageLoop returns.
			get { return messageFilterForm != null ; }
		}

		///<summary>
		/// Creates a separate thread to process USB device messages. 
		///</summary>
		///<remarks>This method, if called, should be called only once and right after the MasterBoardManager object is created.</remarks>
		public void CreateMessageLoop()
		{
			CheckDisposed();

			if(IsMessageLoopRunning == true)
			{
				throw new InvalidOperationException("There is already a message loop running.");
			}

			Thread thread = new Thread(new ThreadStart(MessageFilterThreadProc));
			// A background thread never keeps the process alive.
			thread.IsBackground = true;
			thread.Start();

			// Returns once the loop thread has created its form and window, so a second call or
			// CloseMessageLoop finds them.
			while(thread.IsAlive && (messageFilterForm == null || !messageFilterForm.IsHandleCreated))
			{
				Thread.Sleep(1);
			}
		}

		///<summary>
		/// The actual message filter thread.
		///</summary>
		private void MessageFilterThreadProc()
		{
			// The form is created on this thread so that its window, and the device messages sent
			// to it, belong to this thread's message loop.
			messageFilterForm = new Form();

			using(messageFilterForm)
			{
				// Setting WindowHandle also attaches the filter if filtering is already enabled.
				WindowHandle = messageFilterForm.Handle;

				// Runs with no main form until ExitThread is called on this thread. The form is
				// disposed afterwards.
				Application.Run();
			}
		}

		///<summary>
		/// Ends the previously started message processing.
		///</summary>
		///<remarks>This method, should be called once before the end of the application if CreateMessageLoop() has been called.</remarks>
		public void CloseMessageLoop()
		{
			CheckDisposed();

			if(IsMessageLoopRunning == false)
			{
				throw new InvalidOperationException("There is no message loop running.");
			}

			// Filtering is turned off first so the filter lets go of the window before the loop
			// ends.
			IsMessageFilteringEnabled = false;
			// ExitThread only ends the loop of the calling thread, so Invoke runs it on the loop
			// thread.
			messageFilterForm.Invoke(new MethodInvoker(ShutdownMessageFilterThread));
			messageFilterForm = null;
			WindowHandle = IntPtr.Zero;
		}

		///<summary>
		/// Shuts down the previously created message processing thread.
		///</summary>
		private void ShutdownMessageFilterThread()
		{
			Application.ExitThread();
		}

		private void DeviceConfigurationChanged(object sender, EventArgs args)
		{
			// Device messages that arrive while filtering is off are ignored.
			if(IsMessageFilteringEnabled == true)
			{
				RefreshDeviceList();
			}
		}

		///<summary>
		/// Adds new MasterBoard objects or removes existing ones from the list of connected MasterBoards. 
		///</summary>
		///<remarks>
		/// This method compares the list of devices found by the underlying FTD2XX driver against
		/// the list of connected MasterBoards and removes those not found in the former list and creates new MasterBoard
		/// objects for those found but have not been added to the list of connected boards.
		///</remarks>
		public void RefreshDeviceList()
		{
			CheckDisposed();

			if (!enabled)
				return;

			lock(lockObj)
			{
				Ft2232Device[] deviceList = Ft2232DeviceEnumerator.GetConnectedDevices();

				// Walks backwards so that removing an entry does not shift boards still to be
				// visited. Boards are matched to devices by serial number only.
				for (int i = connectedBoards.Count - 1; i >= 0; --i)
				{
					MasterBoard m = (MasterBoard)connectedBoards[i];

					if (!Contains(m, deviceList))
					{
						CloseMasterBoard(m, true);
					}
				}

				foreach(Ft2232Device d in deviceList)
				{
					// A new board is created only for a device that passes IsSibDevice and has no
					// board with the same serial number.
					if(IsSibDevice(d) == true && Contains(d, connectedBoards) == false)
					{
						CreateMasterBoard(d);
					}
				}
			}
		}

		///<summary>
		/// Enumerates the FTD2XX-attached MasterBoards and reopens the valid ones.
		///</summary>
		///<remarks>This method should be called only once when MasterBoardManager is created.</remarks>
		public void RecreateDeviceList()
		{
			CheckDisposed();

			if (!enabled)
				return;

			lock(lockObj)
			{
				// Every existing board is closed and reported as disconnected. Each matching
				// device is then reported as connected again, even if nothing changed.
				CloseMasterBoards();

				Ft2232Device[] deviceList = Ft2232DeviceEnumerator.GetConnectedDevices();

				for(int i = 0; i < deviceList.Length; ++i)
				{
					Ft2232Device device = deviceList[i];

					if(IsSibDevice(device) == true)
					{
						CreateMasterBoard(device);
					}
				}
			}
		}

		///<summary>
		/// Detects whether the <i>Ft2232Device</i> instance represents a SIB master board.
		///</summary>
		/// <param name="device">An Ft2232Device instance</param>
		///<returns><i>true</i> if the device is a SIB master board device, otherwise <i>false</i>.</returns>
		private static bool IsSibDevice(Ft2232Device device)
		{
			// A device must match the vendor ID, the product ID and the exact, case-sensitive
			// description string.
			return device.VendorId == 1419 && 
				device.ProductId == 45 &&
				string.Equals(device.Description, "PMA5110 USB RF KIT");
		}

		private void CloseMasterBoards()
		{
			lock(lockObj)
			{
				// Boards are not removed inside the loop, because changing the list during foreach
				// would throw. The list is cleared afterwards instead.
				foreach(MasterBoard m in connectedBoards)
				{
					// MasterBoard instance is disposed, but stays in the list
					CloseMasterBoard(m, false);
				}

				connectedBoards.Clear();
			}
		}

		private void CloseMasterBoard(MasterBoard masterBoard, bool remove)
		{
			// The board is disposed before the event is raised, so handlers receive a board that
			// is already disposed.
			((IDisposable)masterBoard).Dispose();
			if (remove)
				connectedBoards.Remove(masterBoard);
			OnMasterBoardDisconnected(this, new MasterBoardChangedEventArgs(masterBoard));
		}

		private void CreateMasterBoard(Ft2232Device device)
		{
			MasterBoard masterBoard = new MasterBoard(device);
			connectedBoards.Add(masterBoard);
			// Handlers run while lockObj is held, on the thread that triggered the refresh.
			OnMasterBoardConnected(this, new MasterBoardChangedEventArgs(masterBoard));
		}

		private void OnMasterBoardConnected(object sender, MasterBoardChangedEventArgs args)
		{
			if (MasterBoardConnected != null)
				MasterBoardConnected(this, args);
		}

		private void OnMasterBoardDisconnected(object sender, MasterBoardChangedEventArgs args)
		{
			if (MasterBoardDisconnected != null)
				MasterBoardDisconnected(this, args);
		}

		public bool Disposed { get { return disposed; } }

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			// The finalizer touches no managed objects: it would have to invoke onto the loop
			// thread and close boards that may already be finalized.
			if(!disposed && disposing)
			{
				// These steps run before disposed is set, because these setters and
				// CloseMessageLoop call CheckDisposed and would throw afterwards.
				IsMessageFilteringEnabled = false;
				WindowHandle = IntPtr.Zero;

				if(IsMessageLoopRunning == true)
				{
					CloseMessageLoop();
				}

				CloseMasterBoards();

				disposed = true;
			}
		}

		~MasterBoardManager()
		{
			Dispose(false);
		}

		private void CheckDisposed()
		{
			if(disposed)
			{
				throw new ObjectDisposedException("MasterBoardManager");
			}
		}

		/// <summary>
		/// Two null serial numbers also count as a match, since string.Equals treats two nulls as
		/// equal.
		/// </summary>
		private static bool Contains(Ft2232Device device, ICollection list)
		{
			foreach(MasterBoard m in list)
			{
				if(string.Equals(device.SerialNumber, m.SerialNumber) == true)
				{
					return true;
				}
			}

			return false;
		}

		private static bool Contains(MasterBoard masterBoard, ICollection list)
		{
			foreach(Ft2232Device d in list)
			{
				if(string.Equals(masterBoard.SerialNumber, d.SerialNumber) == true)
				{
					return true;
				}
			}

			return false;
		}
	}
}
