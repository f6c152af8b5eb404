/*
 * Watches a window's messages for device-change notifications and raises DevicesChanged on node
 * changes, arrivals and completed removals. MasterBoardManager attaches it to a window handle and
 * refreshes its board list when the event fires.
 */
using System;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace UsbRfKitLib
{
	class MessageFilter : NativeWindow
	{
		private const int WM_DEVICECHANGE = 0x0219;
		private const int DBT_DEVNODES_CHANGED = 0x0007;
		private const int DBT_DEVICEARRIVAL = 0x8000;
		private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

		public event EventHandler DevicesChanged;

		public MessageFilter()
		{
		}

		protected override void WndProc(ref Message m)
		{
			// Default processing runs first, and any other wParam value is ignored.
			base.WndProc(ref m);

			if(m.Msg == WM_DEVICECHANGE)
			{
				if(m.WParam == (IntPtr)DBT_DEVNODES_CHANGED
					|| m.WParam == (IntPtr)DBT_DEVICEARRIVAL
					|| m.WParam == (IntPtr)DBT_DEVICEREMOVECOMPLETE)
				{
					OnDevicesChanged(EventArgs.Empty);
				}
			}
		}

		protected virtual void OnDevicesChanged(EventArgs args)
		{
			if(DevicesChanged != null)
			{
				DevicesChanged(this, args);
			}
		}
	}
}
