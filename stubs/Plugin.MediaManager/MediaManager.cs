// Stand-in for Plugin.MediaManager: a player with no sound output. It keeps the current media item, its state,
// position and duration; the duration is read from the WAV header of what it plays (a local file, or an http(s)
// URL that it downloads); while it plays the position moves on with the clock, and a timer ends the item.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MediaManager.Library;
using MediaManager.Media;
using MediaManager.Playback;
using MediaManager.Player;

namespace MediaManager.Player
{
	public enum MediaPlayerState { Stopped, Loading, Playing, Paused, Failed }
}

namespace MediaManager.Library
{
	/// <summary>The played item.</summary>
	public interface IMediaItem
	{
		string MediaUri { get; }
		TimeSpan Duration { get; }
	}

	class MediaItem : IMediaItem
	{
		public string MediaUri { get; set; }
		public TimeSpan Duration { get; set; }
	}
}

namespace MediaManager.Media
{
	public class MediaItemEventArgs : EventArgs
	{
		public MediaItemEventArgs(IMediaItem mediaItem) => MediaItem = mediaItem;
		public IMediaItem MediaItem { get; }
	}
}

namespace MediaManager.Playback
{
	public class StateChangedEventArgs : EventArgs
	{
		public StateChangedEventArgs(MediaPlayerState state) => State = state;
		public MediaPlayerState State { get; }
	}
}

namespace MediaManager
{
	public interface IMediaManager
	{
		void Init();
		bool ClearQueueOnPlay { get; set; }
		MediaPlayerState State { get; }
		TimeSpan Position { get; }
		TimeSpan Duration { get; }
		event EventHandler<StateChangedEventArgs> StateChanged;
		event EventHandler<MediaItemEventArgs> MediaItemFinished;
		Task<IMediaItem> Play(string uri);
		Task Play();
		Task Pause();
		Task Stop();
		Task SeekTo(TimeSpan position);
	}

	public static class CrossMediaManager
	{
		public static IMediaManager Current { get; } = new MediaManagerImplementation();
	}

	public static class MediaManagerExtensions
	{
		public static bool IsPlaying(this IMediaManager mediaManager) => mediaManager.State == MediaPlayerState.Playing;
		public static bool IsStopped(this IMediaManager mediaManager) => mediaManager.State == MediaPlayerState.Stopped;
	}

	/// <summary>The player: position is the position at the last start, seek or pause plus the time played since.</summary>
	class MediaManagerImplementation : IMediaManager
	{
		static readonly HttpClient _http = new HttpClient();
		readonly object _lock = new object();
		readonly Stopwatch _played = new Stopwatch();
		TimeSpan _startPosition;
		Timer _endTimer;
		int _run;
		SynchronizationContext _context;
		IMediaItem _item;

		public bool ClearQueueOnPlay { get; set; }
		public MediaPlayerState State { get; private set; }
		public TimeSpan Duration => _item?.Duration ?? TimeSpan.Zero;

		public TimeSpan Position
		{
			get
			{
				lock (_lock)
				{
					var position = _startPosition + _played.Elapsed;
					return position < Duration ? position : Duration;
				}
			}
		}

		public event EventHandler<StateChangedEventArgs> StateChanged;
		public event EventHandler<MediaItemEventArgs> MediaItemFinished;

		public void Init() { }

		public async Task<IMediaItem> Play(string uri)
		{
			Halt(TimeSpan.Zero);
			_context = SynchronizationContext.Current;
			_item = null;
			SetState(MediaPlayerState.Loading);
			TimeSpan duration;
			try
			{
				if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					using (var stream = new MemoryStream(await _http.GetByteArrayAsync(uri)))
						duration = ReadWavDuration(stream);
				else
					using (var stream = File.OpenRead(uri.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(uri).LocalPath : uri))
						duration = ReadWavDuration(stream);
			}
			catch
			{
				SetState(MediaPlayerState.Failed);
				throw;
			}
			_item = new MediaItem { MediaUri = uri, Duration = duration };
			Start();
			return _item;
		}

		public Task Play()
		{
			if (_item != null && State != MediaPlayerState.Playing)
			{
				if (Position >= Duration)
					Halt(TimeSpan.Zero);
				Start();
			}
			return Task.CompletedTask;
		}

		public Task Pause()
		{
			if (State == MediaPlayerState.Playing)
			{
				Halt(Position);
				SetState(MediaPlayerState.Paused);
			}
			return Task.CompletedTask;
		}

		public Task Stop()
		{
			Halt(TimeSpan.Zero);
			SetState(MediaPlayerState.Stopped);
			return Task.CompletedTask;
		}

		public Task SeekTo(TimeSpan position)
		{
			Console.WriteLine($"[MediaManager] Seek to {position}");
			var playing = State == MediaPlayerState.Playing;
			Halt(position < TimeSpan.Zero ? TimeSpan.Zero : position > Duration ? Duration : position);
			if (playing)
				Start();
			return Task.CompletedTask;
		}

		/// <summary>Stops the clock and the end timer at the given position.</summary>
		void Halt(TimeSpan position)
		{
			lock (_lock)
			{
				_endTimer?.Dispose();
				_endTimer = null;
				_run++;
				_played.Reset();
				_startPosition = position;
			}
		}

		/// <summary>Starts the clock and a timer for the end of the item.</summary>
		void Start()
		{
			lock (_lock)
			{
				var run = _run;
				_played.Start();
				_endTimer = new Timer(_ => Post(() => Finish(run)), null, Duration - _startPosition, Timeout.InfiniteTimeSpan);
			}
			SetState(MediaPlayerState.Playing);
		}

		/// <summary>Ends the item unless it was paused, stopped, sought or replaced since the timer was set.</summary>
		void Finish(int run)
		{
			var item = _item;
			if (run != _run || State != MediaPlayerState.Playing)
				return;
			Halt(Duration);
			SetState(MediaPlayerState.Stopped);
			MediaItemFinished?.Invoke(this, new MediaItemEventArgs(item));
		}

		/// <summary>Runs the timer's work in the context that started playing (the app's main thread when it has one).</summary>
		void Post(Action action)
		{
			if (_context != null)
				_context.Post(_ => action(), null);
			else
				action();
		}

		void SetState(MediaPlayerState state)
		{
			if (State == state)
				return;
			State = state;
			StateChanged?.Invoke(this, new StateChangedEventArgs(state));
		}

		/// <summary>Duration of a RIFF/WAVE stream: the size of its data chunk divided by the byte rate in its fmt chunk.</summary>
		static TimeSpan ReadWavDuration(Stream stream)
		{
			var reader = new BinaryReader(stream);
			string Id() => Encoding.ASCII.GetString(reader.ReadBytes(4));
			if (Id() != "RIFF" || reader.ReadUInt32() == 0 || Id() != "WAVE")
				throw new InvalidDataException("Not a WAV file");
			uint byteRate = 0;
			while (stream.Length - stream.Position >= 8)
			{
				var id = Id();
				long size = reader.ReadUInt32();
				if (id == "fmt ")
				{
					var format = reader.ReadBytes((int)size);
					byteRate = format.Length >= 12 ? BitConverter.ToUInt32(format, 8) : 0;
				}
				else if (id == "data")
				{
					if (byteRate == 0)
						break;
					return TimeSpan.FromSeconds((double)Math.Min(size, stream.Length - stream.Position) / byteRate);
				}
				else
					stream.Seek(size, SeekOrigin.Current);
				if (size % 2 == 1)
					stream.Seek(1, SeekOrigin.Current);
			}
			throw new InvalidDataException("WAV file without fmt or data chunk");
		}
	}
}
