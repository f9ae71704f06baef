/*
 * Connects one control point to the driver in both directions. Commands such as play, volume, and
 * room, source or pin selection are forwarded to DriverHub.DriverModule, tagged with this module's
 * cpId. Status comes back through the Set* methods, which raise digital, analog or serial events
 * through the Module helpers. Some Set* methods also cache the value in a private field, and the
 * matching Get* method returns that cached value. Reset clears these caches and the loading flags
 * without raising any events.
 */
using Crestron.SimplSharp;
using System;
using System.Threading;

namespace PeldevioDriverSIMPLSharp.ServiceModules
{
	public class ControlPointModule : Module
	{
		/// <summary>
		/// Cached by SetSkipAvailable and returned by GetSkipAvailable. Reset does not touch it, so
		/// the last value sent survives a Reset.
		/// </summary>
		private bool skipAvailable = false;
		/// <summary>
		/// Cached progress value for GetMediaProgress; Reset puts it back to 0.
		/// </summary>
		private int mediaProgress = 0;
		/// <summary>
		/// Six slots, indices 0–5, the same layout as pinArtworkURIs. They start false; in this
		/// class only Reset writes them, setting all to true.
		/// </summary>
		public bool[] PinEmpty = new bool[6];

		/// <summary>
		/// Register sleeps this long before taking the registration mutex. 3000 ms is shorter than
		/// ServiceModule's 5000 ms, so control points normally register first.
		/// </summary>
		public override int StartDelayInMs => 3000;

		public ControlPointModule()
		{
			
		}

		/// <summary>
		/// Module.Register calls this while holding the registration mutex and after it has
		/// assigned cpId, so CPHub receives the module with its id already set.
		/// </summary>
		public override void AddModule()
		{
			CPHub.AddControlPoint(this);
		}

		/// <summary>
		/// Public and replaceable: after ResetVolumeTokenSource, a token fetched earlier belongs to
		/// the old, cancelled source, so callers must call GetVolumeToken again.
		/// </summary>
		public CancellationTokenSource VolumeTokenSource = new CancellationTokenSource();
		public CancellationToken GetVolumeToken() => VolumeTokenSource.Token;
		/// <summary>
		/// Cancel must come before Dispose, because cancelling a disposed source throws
		/// ObjectDisposedException. Cancelling first signals every holder of the old token before
		/// the new source replaces it.
		/// </summary>
		public void ResetVolumeTokenSource()
		{
			VolumeTokenSource.Cancel();
			VolumeTokenSource.Dispose();
			VolumeTokenSource = new CancellationTokenSource();
		}

		public string DeviceLock { get; set; }
		public string SelectedRoom { get; set; }
		public string SelectedListeningRoom { get; set; }
		public string ReselectionUdn { get; set; }
		public string SelectedSourceDisplayName { get; set; }
		public string SelectedSourceSystemName { get; set; }
		public string SelectedSourceType { get; set; }

		private string metadataLine1 = "";
		private string metadataLine2 = "";
		private string metadataLine3 = "";
		private string metadataArtworkUri = "";
		private string metadataAudioFormat = "";
		private string metadataSampleRate = "";
		private string metadataBitDepth = "";
		private string timeElapsed = "";
		private string timeRemaining = "";
		/// <summary>
		/// Elements stay null until Reset or SetPinArtworkUri writes them.
		/// </summary>
		private string[] pinArtworkURIs = new string[6];

		public bool PinLoading { get; set; }

		public bool SourcesLoaded { get; set; }
		public bool TransportLoaded { get; set; }
		public bool MetadataLoaded { get; set; }
		public bool QueueEmpty { get; set; }

		public bool Seekable { get; set; }

