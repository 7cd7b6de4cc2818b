/*
 * Keeps one shared console progress line that shows how many steps remain, followed by the latest
 * message, and redraws it by backspacing over the previous text. The static methods forward to a
 * lazily created single instance, so every caller shares one counter, range and message. Nothing
 * is drawn until Open runs while Enabled is true, and Close erases the line. Two nested
 * SingleProgress adapters drive it: one sets the range and moves the counter directly, the other
 * offsets its steps from where the counter stood when it opened.
 */
using System;

namespace JavaUtils
{
	public class Progress
	{
		private const int MaxLine = 79;
		private static Progress _instance = null;

		public static bool Enabled = true;

		private int _current;
		private int _max;
		private string _clear;
		private bool _visible;

		public static SingleProgress CreateObserver()
		{
			return new Observer();
		}

		public static SingleProgress CreateObserver(int range)
		{
			return new RangeObserver((ulong)range);
		}

		private static Progress Instance()
		{
			if (_instance == null)
			{
				_instance = new Progress();
			}
			return _instance;
		}

		private string _lastMessage = "";

		private Progress()
		{
		}

		private void DoStep()
		{
			_current++;
			DoUpdate();
		}

		/// <summary>
		/// Redraws only when the position actually changes, so repeated reports of the same value
		/// cost nothing.
		/// </summary>
		private void DoStep(int value)
		{
			if (value != _current)
			{
				_current = value;
				DoUpdate();
			}
		}

		private void DoWrite(string message)
		{
			_lastMessage = message;
			DoUpdate();
		}

		private void DoClear()
		{
			if (String.IsNullOrEmpty(_clear))
			{
				for (int x = 0; x < MaxLine; x++)
				{
					// Each backspace-space-backspace erases one character, and 79 of them cover
					// the longest line ever drawn.
					_clear += "\b \b";
				}
			}
			Console.Write(_clear);
		}

		private void DoUpdate()
		{
			if (_visible)
			{
				DoClear();
				int remaining = _max - _current;
				string text;
				// Once the counter reaches or passes the range, including when no range was set,
				// only the message follows the colon.
				if (remaining <= 0)
				{
					text = String.Format(": {0}", _lastMessage);
				}
				else
				{
					// For example, with a range of 10, a current step of 3 and message "Loading",
					// this draws "7: Loading".
					text = String.Format("{1}: {0}", _lastMessage, _max - _current);
				}
				if (text.Length > MaxLine)
				{
					// 76 characters plus the three dots make exactly MaxLine.
					text = text.Substring(0, 76) + "...";
				}
				Console.Write(text);
			}
		}		

		public static void Step()
		{
			Instance().DoStep();
		}

		public static void Step(int value)
		{
			Instance().DoStep(value);
		}

		public static int GetCurrent()
		{
			return Instance()._current;
		}

		public static void StepAll()
		{
			Instance().DoStep(Instance()._max);
		}

		public static void SetRange(int max)
		{
			Instance()._max = max;
			Instance()._current = 0;
			Instance().DoUpdate();
		}

		public static void Write(string message)
		{
			Instance().DoWrite(message);
		}

		public static void Open()
		{
			Instance()._visible = Enabled;
			Instance().DoUpdate();
		}

		public static void Close()
		{
			if (Instance()._visible)
			{
				Instance().DoClear();
				Instance()._visible = false;
			}
		}

		private class Observer : SingleProgress
		{
			protected override void DoOpen(ulong min, ulong max)
			{
				Progress.SetRange(Convert.ToInt32(max));
			}

			protected override void DoClose()
			{
				Progress.StepAll();
			}

			protected override void DoWrite(string message)
			{
				Progress.Write(message);
			}

			protected override bool DoStep(ulong value)
			{
				// Convert.ToInt32 throws OverflowException for values above Int32.MaxValue.
				Progress.Step(Convert.ToInt32(value));
				return true;
			}

		}

		private class RangeObserver : SingleProgress
		{
			private ulong _base;

			public RangeObserver(ulong max)
			{
				SetParentRange(0, max);
			}

			protected override void DoOpen(ulong min, ulong max)
			{
				_base = (ulong)Progress.GetCurrent();
			}

			protected override void DoClose()
			{
			}

			protected override void DoWrite(string message)
			{
				Progress.Write(message);
			}

			protected override bool DoStep(ulong value)
			{
				Progress.Step(Convert.ToInt32(_base + value));
				return true;
			}

		}

	}
}
