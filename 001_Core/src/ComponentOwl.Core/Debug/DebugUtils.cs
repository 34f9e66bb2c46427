/*
 * Holds process-wide debug settings and named timers in static fields set up by the static
 * constructor. A level lookup checks the suspend count first, then the per-type table filled by
 * SetLevel, then the default level, so every lookup yields Off while any SuspendDebug call is
 * unmatched. Timers map an id to a start time: TimerStartNew or TimerReset(DateTime) must create
 * the entry before TimerGetTime or TimerReset(string) can read it. Image scaling and the output
 * path are checked when set and otherwise only stored.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ComponentOwl.Core
{
	public static class DebugUtils
	{
		private const string DefaultPath = @"c:\debug\";

		private const double DefaultImageScaling = 1;

		private const string DefaultTimerId = "job";

		private const double MinImageScaling = 0.001;

		private const double MaxImageScaling = 1;

		/// <summary>
		/// Per-type overrides, matched by exact type, so a derived type does not pick up its base
		/// type's entry.
		/// </summary>
		private static readonly Dictionary<Type, DebugLevel> _levels;

		private static readonly Dictionary<string, DateTime> _timerCache;

		/// <summary>
		/// Nesting depth of SuspendDebug calls; it is read and changed through Interlocked, so the
		/// 64-bit value is not torn on 32-bit processes.
		/// </summary>
		private static long _suspendCount;

		private static DebugLevel _defaultLevel;

		private static double _imageScaling;

		private static string _path;

		public static double ImageScaling
		{
			get
			{
				return _imageScaling;
			}

			set
			{
				Checks.CheckBounds(value, MinImageScaling, MaxImageScaling);

				_imageScaling = value;
			}
		}

		public static DebugLevel DefaultLevel
		{
			get
			{
				return _defaultLevel;
			}

			set
			{
				_defaultLevel = value;
			}
		}

		/// <summary>
		/// Gets or sets the level of debug output, the level of every type without its own.
		/// </summary>
		public static DebugLevel DebugLevel
		{
			get
			{
				// Calls GetLevel with no type, so this reads Off while debugging is suspended,
				// even though _defaultLevel keeps its stored value.
				return GetLevel();
			}

			set
			{
				_defaultLevel = value;
			}
		}

		/// <summary>
		/// Gets or sets where and how the debug output is written.
		/// </summary>
		public static IDebugInfo DebugInfo { get; set; }

		public static bool IsDebugSuspended
		{
			get
			{
				return Interlocked.Read(ref _suspendCount) > 0;
			}
		}

		public static string Path
		{
			get
			{
				return _path;
			}

			set
			{
				Checks.CheckPath(value);

				_path = value;
			}
		}

		public static DebugLevel GetLevel(object obj)
		{
			return GetLevel(obj != null ? obj.GetType() : null);
		}

		public static DebugLevel GetLevel(Type type = null)
		{
			// Suspension wins over every per-type entry and over the default.
			if (IsDebugSuspended)
			{
				return DebugLevel.Off;
			}

			if (type != null)
			{
				DebugLevel level;

				if (_levels.TryGetValue(type, out level))
				{
					return level;
				}
			}

			return _defaultLevel;
		}

		public static void ResumeDebug()
		{
			// The count must be above zero here; two SuspendDebug calls allow two ResumeDebug
			// calls, after which IsDebugSuspended is false again.
			Checks.CheckTrue(Interlocked.Read(ref _suspendCount) > 0);

			Interlocked.Decrement(ref _suspendCount);
		}

		public static void SuspendDebug()
		{
			Interlocked.Increment(ref _suspendCount);
		}

		public static void TimerClearAll()
		{
			_timerCache.Clear();
		}

		public static Int64 TimerGetTime(string timerId)
		{
			CheckTimer(timerId);

			// Wall-clock difference rounded to whole milliseconds, e.g. 1234.6 ms gives 1235.
			TimeSpan timeSpan = DateTime.Now.Subtract(_timerCache[timerId]);

			return (long)Math.Round(timeSpan.TotalMilliseconds);
		}

		/// <summary>
		/// Gets the milliseconds since the job timer was reset.
		/// </summary>
		public static Int64 TimerGetTime()
		{
			return TimerGetTime(DefaultTimerId);
		}

		public static void TimerRemove(string timerId)
		{
			_timerCache.Remove(timerId);
		}

		public static void TimerReset(string timerId)
		{
			CheckTimer(timerId);

			_timerCache[timerId] = DateTime.Now;
		}

		/// <summary>
		/// Starts the job timer now.
		/// </summary>
		public static void TimerReset()
		{
			// Goes through TimerStartNew rather than TimerReset(string), so the default timer is
			// created on first use instead of failing the existence check.
			TimerStartNew(DefaultTimerId);
		}

		/// <summary>
		/// Starts the job timer at the specified time.
		/// </summary>
		public static void TimerReset(DateTime start)
		{
			// Creates or overwrites the entry directly with no id check; a start time in the
			// future makes TimerGetTime negative.
			_timerCache[DefaultTimerId] = start;
		}

		public static void TimerStartNew(string timerId)
		{
			Checks.CheckString(timerId);

			if (_timerCache.ContainsKey(timerId))
			{
				TimerReset(timerId);
			}
			else
			{
				_timerCache.Add(timerId, DateTime.Now);
			}
		}

		public static void SetLevel(Type type, DebugLevel level)
		{
			// A null type sets the default level instead of adding a table entry.
			if (type != null)
			{
				if (_levels.ContainsKey(type))
				{
					_levels[type] = level;
				}
				else
				{
					_levels.Add(type, level);
				}

				return;
			}

			_defaultLevel = level;
		}

		private static void CheckTimer(string timerId)
		{
			Checks.CheckString(timerId);

			// Shared by TimerGetTime and TimerReset(string), which both need an existing entry.
			if (!_timerCache.ContainsKey(timerId))
			{
				throw new InvalidOperationException(
					string.Format("The timer '{0}' does not exist.", timerId));
			}
		}

		static DebugUtils()
		{
			_levels = new Dictionary<Type, DebugLevel>();

			_timerCache = new Dictionary<string, DateTime>();

			_suspendCount = 0;

			_defaultLevel = DebugLevel.Off;

			_imageScaling = DefaultImageScaling;

			_path = DefaultPath;
		}
	}
}
