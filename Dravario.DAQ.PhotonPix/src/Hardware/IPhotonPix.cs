/*
 * Defines the host-side contract for one PhotonPix unit and for a hub holding its refreshable unit
 * list. It is implemented both by the FT4222-backed hardware classes and by a simulated hub.
 */
using System.Collections.Generic;

namespace Dravario.DAQ.PhotonPix.Hardware
{
    public interface IPhotonPix
    {
        bool? PhotocathodeOn { get; set; }
        bool AlarmOff { get; }
        int? HighVoltage { get; set; }
        int? HighVoltageLimit { get; set; }
        int? HighVoltageNow { get; }
        void AdvanceHighVoltage();
        int? Threshold { get; set; }
        int? ZeroCross { get; set; }
        string SerialNumber { get; }
    }
    public interface IPhotonPixHub
    {
        IReadOnlyList<IPhotonPix> PhotonPixList { get; }
        void UpdatePhotonPixList();
    }
}
