namespace System
{
	/// <summary>
	/// One progress range. Step maps a value of the open range onto the parent range when one is
	/// set, and passes it on once it moved at least Treshold from the last value passed on.
	/// </summary>
	public abstract class SingleProgress
	{
		public ulong Treshold;

		private ulong _min;
		private ulong _max;
		private bool _hasParentRange;
		private ulong _parentMin;
		private ulong _parentMax;
		private ulong _last;
		private bool _stepped;

		protected abstract void DoOpen(ulong min, ulong max);
		protected abstract void DoClose();
		protected abstract void DoWrite(string message);
		protected abstract bool DoStep(ulong value);

		public void SetParentRange(ulong min, ulong max)
		{
			_parentMin = min;
			_parentMax = max;
			_hasParentRange = true;
		}

		public void Open(ulong min, ulong max)
		{
			_min = min;
			_max = max;
			_stepped = false;
			DoOpen(min, max);
		}

		public bool Step(ulong value)
		{
			if (_hasParentRange && _max > _min)
				value = _parentMin + (ulong)((double)(value - _min) * (_parentMax - _parentMin) / (_max - _min));
			if (_stepped && (value > _last ? value - _last : _last - value) < Treshold)
				return true;
			_stepped = true;
			_last = value;
			return DoStep(value);
		}

		public void Write(string message)
		{
			DoWrite(message);
		}

		public void Close()
		{
			DoClose();
		}
	}
}
