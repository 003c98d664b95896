using System;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Dravario.DAQ.PhotonPix.Hardware;
using PhotonPixControl.Configuration;

namespace PhotonPixControl.Models;

public partial class PhotonPixRowEntry : ObservableObject
{
    [ObservableProperty] public string _description;

    [ObservableProperty] public bool _active;
    [ObservableProperty] public bool _photoCathode;
    [ObservableProperty] public bool _loadedFromConfig;

    [ObservableProperty] public bool _alarm;
    public IPhotonPix? Controller;

    [ObservableProperty] public int _highVoltage;
    [ObservableProperty] public int _highVoltageNow;
    [ObservableProperty] public int _highVoltageLimit;
    [ObservableProperty] public int _zeroCrossing;
    [ObservableProperty] public int _threshold;

    /// <summary>
    /// Notifying RowOpacity together with Connected keeps the row's dimming in step with attach and
    /// detach.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(RowOpacity))]
    public bool _connected;

    public double RowOpacity => Connected ? 1.0 : 0.40;

    /// <summary>
    /// <para>Label based on PTH_NM entry.</para>
    /// <para>If label is empty then it means it's unassigned / corresponds to no PTH_NM entry.</para>
    /// </summary>
    [ObservableProperty]
    public string _label = "";


    /// <summary>
    /// Creates an ONLINE detector
    /// </summary>
    /// <param name="description"></param>
    /// <param name="controller"></param>
    public PhotonPixRowEntry(string description, IPhotonPix? controller = null)
    {
        _description = description;
        // A null controller leaves the row disconnected, with alarm and photocathode cleared.
        Attach(controller);
    }

    /// <summary>
    /// Creates an OFFLINE detector from saved configuration
    /// </summary>
    public static PhotonPixRowEntry Offline(PhotonPixDetectorConfig cfg)
    {
        // First thing is attaching the controller. I hate to do it this way because of obligatory null, but eh.
        var entry = new PhotonPixRowEntry(cfg.Description);

        // Saved codes are ushort values of up to 65535, but rows hold 0–4095, so 5000 becomes
        // 4095.
        int Dac(ushort code) => Math.Clamp((int)code, 0, 4095);

        entry.Label = cfg.Label;

        entry.HighVoltage = Dac(cfg.HighVoltage);
        // There is no readback offline, so the current voltage starts out equal to the saved
        // setpoint.
        entry.HighVoltageNow = Dac(cfg.HighVoltage);

        entry.ZeroCrossing = Dac(cfg.ZeroCross);
        entry.Threshold = Dac(cfg.Threshold);

        // From config.
        entry.LoadedFromConfig = true;
        return entry;
    }

    public void Attach(IPhotonPix? controller)
    {
        Controller = controller;
        Connected = controller != null;
        if (Connected) return; // Doing below asks for update of control variables from the controller, unnecessary if we just attached it.

        // Offline state, need to reset some stuff manually.
        Alarm = false;
        PhotoCathode = false;
    }
}
