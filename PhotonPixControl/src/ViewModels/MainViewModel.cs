/*
 * Keeps a list of detector rows in step with the connected devices and the saved configuration,
 * and lets one row at a time be edited. A 100 ms dispatcher timer calls OnTimer, which gets the
 * device list from the hub, queues row removals and additions on the UI thread, loads configured
 * settings into newly found devices, copies live readings into each row and writes the editor
 * values to the selected device. Selecting a row fills those editor values from it, and clearing
 * the selection resets them. ApplyToDetector and SetAllPhotocathodes change devices under the same
 * lock as the timer, and MirrorStateToConfig copies connected rows back into the configuration.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using PhotonPixControl.Configuration;
using PhotonPixControl.Models;
using Dravario.DAQ.PhotonPix.Hardware;
using Dravario.DAQ.PhotonPix.Testing;
using Dravario.FTDI;
using Dravario.Base.Utils;

namespace PhotonPixControl.ViewModels
{
	public partial class MainViewModel : ObservableObject
	{
		/// <summary>
		/// Resolved from the service container in the constructor; read on every tick and changed
		/// by MirrorStateToConfig.
		/// </summary>
		private PhotonPixControlConfiguration _config;
		/// <summary>
		/// Handle returned by DispatcherTimer.Run; disposing it stops the 100 ms ticks.
		/// </summary>
		private IDisposable _timer;
		/// <summary>
		/// Held by OnTimer, SetAllPhotocathodes and ApplyToDetector, so a direct device change
		/// never runs halfway through a tick.
		/// </summary>
		private readonly Object _lock;
		
		/// <summary>
		/// Source of the connected device list, refreshed at the start of each tick.
		/// </summary>
		private IPhotonPixHub _hub;

		[ObservableProperty]
		public ObservableCollection<FtDeviceInfo> _ftdiDevices = [];
		
		[ObservableProperty]
		public ObservableCollection<PhotonPixRowEntry> _detectors = [];

		/// <summary>
		/// Controller of the selected row; it is null when nothing is selected or when the selected
		/// row is offline.
		/// </summary>
		[ObservableProperty]
		[NotifyPropertyChangedFor(nameof(IsOpen))]
		private IPhotonPix? _controller;

		[ObservableProperty]
		private string? _currentDescription;

		/// <summary>
		/// Editor value for the selected device's threshold; each tick writes it to that device
		/// when it differs.
		/// </summary>
		[ObservableProperty]
		[NotifyPropertyChangedFor(nameof(LlString))]
		private int _llValue;
		
		[ObservableProperty]
		[NotifyPropertyChangedFor(nameof(HvString))]
		private int _hvValue;
		
		[ObservableProperty]
		[NotifyPropertyChangedFor(nameof(Z0String))]
		private int _z0Value;
		
		[ObservableProperty]
		public bool _photocathodeOn;

		[ObservableProperty]
		public bool _alarmOn;

		[ObservableProperty]
		public bool _hasAtLeastOneDetector;

		public bool IsOpen => Controller != null;

		public string LlString => $"{LlValue}";

		/// <summary>
		/// A non-string argument is ignored, and a string is read through ParseInt, so the value
		/// always lies within 0 to 4095.
		/// </summary>
		[RelayCommand]
		public void SetLlCommand(object arg)
		{
			if (arg is not string str)
				return;

			LlValue = ParseInt(str);
		}

		[RelayCommand]
		public void IncrementLl()
		{
			// Steps by 100 and stays in range: 4050 becomes 4095, not 4150.
			LlValue = Clamp12Bits(value: LlValue + 100);
		}

		[RelayCommand]
		public void DecrementLl()
		{
			// 50 becomes 0, not -50.
			LlValue = Clamp12Bits(value: LlValue - 100);
		}

		public string HvString => $"{HvValue}";

		[RelayCommand]
		public void SetHvCommand(object arg)
		{
			if (arg is not string str)
				return;

			HvValue = ParseInt(str);
		}

		[RelayCommand]
		public void IncrementHv()
		{
			HvValue = Clamp12Bits(value: HvValue + 100);
		}

		[RelayCommand]
		public void DecrementHv()
		{
			HvValue = Clamp12Bits(value: HvValue - 100);
		}

		public string Z0String => $"{Z0Value}";

		[RelayCommand]
		public void SetZ0Command(object arg)
		{
			if (arg is not string str)
				return;

			Z0Value = ParseInt(str);
		}

		[RelayCommand]
		public void IncrementZ0()
		{
			Z0Value = Clamp12Bits(value: Z0Value + 100);
		}

		[RelayCommand]
		public void DecrementZ0()
		{
			Z0Value = Clamp12Bits(value: Z0Value - 100);
		}

		/// <summary>
		/// Only digits are read and every other character is skipped, so "1a2" gives 12, "-5" gives
		/// 5 and an empty string gives 0; the result is then clamped, so a long number gives 4095.
		/// </summary>
		static int ParseInt(string str)
		{
			int result = 0;
			for (int i = 0; i < str.Length; i++)
			{
				if (char.IsDigit(str[i]))
				{
					result *= 10;
					result += str[i] - '0';
					// Any further digits only make it larger, so it stops before it overflows.
					if (result > 4095) break;
				}
			}
			return Clamp12Bits(result);
		}
		
		static int Clamp12Bits(int value)
		{
			// Bounds a value to 0 to 4095, the range 12 bits can hold.
			return Math.Min(4095, Math.Max(value, 0));
		}

		/// <summary>
		/// Writes UI VM state (only for a connected detector) back to config entries.
		/// </summary>
		public void MirrorStateToConfig()
		{
			// Only connected rows are mirrored; two connected rows with the same Description make
			// ToDictionary throw.
			var byDescription = Detectors
				.Where(p => p.Connected)
				.ToDictionary(p => p.Description, p => p);

			foreach (var det in _config.Detectors)
			{
				if (byDescription.TryGetValue(det.Description, out var uiRow))
				{
					// Each value is bounded to the ushort range before the cast, so 70000 is
					// stored as 65535 and -1 as 0.
					det.HighVoltage = (ushort)Math.Clamp(uiRow.HighVoltage, 0, UInt16.MaxValue);
					det.ZeroCross   = (ushort)Math.Clamp(uiRow.ZeroCrossing, 0, UInt16.MaxValue);
					det.Threshold   = (ushort)Math.Clamp(uiRow.Threshold, 0, UInt16.MaxValue);
					det.PhotoCathode = uiRow.PhotoCathode;
					det.Label = uiRow.Label;
					// Removing matched rows leaves only rows with no config entry for the loop
					// below.
					byDescription.Remove(det.Description); // consume
				}
			}

			// Any leftover UI rows (connected but with no config entry)? Append them.
			foreach (var (desc, uiRow) in byDescription)
			{
				_config.Detectors.Add(new PhotonPixDetectorConfig()
				{
					Description = desc,
					HighVoltage = (ushort)Math.Clamp(uiRow.HighVoltage,    0, UInt16.MaxValue),
					ZeroCross   = (ushort)Math.Clamp(uiRow.ZeroCrossing,   0, UInt16.MaxValue),
					Threshold   = (ushort)Math.Clamp(uiRow.Threshold,      0, UInt16.MaxValue),
					PhotoCathode = uiRow.PhotoCathode,
					Label = uiRow.Label
				});
			}
		}

		public MainViewModel()
		{
			// The configuration must be registered with Ioc.Default before this view model is
			// created, or GetRequiredService throws.
			_config = Ioc.Default.GetRequiredService<PhotonPixControlConfiguration>();

			// if there is "Run-Sim" in configuration a simulator instance is created
			if (_config.Detectors.Any(d => d.Description == "Run-Sim"))
				_hub = new CrazyFuckerHub();
			else
				_hub = new PhotonPixHub();
			
			_lock = new Object();
			// The callback returns true so the timer keeps running; OnTimer runs on the UI thread
			// every 100 ms.
			_timer = DispatcherTimer.Run(
				() =>
				{
					OnTimer();
					return true;
				},
				TimeSpan.FromMilliseconds(100));
		}
		
		private void OnTimer()
		{
			lock (_lock)
			{
				// 1. Enumerate connected clients
				_hub.UpdatePhotonPixList();
				var devList = _hub.PhotonPixList;

				// Serial numbers are matched against row and config descriptions; dev_serials[i]
				// belongs to devList[i].
				var dev_serials = devList.Select(o => o.SerialNumber).ToList();

				// connected (C) - config (X) +          not pres. (A) = detectores on UI
				// connected (C) - config (X) -          not pres. (A) = redundant
				// connected (C) + config (X) +          not pres. (A) = rewrite
				// connected (C) + config (X) - (attach) not pres. (A) = automagically added

				var cfgByDesc = _config.Detectors.Select(d => d.Description).ToHashSet();
				var listOfDetectorsToBeRemoved = new List<PhotonPixRowEntry>();

				// Detectors that are in the Detector list but not connected (A + X -) should be removed
				foreach (var det in Detectors)
				{
					// A row whose device is listed but which reports not connected is dropped, and
					// the add loop below builds a fresh row for that device.
					if (dev_serials.Contains(det.Description))
					{
						if (!det.Connected)
							listOfDetectorsToBeRemoved.Add(det);
						continue;
					}

					if (cfgByDesc.Contains(det.Description))
					{
						// A configured device that is gone keeps its row, with its controller
						// detached.
						det.Attach(null);
						continue;
					}
					
					listOfDetectorsToBeRemoved.Add(det);
				}

				
				// Avalonia.Threading context
				for (int i = 0; i < listOfDetectorsToBeRemoved.Count; i++)
				{
					var tempDetToRemove = listOfDetectorsToBeRemoved[i];

					// Removals are only queued, so Detectors still holds these rows for the rest
					// of this tick.
					Dispatcher.UIThread.Post(() => { Detectors.Remove(tempDetToRemove); });
				}


				// Rows queued for removal are left out here, so their serials get new rows in the
				// add loop.
				var addedAlready = Detectors.Where(o=> !listOfDetectorsToBeRemoved.Contains(o)).Select(o => o.Description).ToList();

				// Add anything that's connected and not yet in our model.
				for (int i = 0; i < dev_serials.Count; i++)
				{
				    if (addedAlready.Contains(dev_serials[i])) continue;

				    var serial = dev_serials[i];
				    Console.WriteLine("Adding: " + serial);

				    var row = new PhotonPixRowEntry(serial, devList[i]);
				    var dev = devList[i];

				    // Avalonia.Threading context
				    Dispatcher.UIThread.Post(() => { Detectors.Add(row); });

				    // The configured limit is set on both the device and the row before any high
				    // voltage from config is written.
				    if (_config.HighVoltageLimits.TryGetValue(serial, out var limit))
				    {
				        dev.HighVoltageLimit = limit;
				        row.HighVoltageLimit = limit;
				    }

				    var configEntries = _config.Detectors.Where(o => o.Description == serial).ToList();

				    if (configEntries.Count != 0)
				    {
				        var cfg = configEntries.First();

				        try
				        {
				            // Config values are written to the device, not to the row; the row
				            // picks them up from the device in the refresh loop below.
				            if (!_config.IgnorePhotocathodeSettingFromConfig)
				                dev.PhotocathodeOn = cfg.PhotoCathode;
				            dev.HighVoltage = cfg.HighVoltage;
				            dev.ZeroCross = cfg.ZeroCross;
				            dev.Threshold = cfg.Threshold;
				            row.LoadedFromConfig = true;
				            row.Label = cfg.Label;
				        }
				        catch (Exception e)
				        {
				            // Avalonia.Threading context
				            Dispatcher.UIThread.Post(() => { Detectors.Remove(row); });
				            // The removal is queued after the add, so it undoes the row that was
				            // just queued.
				            Console.WriteLine("Sth. really bad happened at creating the detector row VM: " + e.ToString());
				        }
				    }
				}


				// Config entries with no connected device and no row yet get an offline row.
				foreach (var cfg in _config.Detectors)
					if (!dev_serials.Contains(cfg.Description) && !addedAlready.Contains(cfg.Description))
					{
						var offline = PhotonPixRowEntry.Offline(cfg);

						if (_config.HighVoltageLimits.TryGetValue(cfg.Description, out int limit))
							offline.HighVoltageLimit = limit;

						// Avalonia.Threading context
						Dispatcher.UIThread.Post(() => { Detectors.Add(offline); });
						// Recording the description stops a second config entry with the same
						// description from adding a second row in this tick.
						addedAlready.Add(cfg.Description);
					}

				Detectors.Sort((a, b) => String.Compare(a.Description, b.Description, StringComparison.Ordinal));
				HasAtLeastOneDetector = dev_serials.Count > 0;

				// Refresh colors / "current" highlight
				bool masterAlarmTemp = false;
				// Starts true only when at least one device is connected; any device whose
				// photocathode is off or unreported clears it.
				bool masterPhotocathodeTemp = dev_serials.Count > 0;
				for (int i = 0; i < Detectors.Count; i++)
				{
					try
					{
						var row = Detectors[i];
						row.Active = row.Description == CurrentDescription;
						var dev = row.Controller;
						if (dev == null)
							continue;
						
						// Called on every connected device on every tick, before its readings are
						// copied into the row.
						dev.AdvanceHighVoltage();
						
						bool alarm = !dev.AlarmOff;
						masterAlarmTemp |= alarm;
						if (!(dev.PhotocathodeOn ?? false))
							masterPhotocathodeTemp = false;
						// Unreported device values show as false or 0 in the row.
						row.PhotoCathode = dev.PhotocathodeOn ?? false;
						row.Alarm = alarm;
						row.HighVoltage = dev.HighVoltage ?? 0;
						row.HighVoltageNow = dev.HighVoltageNow ?? 0;
						row.ZeroCrossing = dev.ZeroCross ?? 0;
						row.Threshold = dev.Threshold ?? 0;
				
				
						// =-= Value, getter & Setter Section =-=
						if (row.Description != CurrentDescription)
							continue;

						// A null device threshold counts as different, so the editor value is
						// written.
						if(LlValue != dev.Threshold)
							dev.Threshold = LlValue;

						if (HvValue != dev.HighVoltage)
						{
							dev.HighVoltage = HvValue;
							// The device value is read back after the write, so the editor shows
							// what the device now reports, and it is kept if the device reports
							// null.
							HvValue = dev.HighVoltage ?? HvValue;
						}

						if (Z0Value != dev.ZeroCross)
							dev.ZeroCross = Z0Value;

						if (PhotocathodeOn != dev.PhotocathodeOn)
							dev.PhotocathodeOn = PhotocathodeOn;
					}
					catch (Exception e)
					{
						Console.WriteLine("Exception in Value, getter & Setter Section: " + e.ToString());
						// A row that throws while being read or written is queued for removal; if
						// its device is still listed, a later tick adds it again.
						var row = Detectors[i];
						
						// Avalonia.Threading context
						Dispatcher.UIThread.Post(() => { Detectors.Remove(row); });
					}
				}

				MasterAlarm = masterAlarmTemp;
				MasterPhotocathodeStatus = masterPhotocathodeTemp;
			}
		}


		[ObservableProperty]
		public bool _masterAlarm;
		[ObservableProperty]
		public bool _masterPhotocathodeStatus;

		[ObservableProperty]
		public PhotonPixRowEntry? _selectedDetector;
		
		partial void OnSelectedDetectorChanged(PhotonPixRowEntry? value)
		{
			if (value == null)
			{
				// A second deselection with nothing open returns early, so the editor fields are
				// not reset again. An offline row has no controller but is open all the same.
				if (CurrentDescription == null) return;
				Controller = null;
				CurrentDescription = null;
				HvValue = 0;
				Z0Value = 0;
				LlValue = 0;
				PhotocathodeOn = false;
				AlarmOn = false;
				return;
			}

			// Looked up by description in Detectors; First throws if no row has that description.
			var row = Detectors.First(x => x.Description == value.Description);
			Controller = row.Controller;

			CurrentDescription = value.Description;
			// The editor fields are filled from the row's last readings, so the next tick writes
			// to the device only what the user then changes.
			HvValue = row.HighVoltage;
			Z0Value = row.ZeroCrossing;
			LlValue = row.Threshold;
			PhotocathodeOn = row.PhotoCathode;
			AlarmOn = row.Alarm;
		}

		/// <summary>
		/// Closes the currently running device by clicking on x..
		/// </summary>
		[RelayCommand]
		public void CloseActiveDetector()
		{
			// Setting null runs OnSelectedDetectorChanged, which clears the editor fields and the
			// controller.
			SelectedDetector = null;
		}

		[RelayCommand]
		public void ToggleMasterPhotocathodes()
		{
			// The master status is true only when every connected photocathode is on, so with a
			// mix of on and off this turns them all on.
			SetAllPhotocathodes(!MasterPhotocathodeStatus);
		}
		
		public void SetAllPhotocathodes(bool on)
		{
			lock (_lock)
			{
				int count = 0;
				foreach (var row in Detectors)
				{
					var dev = row.Controller;
					// Offline rows have no controller and are skipped.
					if (dev is null) continue;
					dev.PhotocathodeOn = on;
					count++;
				}

				// The editor field is set too, or the next tick would write its old value back to
				// the selected device.
				PhotocathodeOn = on;
				// Stays false when no row has a controller, since none was switched.
				MasterPhotocathodeStatus = on && count > 0;
			}
		}
		/// <summary>
		/// Null arguments leave that setting unchanged; only the label is stored for a row without
		/// a controller.
		/// </summary>
		public void ApplyToDetector(
			PhotonPixRowEntry row,
			int? highVoltage, int? zeroCross, int? threshold,
			bool? photocathodeOn, string? label)
		{
			lock (_lock)
			{
				var dev = row.Controller;
				if (dev is null)
				{
					// If the device isn’t connected, only the label is stored.
					if (label != null) row.Label = label;
					return;
				}

				bool isCurrent = row.Description == CurrentDescription;

				if (highVoltage.HasValue)
				{
					dev.HighVoltage = highVoltage.Value;
					// For the selected row the editor field is updated too, or the next tick would
					// write its old value over the change; high voltage is read back from the
					// device.
					if (isCurrent)
						HvValue = dev.HighVoltage ?? highVoltage.Value;
				}

				if (zeroCross.HasValue)
				{
					dev.ZeroCross = zeroCross.Value;
					if (isCurrent)
						Z0Value = zeroCross.Value;
				}

				if (threshold.HasValue)
				{
					dev.Threshold = threshold.Value;
					if (isCurrent)
						LlValue = threshold.Value;
				}

				if (photocathodeOn.HasValue)
				{
					dev.PhotocathodeOn = photocathodeOn.Value;
					if (isCurrent)
						PhotocathodeOn = photocathodeOn.Value;
				}

				if (label != null)
				{
					row.Label = label;
				}
			}
		}

	}
}
