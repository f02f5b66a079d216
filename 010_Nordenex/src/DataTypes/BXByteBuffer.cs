/*
 * A byte array that can only grow: setting a larger Capacity allocates a new array and copies the
 * old bytes, so earlier Buffer references go stale.
 */
namespace Nordenex.DataTypes
{
	using System;

	public sealed class BXByteBuffer
	{
		private byte[] buffer;
		private int capacity;

		public BXByteBuffer()
			: this(0)
		{
		}
		public BXByteBuffer(int capacity)
		{
			if (capacity < 0)
				throw new ArgumentOutOfRangeException("capacity");

			this.capacity = capacity;
			buffer = new byte[capacity];
		}

		public byte[] Buffer
		{
			get { return buffer; }
		}
		public int Capacity
		{
			get { return capacity; }
			set
			{
				if (value < capacity)
					throw new InvalidOperationException("Capacity can't be decreased");
				if (value == capacity)
					return;

				// Growing from 8 to 16 copies 8 bytes and leaves the rest zero.
				byte[] tmp = new byte[value];
				System.Buffer.BlockCopy(buffer, 0, tmp, 0, capacity);

				buffer = tmp;
				capacity = value;
			}
		}
	}
}
