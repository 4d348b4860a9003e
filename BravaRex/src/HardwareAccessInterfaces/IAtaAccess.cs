/*
 * Declares operations over a list of ATA drives: reading and writing fields by ID, reading
 * temperature, and looking up field info.
 */
using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.HardwareAccessInterfaces
{
	public interface IAtaAccess
	{
		List<IAtaDrive> Drives { get; }

		void Initialize();
		ulong ReadAtaField(IAtaDrive drive, AtaFieldId id);
		int WriteAtaField(IAtaDrive drive, AtaFieldId id, ulong value);
		ulong ReadTemp(IAtaDrive drive);
		AtaFieldInfo GetFieldInfo(AtaFieldId id);
	}
}
