/*
 * Forwards each raw log string, unformatted and at any level, to the signal's listeners; after
 * CloseLog removes them and drops the signal, every call, AddListener included, does nothing.
 */
using System;

namespace LansaLix.Logging
{
	public class LogProviderSignal : ILogProvider
	{
		private Signal<string>				_signal;

		public LogProviderSignal()
		{
			_signal = new Signal<string>();
		}

		public void Verbose(string log, LogOptions options)
		{
			_signal?.Dispatch(log);
		}

		public void Debug(string log, LogOptions options)
		{
			_signal?.Dispatch(log);
		}

		public void Info(string log, LogOptions options)
		{
			_signal?.Dispatch(log);
		}

		public void Warning(string log, LogOptions options)
		{
			_signal?.Dispatch(log);
		}

		public void Error(string log, LogOptions options)
		{
			_signal?.Dispatch(log);
		}

		public void CloseLog()
		{
			_signal?.RemoveAllListeners();
			_signal = null;
		}

		public void AddListener(Action<string> listener)
		{
			_signal?.AddListener(listener);
		}

		public void RemoveListener(Action<string> listener)
		{
			_signal?.RemoveListener(listener);
		}
	}
}
