/*
 * Pairs a MasterBoard with its UsbRfKitExtendedInfo for listing, labelled by the board's serial
 * number; two items are equal when their boards are equal.
 */
using System;

using UsbRfKitLib;

namespace Nuclear
{
    // For showing the name of a UsbRfKit device.
    class DisplayItem
    {
        public DisplayItem(MasterBoard board, UsbRfKitExtendedInfo extendedInfo)
        {
            this.board = board;
            this.extendedInfo = extendedInfo;
        }

        #region Public Properties
        public MasterBoard Board
        {
            get { return board; }
            set { board = value; }
        }

        public UsbRfKitExtendedInfo ExtendedInfo
        {
            get { return extendedInfo; }
            set { extendedInfo = value; }
        }
        #endregion

        #region Public Methods
        public override string ToString()
        {
            // The label is a fixed prefix followed by the board's serial number in angle brackets.
            return "PMA Starter Kit <" + board.SerialNumber + ">";
        }
        public override bool Equals(object obj)
        {
            DisplayItem p = obj as DisplayItem;
            // A null argument or one that is not a DisplayItem returns false.
            if (p == null)
                return false;

            // Extended info is ignored, so items holding equal boards match even if their info
            // differs.
            return board.Equals(p.board);
        }
        #endregion

        #region Private
        private MasterBoard board = null;
        private UsbRfKitExtendedInfo extendedInfo = null;
        #endregion
    }
}
