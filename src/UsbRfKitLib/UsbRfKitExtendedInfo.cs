/*
 * A settable record of a board's extended details with no cross-field checks. Every field starts
 * at its type's default, except BoardRevision, which starts as an empty Version instead of null.
 */
namespace UsbRfKitLib
{
	using System;

	/// <summary>
	/// Extended information about the device such as production date,
	/// </summary>
	public class UsbRfKitExtendedInfo
	{
		private DateTime productionDate;
		/// <summary>
		/// Starts as an empty Version so readers never see null before a value is assigned.
		/// </summary>
		private Version boardRevision = new Version();
		private int manufacturerRevisionNumber;
		private int asicRevisionNumber;
		private long pmaUid;

		public DateTime ProductionDate
		{
			get { return productionDate; }
			set { productionDate = value; }
		}

		public Version BoardRevision
		{
			get { return boardRevision; }
			set 
			{
				// Null is rejected here, so BoardRevision never returns null.
				if(value == null)
				{
					throw new ArgumentNullException("value");
				}

				this.boardRevision = value; 
			}
		}

		public int ManufacturerRevisionNumber
		{
			get { return manufacturerRevisionNumber; }
			set { manufacturerRevisionNumber = value; }
		}

		public int AsicRevisionNumber
		{
			get { return asicRevisionNumber; }
			set { asicRevisionNumber = value; }
		}

		public long PmaUid
		{
			get { return pmaUid; }
			set { pmaUid = value; }
		}
	}
}