		/// <summary>
		/// Writes fields directly instead of calling the Set* methods, so no events fire; outputs
		/// keep showing old values until the next Set* call. DeviceLock, ReselectionUdn, Seekable,
		/// skipAvailable and VolumeTokenSource are left unchanged.
		/// </summary>
		public void Reset()
		{
			SelectedRoom = "";
			SelectedListeningRoom = "";
			SelectedSourceDisplayName = "";
			SelectedSourceSystemName = "";
			SelectedSourceType = "";

			metadataLine1 = "";
			metadataLine2 = "";
			metadataLine3 = "";
			metadataArtworkUri = "";

			metadataAudioFormat = "";
			metadataSampleRate = "";
			metadataBitDepth = "";

			mediaProgress = 0;

			timeElapsed = "";
			timeRemaining = "";

			// The bound of 6 must match the lengths of pinArtworkURIs and PinEmpty, or the loop
			// either misses slots or throws.
			for (int i = 0; i < 6; i++)
			{
				pinArtworkURIs[i] = "";
				PinEmpty[i] = true;
			}

			PinLoading = false;

			SourcesLoaded = false;
			MetadataLoaded = false;
			TransportLoaded = false;
			QueueEmpty = false;
		}

		/// <summary>
		/// Each command method passes cpId, which Register assigned. Before registration, cpId is
		/// null.
		/// </summary>
		public void StandbyToggle()
		{
			DriverHub.DriverModule.StandbyToggle(cpId);
		}

		public void Play()
		{
			DriverHub.DriverModule.Play(cpId);
		}

		public void Pause()
		{
			DriverHub.DriverModule.Pause(cpId);
		}

		public void PlayPauseToggle()
		{
			DriverHub.DriverModule.PlayPauseToggle(cpId);
		}

		public void VolumeInc()
		{
			DriverHub.DriverModule.VolumeInc(cpId);
		}

		public void VolumeDec()
		{
			DriverHub.DriverModule.VolumeDec(cpId);
		}

		public void VolumeStop()
		{
			DriverHub.DriverModule.VolumeStop(cpId);
		}

		public void MuteToggle()
		{
			DriverHub.DriverModule.MuteToggle(cpId);
		}

		public void ShuffleToggle()
		{
			DriverHub.DriverModule.ShuffleToggle(cpId);
		}

		public void RepeatToggle()
		{
			DriverHub.DriverModule.RepeatToggle(cpId);
		}

		public void SkipPrev()
		{
			DriverHub.DriverModule.SkipPrev(cpId);
		}

		public void SkipNext()
		{
			DriverHub.DriverModule.SkipNext(cpId);
		}

		/// <summary>
		/// Converts a 1-based pin number to the 0-based index the driver receives: Pin(1) sends 0
		/// and Pin(6) sends 5. The range is not checked here.
		/// </summary>
		public void Pin(int pinIndex)
		{
			DriverHub.DriverModule.SelectPin(cpId, pinIndex - 1);
		}

		public event EventHandler<DigitalEventArgs> AnyRoomSelected;

		public void SetAnyRoomSelected(bool val)
		{
			SetDigitalOutput(AnyRoomSelected, val);
		}

		public event EventHandler<DigitalEventArgs> StandbyStatus;

		public void SetStandbyStatus(bool val)
		{
			SetDigitalOutput(StandbyStatus, val);
		}

		public event EventHandler<DigitalEventArgs> StandbyAvailable;

		public void SetStandbyAvailable(bool val)
		{
			SetDigitalOutput(StandbyAvailable, val);
		}

		public event EventHandler<DigitalEventArgs> PlayStatus;

		public void SetPlayStatus(bool val)
		{
			SetDigitalOutput(PlayStatus, val);
		}

		public event EventHandler<DigitalEventArgs> PauseStatus;

		public void SetPauseStatus(bool val)
		{
			SetDigitalOutput(PauseStatus, val);
		}

		public event EventHandler<DigitalEventArgs> PlayPauseAvailable;

		public void SetPlayPauseAvailable(bool val)
		{
			SetDigitalOutput(PlayPauseAvailable, val);
		}

		public event EventHandler<DigitalEventArgs> SkipAvailable;

		/// <summary>
		/// Returns the cached value, not a fresh query; it stays false until SetSkipAvailable is
		/// first called.
		/// </summary>
		public bool GetSkipAvailable()
		{
			return skipAvailable;
		}

