using System.Collections.Generic;

namespace Dravario.Base.Hardware.AxiLite;

/// <summary>
/// Communication interface over AXI-lite.
/// </summary>
public interface IAxiLite
{
	/// <summary>
	/// Reads the register set from address array.
	/// </summary>
	/// <param name="addresses">Array of addresses.</param>
	IUIntList Read(IReadOnlyList<uint> addresses);

	/// <summary>
	/// Writes the register set from address-data array.
	/// </summary>
	/// <param name="addressData">Address-data array.</param>
	void Write(IReadOnlyList<AddressData> addressData);
}
