/*
 * Event data naming the MasterBoard that MasterBoardManager reports as connected or disconnected,
 * read-only after construction.
 */
using System;

namespace UsbRfKitLib
{
	[Serializable]
	public class MasterBoardChangedEventArgs : EventArgs
	{
		private MasterBoard masterBoard;

		public MasterBoardChangedEventArgs(MasterBoard masterBoard)
		{
			this.masterBoard = masterBoard;
		}

		public MasterBoard MasterBoard
		{
			get { return masterBoard; }
		}
	}
}
