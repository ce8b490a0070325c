using System;
using System.Runtime.ExceptionServices;

namespace Torritix.Common.Threading
{
	/// <summary>
	/// A thread-safe lazy value that can be emptied again. The first Value creates it through the
	/// factory; Reset empties it and hands a created value to onReset.
	/// </summary>
	public class LazyReference<T>
	{
		readonly object _lock = new object();
		readonly Func<T> _valueFactory;
		readonly bool _bAllowFailedToCreate;
		readonly Action<T> _onReset;

		bool _bIsValueCreated;
		T _value;
		ExceptionDispatchInfo _exceptionDispatchInfoCreate;

		#region public LazyReference(Func<T> valueFactory, bool allowFailedToCreate = false, Action<T> onReset = null)

		/// <summary>
		/// With allowFailedToCreate a failed create leaves the reference empty, so the next Value
		/// tries again; without it the failure is kept and thrown again until Reset.
		/// </summary>
		public LazyReference(Func<T> valueFactory, bool allowFailedToCreate = false, Action<T> onReset = null)
		{
			_valueFactory = valueFactory;
			_bAllowFailedToCreate = allowFailedToCreate;
			_onReset = onReset;
		}
		#endregion

		#region public bool IsValueCreated

		public bool IsValueCreated
		{
			get
			{
				lock (_lock)
				{
					return _bIsValueCreated;
				}
			}
		}
		#endregion

		#region public T Value

		public T Value
		{
			get
			{
				lock (_lock)
				{
					if (!_bIsValueCreated)
					{
						if (_exceptionDispatchInfoCreate != null)
						{
							_exceptionDispatchInfoCreate.Throw();
						}

						try
						{
							_value = _valueFactory();
						}
						catch (Exception exception)
						{
							if (!_bAllowFailedToCreate)
							{
								_exceptionDispatchInfoCreate = ExceptionDispatchInfo.Capture(exception);
							}
							throw;
						}
						_bIsValueCreated = true;
					}
					return _value;
				}
			}
		}
		#endregion

		#region public void Reset()

		/// <summary>
		/// The reference is emptied before onReset runs, so a Reset made from inside onReset finds
		/// it empty and does nothing.
		/// </summary>
		public void Reset()
		{
			bool bWasCreated;
			T value;
			lock (_lock)
			{
				bWasCreated = _bIsValueCreated;
				value = _value;
				_bIsValueCreated = false;
				_value = default(T);
				_exceptionDispatchInfoCreate = null;
			}

			if (bWasCreated && _onReset != null)
			{
				_onReset(value);
			}
		}
		#endregion
	}
}
