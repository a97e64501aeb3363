namespace RenneDor
{
	using System;
	/// <summary>
	/// Defines timer.
	/// </summary>
	public interface ITimer
	{
		/// <summary>
		/// Gets or sets interval between actions.
		/// </summary>
		double Interval { get; set; }

		/// <summary>
		/// Specifies should we run infinitely or once.
		/// </summary>
		bool AutoReset { get; set; }

		/// <summary>
		/// Event invoked on each action.
		/// </summary>
		event Action ElapsedHandler;

		/// <summary>
		/// Starts timer.
		/// </summary>
		void Start();

		/// <summary>
		/// Stops timer.
		/// </summary>
		void Stop();

		/// <summary>
		/// Fires event immediately.
		/// </summary>
		void DoAction();
	}
}
