/*
 * Bundles four devices into one disposable object, keeping the first three as the Spi list and the
 * fourth as Gpio. Find scans a device list and groups entries whose descriptions share a prefix,
 * end in A to D, and have consecutive location ids, returning one Info per group. The Info
 * constructor opens that group by location, while Open matches a description substring and opens
 * by list index. Both open paths close the devices they already opened if a later open fails, and
 * Dispose closes all four at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dravario.FTDI.Devices
{
	public class Ft4222CnfMode1 : IDisposable
	{
		/// <summary>
		/// Set to nonzero by the first Dispose(true); Interlocked makes that first call the only
		/// one that closes devices, even when calls race on several threads.
		/// </summary>
		private int disposed_ = 0;

		public List<Ft4222Device> Spi { get; init; }

		public Ft4222Device Gpio { get; init; }

		/// <summary>
		/// DeviceA to DeviceC index into Spi, so they rely on Spi keeping A, B, C at positions 0 to
		/// 2.
		/// </summary>
		public Ft4222Device DeviceA => Spi[0];
		public Ft4222Device DeviceB => Spi[1];
		public Ft4222Device DeviceC => Spi[2];
		public Ft4222Device DeviceD => Gpio;

		public Ft4222CnfMode1(
			Ft4222Device a, Ft4222Device b, Ft4222Device c, Ft4222Device d)
		{
			Spi = [a, b, c];
			Gpio = d;
		}

		public Ft4222CnfMode1(Info info) : this(OpenByLocation(info))
		{
		}

		/// <summary>
		/// OpenByLocation runs before any constructor body, and on success it returns exactly four
		/// devices in A to D order.
		/// </summary>
		private Ft4222CnfMode1(Ft4222Device[] devices) : this(devices[0], devices[1], devices[2], devices[3])
		{
		}

		/// <summary>
		/// Opens A to D in order; when one fails, those already opened are closed again.
		/// </summary>
		private static Ft4222Device[] OpenByLocation(Info info)
		{
			var opened = new List<Ft4222Device>(4);
			try
			{
				foreach (var deviceInfo in new[] { info.A, info.B, info.C, info.D })
					opened.Add(Ft4222Device.OpenByLocation(deviceInfo));
			}
			catch
			{
				foreach (var device in opened) device.Dispose();
				// A bare throw rethrows the original exception with its stack trace after cleanup.
				throw;
			}
			return opened.ToArray();
		}

		public static List<Info> Find(IEnumerable<FtDeviceInfo> deviceInfos)
		{
			var ret = new List<Info>();

			// Keeps only entries whose description ends in A, B, C or D, so other devices never
			// take part in the pairing below.
			var di4222 = deviceInfos
				.Where(di => di.Description.EndsWith('A')
				|| di.Description.EndsWith('B')
				|| di.Description.EndsWith('C')
				|| di.Description.EndsWith('D'))
				.ToArray();

			for (int i = 0; i < di4222.Length; i++)
			{
				var description = di4222[i].Description;
				if (description.EndsWith('A'))
				{
					var loc = di4222[i].LocId;
					// The prefix is the description minus its last character, so "X A" yields "X "
					// and only "X B", "X C" and "X D" can join it.
					string pref = description[..(description.Length - 1)];

					FtDeviceInfo? dev_b = default, dev_c = default, dev_d = default;

					for (int j = 0; j < di4222.Length; j++)
					{
						if (i == j) continue;
						var dvName = di4222[j].Description;
						if (dvName.StartsWith(pref))
						{
							var dvLoc = di4222[j].LocId;
							// B, C and D must sit at location ids one, two and three above A, for
							// example 0x21 to 0x24. If several entries fit a slot, the last one
							// found wins.
							if (dvLoc == loc + 1 && dvName.EndsWith('B')) dev_b = di4222[j];
							if (dvLoc == loc + 2 && dvName.EndsWith('C')) dev_c = di4222[j];
							if (dvLoc == loc + 3 && dvName.EndsWith('D')) dev_d = di4222[j];
						}
					}

					// A groups only if all three partners were found; an incomplete group is
					// dropped without any error.
					if (dev_b != null && dev_c != null && dev_d != null)
					{
						ret.Add(new(di4222[i], dev_b, dev_c, dev_d));
					}
				}
			}

			return ret;
		}

		public static Ft4222CnfMode1 Open(IEnumerable<FtDeviceInfo> devicesInfo, string descriptionPrefix)
		{
			// Contains matches the prefix anywhere in the description, not only at its start.
			var dev4222 = devicesInfo.Where(
				di => di.Description.Contains(descriptionPrefix))
				.ToArray();

			Ft4222Device? a = default, b = default, c = default, d = default;

			try
			{
				// First throws InvalidOperationException when no matching description exists, and
				// the catch block then closes any devices already opened.
				a = Ft4222Device.OpenByIndex(dev4222
					.Where(di => di.Description.EndsWith("A")).First().Index);
				b = Ft4222Device.OpenByIndex(dev4222
					.Where(di => di.Description.EndsWith("B")).First().Index);
				c = Ft4222Device.OpenByIndex(dev4222
					.Where(di => di.Description.EndsWith("C")).First().Index);
				d = Ft4222Device.OpenByIndex(dev4222
					.Where(di => di.Description.EndsWith("D")).First().Index);
			}
			catch
			{
				a?.Dispose();
				b?.Dispose();
				c?.Dispose();
				d?.Dispose();
				throw;
			}

			return new Ft4222CnfMode1(a, b, c, d);
		}

		public static Ft4222CnfMode1 Open(string descriptionPrefix)
		{
			return Open(
				FtDeviceInfo.EnumerateDevices(), descriptionPrefix);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposing) return;
			// Only the first call goes past this point, so later calls return without touching the
			// devices.
			if (Interlocked.Increment(ref disposed_) != 1) return;

			// The SPI devices close in list order before the GPIO device.
			foreach (var x in Spi) x.Dispose();
			Gpio.Dispose();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#region Nested class for description

		public class Info
		{
			public Info(FtDeviceInfo a, FtDeviceInfo b,
				FtDeviceInfo c, FtDeviceInfo d)
			{
				A = a; B = b; C = c; D = d;
			}

			public FtDeviceInfo A { get; init; }
			public FtDeviceInfo B { get; init; }
			public FtDeviceInfo C { get; init; }
			public FtDeviceInfo D { get; init; }
		}
		#endregion
	}
}
