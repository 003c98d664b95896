namespace Dravario.Base.Hardware;

/// <summary>
/// Represents fully featured SPI interface.
/// </summary>
public interface ISpi
{
	/// <summary>
	/// Transact SPI data.
	/// </summary>
	/// <param name="dout">Data to be sent.</param>
	/// <param name="last">True if last transaction (default), false otherwise.</param>
	byte[] TransactSpi(byte[] dout, bool last = true);
}

/// <summary>
/// Represents SPI Flash controller.
/// </summary>
public interface ISpiFlash
{
	/// <summary>
	/// Read a blob of data.
	/// </summary>
	/// <param name="address">Data address.</param>
	/// <param name="size">Blob size in bytes.</param>
	byte[] Read(int address, int size);

	/// <summary>
	/// Writes the data to a flash chip.
	/// </summary>
	/// <param name="address">Write data address.</param>
	/// <param name="data">Data to write.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	void Write(int address, ReadOnlySpan<byte> data, CancellationToken cancellationToken = default);
}
