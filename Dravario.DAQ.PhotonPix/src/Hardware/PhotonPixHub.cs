/*
 * Keeps a list of PhotonPix units in step with the FT4222 devices the driver enumerates. Callers
 * poll UpdatePhotonPixList, which re-enumerates at most once a second unless a unit has reported a
 * failure through MarkFailure. Each pass matches newly found four-channel device groups against
 * surviving units by description and location id. It keeps a unit only if all four handles are
 * unchanged, disposes the rest and opens new units for leftover groups. Ids key the wrapper
 * dictionary and are never reused, while the exposed list is sorted by serial number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using Dravario.FTDI;
using Dravario.FTDI.Devices;

namespace Dravario.DAQ.PhotonPix.Hardware
{
    public class PhotonPixHub : IPhotonPixHub, IDisposable
    {
        static readonly TimeSpan EnumerateEvery = TimeSpan.FromSeconds(1);

        private bool _enumerated;
        private readonly Stopwatch _sinceEnumerate = Stopwatch.StartNew();
        /// <summary>
        /// Ids start at 1 and advance only after a unit opens successfully.
        /// </summary>
        private long _next_pix_id = 1;
        private readonly Dictionary<long, PixWrapper> _pixes = [];
        /// <summary>
        /// This same instance is cleared and refilled on every pass, so anyone holding
        /// PhotonPixList sees the change.
        /// </summary>
        private readonly List<IPhotonPix> _pixList = [];

        public PhotonPixHub()
        {
        }

        public void UpdatePhotonPixList()
        {
            // The first call always enumerates; later calls within EnumerateEvery return at once.
            if (_enumerated && _sinceEnumerate.Elapsed < EnumerateEvery) return;
            _sinceEnumerate.Restart();
            _enumerated = true;

            var allDevs = FtDeviceInfo.EnumerateDevices();
            UpdatePixList(allDevs);
        }

        public void UpdatePixList(List<FtDeviceInfo> allDevs)
        {
            var checkLocationId = true; // for testing replug behavior
            // Groups the enumerated devices into infos with four channels, A to D.
            var infos = Ft4222CnfMode1.Find(allDevs);
            bool[] infoMatched = new bool[infos.Count];

            // Collect live Pix objects and discard dead ones
            var oldPixes = new List<PixWrapper>();
            // Failed units are disposed and left out of matching, so their hardware, if still
            // present, is opened again as a new unit with a new id.
            foreach (var pixWrapper in _pixes.Values)
            {
                if (pixWrapper.Failed)
                {
                    pixWrapper.PhotonPix?.Dispose();
                    continue;
                }
                oldPixes.Add(pixWrapper);
            }
            var oldPixMatched = new bool[oldPixes.Count];

            var reusablePixes = new List<Ft4222CnfMode1.Info>();
            var updatedPixes = new List<PixWrapper>();

            for (var i = 0; i < infos.Count; i++)
            {
                for (var j = 0; j < oldPixes.Count; j++)
                {
                    if (oldPixMatched[j]) continue;
                    var info = infos[i];
                    var pixWrapper = oldPixes[j];
                    var pix = pixWrapper.PhotonPix!;

                    // check descriptions and maybe location id
                    if ((checkLocationId) && (pix.Device.DeviceA.Info.Description == info.A.Description)
                                          & (pix.Device.DeviceB.Info.Description == info.B.Description)
                                          & (pix.Device.DeviceC.Info.Description == info.C.Description)
                                          & (pix.Device.DeviceD.Info.Description == info.D.Description)
                                          & (pix.Device.DeviceA.Info.LocId == info.A.LocId)
                                          & (pix.Device.DeviceB.Info.LocId == info.B.LocId)
                                          & (pix.Device.DeviceC.Info.LocId == info.C.LocId)
                                          & (pix.Device.DeviceD.Info.LocId == info.D.LocId)
                    )
                    {
                        // check handles
                        if ((pix.Device.DeviceA.Handle == info.A.FtHandle)
                            & (pix.Device.DeviceB.Handle == info.B.FtHandle)
                            & (pix.Device.DeviceC.Handle == info.C.FtHandle)
                            & (pix.Device.DeviceD.Handle == info.D.FtHandle)
                        )
                        {
                            // Keeping the same wrapper preserves the unit's id and its cached
                            // setpoints.
                            updatedPixes.Add(pixWrapper);
                            infoMatched[i] = true;
                            oldPixMatched[j] = true;
                        }
                        else
                        {
                            // update handle: reopened once, and the old Pix is closed only here
                            pix.Dispose();
                            // The reopened unit gets a new id and starts with every setpoint null.
                            reusablePixes.Add(info);
                            infoMatched[i] = true;
                            oldPixMatched[j] = true;
                        }
                    }
                }
            }

            // Dispose any remaining Pix
            for (var i = 0; i < oldPixes.Count; i++)
            {
                // Surviving units with no matching group have lost their hardware.
                if (oldPixMatched[i]) continue;
                oldPixes[i].PhotonPix?.Dispose();
            }

            // Groups no unit claimed are newly attached hardware.
            for (var i = 0; i < infoMatched.Length; i++)
            {
                if (infoMatched[i]) continue;
                reusablePixes.Add(infos[i]);
            }

            // Create new Pix from remaining devices
            for (var i = 0; i < reusablePixes.Count; i++)
            {
                // Declared outside the try so the catch can release whatever opened before the
                // failure.
                Ft4222Device? ftA = null;
                Ft4222Device? ftB = null;
                Ft4222Device? ftC = null;
                Ft4222Device? ftD = null;
                Ft4222CnfMode1? ft = null;
                PhotonPix? pix = null;
                try
                {
                    var info = reusablePixes[i];
                    ftA = Ft4222Device.OpenByLocation(info.A);
                    ftB = Ft4222Device.OpenByLocation(info.B);
                    ftC = Ft4222Device.OpenByLocation(info.C);
                    ftD = Ft4222Device.OpenByLocation(info.D);
                    ft = new Ft4222CnfMode1(ftA, ftB, ftC, ftD);
                    pix = new PhotonPix(ft, this, _next_pix_id);
                }
                catch
                {
                    // Each dispose has its own guard so one throwing does not stop the rest; the
                    // group is skipped and, being unmatched, tried again on the next enumeration.
                    try { pix?.Dispose(); } catch { }
                    try { ft?.Dispose(); } catch { }
                    try { ftA?.Dispose(); } catch { }
                    try { ftB?.Dispose(); } catch { }
                    try { ftC?.Dispose(); } catch { }
                    try { ftD?.Dispose(); } catch { }
                    continue;
                }
                // An id is used up only when the unit opened.
                updatedPixes.Add(new() { PixId = _next_pix_id, Failed = false, PhotonPix = pix });
                _next_pix_id++;
            }

            // Update pix list
            _pixes.Clear();
            _pixList.Clear();
            foreach (var pixWrapper in updatedPixes)
            {
                _pixes[pixWrapper.PixId] = pixWrapper;
                _pixList.Add(pixWrapper.PhotonPix!);
            }
            // Reading SerialNumber here parses each new unit's serial the first time it is
            // enumerated.
            _pixList.Sort((a, b) => a.SerialNumber.CompareTo(b.SerialNumber));
        }

        public IReadOnlyList<IPhotonPix> PhotonPixList => _pixList;

        // Called by a Pix whose device has failed: marks its entry so the next
        // enumeration disposes it and picks up whatever hardware is now present,
        // instead of waiting out EnumerateEvery.
        internal void MarkFailure(long pixId)
        {
            // The unit stays in PhotonPixList until that enumeration runs.
            _pixes[pixId].Failed = true;
            _enumerated = false;
        }

        /// <summary>
        /// Pairs a unit with its id and the failure flag set by MarkFailure.
        /// </summary>
        private class PixWrapper
        {
            public long PixId { get; set; }
            public bool Failed { get; set; }
            public PhotonPix? PhotonPix { get; set; }
        }

        #region IDisposable

        private int disposed_ = 0;
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing) return;
            if (Interlocked.Increment(ref disposed_) != 1) return;

            // Disposes every unit, failed ones included, and empties both collections.
            foreach (var pixWrapper in _pixes.Values)
            {
                pixWrapper.PhotonPix?.Dispose();
            }
            _pixes.Clear();
            _pixList.Clear();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion // IDisposable
    }
}
