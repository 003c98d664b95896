/*
 * Holds the read and write timeouts, in milliseconds, that SetTimeouts passes to the driver.
 */
namespace Dravario.FTDI
{
	public readonly struct FtTimeouts
	{
		public FtTimeouts(uint timeoutMs)
		{
			ReadTimeoutMs = timeoutMs;
			WriteTimeoutMs = timeoutMs;
		}

		public FtTimeouts(uint readTimeoutMs, uint writeTimeoutMs)
		{
			ReadTimeoutMs = readTimeoutMs;
			WriteTimeoutMs = writeTimeoutMs;
		}

		public uint ReadTimeoutMs { get; init; }

		public uint WriteTimeoutMs { get; init; }
	}
}
