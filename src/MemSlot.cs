/*
 * Pairs one memory byte with a 16-bit attribute value.
 */
using System;

internal struct  MemSlot
{
	public byte Memory;
	public ushort Attributes;
}
