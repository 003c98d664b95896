/*
 * Answers a remote Sync call by running all of its work on the Avalonia UI thread, where the main
 * view model is read and changed. Each call first builds a response from the current state of
 * every detector row that has a controller, keyed by the row's description. It then checks the
 * whole request and applies its settings only if every entry passes, so a bad entry throws
 * InvalidArgument before anything changes. The returned snapshot therefore shows the state from
 * before this request's settings took effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using Grpc.Core;
using Dravario.DAQ.PhotonPix;
using Dravario.DAQ.PhotonPix.Hardware;
using Dravario.Proto.DAQ.PhotonPixV1;
using PhotonPixControl.Models;
using PhotonPixControl.ViewModels;

namespace PhotonPixControl;

/// <summary>
/// gRPC service. One synchronous call returns a whole snapshot of the PhotonPix UI
/// and applies the settings of the listed detectors; omitted settings are left
/// as they are.
/// </summary>
public class PhotonPixRemoteService : PhotonPixRemote.PhotonPixRemoteBase
{
    /// <summary>
    /// This is the ceiling for high_voltage, zero_cross and threshold in requests; 0xFFF is 4095,
    /// so a threshold of 4096 is rejected, for example.
    /// </summary>
    private const uint DacMax = 0xFFF; /* 12bit */

    private readonly MainViewModel _vm;

    public PhotonPixRemoteService()
    {
        // The view model is resolved once per service instance from the container, and
        // GetRequiredService throws if no MainViewModel is registered.
        _vm = Ioc.Default.GetRequiredService<MainViewModel>();
    }

    /// <summary>
    /// InvokeAsync moves SyncImpl onto the UI thread, and the await hands its result, or any
    /// RpcException it throws, back to gRPC.
    /// </summary>
    public override async Task<PhotonPixRemoteSettings> Sync(
        PhotonPixRemoteSettings request, ServerCallContext context)
        => await Dispatcher.UIThread.InvokeAsync(() => SyncImpl(request));

    private static RpcException Invalid(string message)
        => new(new Status(StatusCode.InvalidArgument, message));

    /// <summary>
    /// If two controller rows share a description, ToDictionary throws, so each description must be
    /// unique.
    /// </summary>
    private PhotonPixRemoteSettings SyncImpl(PhotonPixRemoteSettings request)
    {
        // Controller detectors only, rows without a Controller are skipped.
        Dictionary<string, (PhotonPixRowEntry Row, IPhotonPix Controller)> rows =
            _vm.Detectors
            .Where(row => row.Controller != null)
            .ToDictionary(
                row => row.Description,
                row => (row, row.Controller!)
            );

        // The master and all-photocathode fields both report the same master status.
        var response = new PhotonPixRemoteSettings()
        {
            MasterAlarm = _vm.MasterAlarm,
            MasterPhotocathodesOn = _vm.MasterPhotocathodeStatus,
            AllPhotocathodesOn = _vm.MasterPhotocathodeStatus,
        };

        foreach (var (description, (row, controller)) in rows)
        {
            var settings = new PhotonPixDetectorSettings
            {
                Label = row.Label,
                Alarm = row.Alarm,
                LoadedFromConfig = row.LoadedFromConfig,
                Selected = row.Active,
                HighVoltageLimit = (uint)(controller.HighVoltageLimit ?? 0),
            };

            // When the controller reports null, the field stays unset, so the client sees
            // HasHighVoltage, HasZeroCross and the like as false.
            if (controller.HighVoltage is int highVoltage)
            {
                settings.HighVoltage = (uint)highVoltage;
                settings.HighVoltageNow = (uint)(controller.HighVoltageNow ?? highVoltage);
                // Ramping means the reported voltage differs from the set one; with no reading,
                // HighVoltageNow falls back to the set value and no ramping is reported.
                settings.HighVoltageRamping = settings.HighVoltageNow != settings.HighVoltage;
            }

            if (controller.ZeroCross is int zeroCross)
                settings.ZeroCross = (uint)zeroCross;
            if (controller.Threshold is int threshold)
                settings.Threshold = (uint)threshold;
            if (controller.PhotocathodeOn is bool photocathodeOn)
                settings.PhotocathodeOn = photocathodeOn;

            response.Detectors[description] = settings;
        }

        // Every request entry is validated before Apply runs, so one invalid detector also leaves
        // all the valid ones unchanged.
        Validate(request, rows);
        Apply(request, rows);

        return response;
    }

    private static void Validate(
        PhotonPixRemoteSettings request,
        IReadOnlyDictionary<string, (PhotonPixRowEntry Row,
            IPhotonPix Controller)> rows)
    {
        foreach (var (description, settings) in request.Detectors)
        {
            // A name that is not connected fails, and the error lists the connected descriptions
            // in sorted order.
            if (!rows.ContainsKey(description))
                throw Invalid($"detectors: no detector '{description}' connected, " +
                    $"have {string.Join(", ", rows.Keys.Order())}");

            if (settings.HasHighVoltage && settings.HighVoltage > DacMax)
                throw Invalid($"{description} high_voltage: 0..{DacMax}");

            // Up to config limit max.
            int? limit = rows[description].Controller.HighVoltageLimit;
            // With no limit, only the 4095 ceiling applies; with a limit of 2500, a request of
            // 3000 passes the first check but fails here.
            if (settings.HasHighVoltage && limit is int l &&
                settings.HighVoltage > l)
                throw Invalid($"{description} high_voltage: 0..{l}, " +
                    $"its level in config.json");

            if (settings.HasZeroCross && settings.ZeroCross > DacMax)
                throw Invalid($"{description} zero_cross: 0..{DacMax}");

            if (settings.HasThreshold && settings.Threshold > DacMax)
                throw Invalid($"{description} threshold: 0..{DacMax}");
        }
    }

    private void Apply(
        PhotonPixRemoteSettings request,
        IReadOnlyDictionary<string, (PhotonPixRowEntry Row,
            IPhotonPix Controller)> rows)
    {
        foreach (var (description, settings) in request.Detectors)
        {
            // Fields absent from the request are passed as null, and indexing rows cannot fail
            // here because Validate has already checked every description.
            _vm.ApplyToDetector(rows[description].Row,
                settings.HasHighVoltage ? (int)settings.HighVoltage : null,
                settings.HasZeroCross ? (int)settings.ZeroCross : null,
                settings.HasThreshold ? (int)settings.Threshold : null,
                settings.HasPhotocathodeOn ? settings.PhotocathodeOn : null,
                settings.HasLabel ? settings.Label : null);
        }
        // This runs after the per-detector loop, so when a request also sets PhotocathodeOn on
        // single detectors, this call comes last.
        if (request.HasAllPhotocathodesOn)
            _vm.SetAllPhotocathodes(request.AllPhotocathodesOn);
    }
}
