namespace UsbRfKitLib
{
	/// <summary>
	/// One dual-port FT2232 chip as D2XX lists it: the serial number and description without the
	/// port letter, and the location of each port.
	/// </summary>
	internal class Ft2232Device
	{
		private long flags;
		private D2xxType type;
		private int vendorId;
		private int productId;
		private string serialNumber;
		private string description;
		private long locationIdPortA;
		private long locationIdPortB;

		public Ft2232Device(long flags, D2xxType type, int vendorId, int productId, string serialNumber, string description, long locationIdPortA)
		{
			this.flags = flags;
			this.type = type;
			this.vendorId = vendorId;
			this.productId = productId;
			this.serialNumber = serialNumber;
			this.description = description;
			this.locationIdPortA = locationIdPortA;
		}

		public long Flags { get { return flags; } }
		public D2xxType Type { get { return type; } }
		public int VendorId { get { return vendorId; } }
		public int ProductId { get { return productId; } }
		public string SerialNumber { get { return serialNumber; } }
		public string Description { get { return description; } }
		public long LocationIdPortA { get { return locationIdPortA; } }

		public long LocationIdPortB
		{
			get { return locationIdPortB; }
			set { locationIdPortB = value; }
		}
	}
}