		public void SetSkipAvailable(bool val)
		{
			SetDigitalOutput(SkipAvailable, val, ref skipAvailable);
		}

		public event EventHandler<DigitalEventArgs> MuteStatus;

		public void SetMuteStatus(bool val)
		{
			SetDigitalOutput(MuteStatus, val);
		}

		public event EventHandler<DigitalEventArgs> ShuffleStatus;

		public void SetShuffleStatus(bool val)
		{
			SetDigitalOutput(ShuffleStatus, val);
		}

		public event EventHandler<DigitalEventArgs> RepeatStatus;

		public void SetRepeatStatus(bool val)
		{
			SetDigitalOutput(RepeatStatus, val);
		}

		public event EventHandler<DigitalEventArgs> ShuffleRepeatAvailable;

		public void SetShuffleRepeatAvailable(bool val)
		{
			SetDigitalOutput(ShuffleRepeatAvailable, val);
		}

		public event EventHandler<DigitalEventArgs> MetadataVisible;

		public void SetMetadataVisible(bool val)
		{
			SetDigitalOutput(MetadataVisible, val);
		}

		public event EventHandler<DigitalArrayEventArgs> RoomSelected;

		/// <summary>
		/// The index is forwarded unchanged, without the minus-one shift that RoomSelect applies on
		/// input.
		/// </summary>
		public void SetRoomSelected(bool val, int index)
		{
			SetDigitalOutput(RoomSelected, val, index);
		}

		public event EventHandler<DigitalArrayEventArgs> SourceSelected;

		public void SetSourceSelected(bool val, int index)
		{
			SetDigitalOutput(SourceSelected, val, index);
		}

		public event EventHandler<DigitalArrayEventArgs> PinAvailable;

		public void SetPinAvailable(bool val, int index)
		{
			SetDigitalOutput(PinAvailable, val, index);
		}

		/// <summary>
		/// Same 1-based to 0-based shift as Pin: RoomSelect(3) selects index 2, and SourceSelect
		/// below does the same.
		/// </summary>
		public void RoomSelect(int val)
		{
			DriverHub.DriverModule.SelectRoom(cpId, val - 1);
		}

		public void SourceSelect(int val)
		{
			DriverHub.DriverModule.SelectSource(cpId, val - 1);
		}

		/// <summary>
		/// VolumeAbs and MediaSeek forward the value unchanged, with no offset or range check.
		/// </summary>
		public void VolumeAbs(int val)
		{
			DriverHub.DriverModule.VolumeAbs(cpId, val);
		}

		public void MediaSeek(int val)
		{
			DriverHub.DriverModule.MediaSeek(cpId, val);
		}

		public event EventHandler<AnalogEventArgs> MediaProgress;

		public int GetMediaProgress()
		{
			return mediaProgress;
		}

		/// <summary>
		/// The ref overload stores the value before checking for subscribers, so GetMediaProgress
		/// reflects it even when nobody listens.
		/// </summary>
		public void SetMediaProgress(int val)
		{
			SetAnalogOutput(MediaProgress, val, ref mediaProgress);
		}

		public event EventHandler<AnalogEventArgs> NumberOfSources;

		public void SetNumberOfSources(int val)
		{
			SetAnalogOutput(NumberOfSources, val);
		}

		public event EventHandler<SerialEventArgs> HeaderStatus;

		public void SetHeaderStatus(string val)
		{
			SetStringOutput(HeaderStatus, val);
		}

		public event EventHandler<SerialEventArgs> SubHeaderStatus;

		public void SetSubHeaderStatus(string val)
		{
			SetStringOutput(SubHeaderStatus, val);
		}

		public event EventHandler<SerialEventArgs> SourceStatus;

		public void SetSourceStatus(string val)
		{
			SetStringOutput(SourceStatus, val);
		}

		public event EventHandler<SerialEventArgs> VolumeStatus;

		public void SetVolumeStatus(string val)
		{
			SetStringOutput(VolumeStatus, val);
		}

		public event EventHandler<SerialEventArgs> MetadataLine1;

		/// <summary>
		/// Each metadata and time getter returns the last value its setter stored, or "" after
		/// construction or Reset.
		/// </summary>
		public string GetMetadataLine1()
		{
			return metadataLine1;
		}

		public void SetMetadataLine1(string val)
		{
			SetStringOutput(MetadataLine1, val, ref metadataLine1);
		}

		public event EventHandler<SerialEventArgs> MetadataLine2;

		public string GetMetadataLine2()
		{
			return metadataLine2;
		}

		public void SetMetadataLine2(string val)
		{
			SetStringOutput(MetadataLine2, val, ref metadataLine2);
		}

		public event EventHandler<SerialEventArgs> MetadataLine3;

		public string GetMetadataLine3()
		{
			return metadataLine3;
		}

		public void SetMetadataLine3(string val)
		{
			SetStringOutput(MetadataLine3, val, ref metadataLine3);
		}

		public event EventHandler<SerialEventArgs> MetadataArtworkUri;

		public string GetMetadataArtworkUri()
		{
			return metadataArtworkUri;
		}

		public void SetMetadataArtworkUri(string val)
		{
			SetStringOutput(MetadataArtworkUri, val, ref metadataArtworkUri);
		}

		public event EventHandler<SerialEventArgs> MetadataAudioFormat;

		public string GetMetadataAudioFormat()
		{
			return metadataAudioFormat;
		}

		public void SetMetadataAudioFormat(string val)
		{
			SetStringOutput(MetadataAudioFormat, val, ref metadataAudioFormat);
		}

		public event EventHandler<SerialEventArgs> MetadataSampleRate;

		public string GetMetadataSampleRate()
		{
			return metadataSampleRate;
		}

		public void SetMetadataSampleRate(string val)
		{
			SetStringOutput(MetadataSampleRate, val, ref metadataSampleRate);
		}

		public event EventHandler<SerialEventArgs> MetadataBitDepth;

		public string GetMetadataBitDepth()
		{
			return metadataBitDepth;
		}

		public void SetMetadataBitDepth(string val)
		{
			SetStringOutput(MetadataBitDepth, val, ref metadataBitDepth);
		}

		public event EventHandler<SerialEventArgs> TimeElapsed;

		public string GetTimeElapsed()
		{
			return timeElapsed;
		}

		public void SetTimeElapsed(string val)
		{
			SetStringOutput(TimeElapsed, val, ref timeElapsed);
		}

		public event EventHandler<SerialEventArgs> TimeRemaining;

		public string GetTimeRemaining()
		{
			return timeRemaining;
		}

		public void SetTimeRemaining(string val)
		{
			SetStringOutput(TimeRemaining, val, ref timeRemaining);
		}

		public event EventHandler<SerialArrayEventArgs> PinName;

		public void SetPinName(string val, int index)
		{
			SetStringOutput(PinName, val, index);
		}

		public event EventHandler<SerialArrayEventArgs> PinArtworkUri;

		/// <summary>
		/// The index here is 0-based, unlike Pin. Any index outside 0–5 throws
		/// IndexOutOfRangeException, and a slot never set before Reset returns null.
		/// </summary>
		public string GetPinArtworkUri(int pinIndex)
		{
			return pinArtworkURIs[pinIndex];
		}

		public void SetPinArtworkUri(string val, int pinIndex)
		{
			// The ref argument writes straight into pinArtworkURIs[pinIndex]. An out-of-range
			// index throws while the argument is evaluated, so no event is raised.
			SetStringOutput(PinArtworkUri, val, pinIndex, ref pinArtworkURIs[pinIndex]);
		}

		public event EventHandler<SerialArrayEventArgs> SourceText;

		/// <summary>
		/// Index forwarded unchanged; nothing caches source text locally.
		/// </summary>
		public void SetSourceText(string val, int index)
		{
			SetStringOutput(SourceText, val, index);
		}
	}

	public class ControlPointRegisterException : System.Exception
	{
		public ControlPointRegisterException() { }
		public ControlPointRegisterException(string message) : base(message) { }
	}
}
