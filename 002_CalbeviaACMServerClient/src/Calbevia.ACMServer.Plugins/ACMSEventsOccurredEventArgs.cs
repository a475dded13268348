using System;
using System.Collections.Generic;

namespace Calbevia.ACMServer.Plugins
{
	/// <summary>
	/// Encapsulates a list of <see cref="ACMSEvent"/> (occured events) that will be sent to the SLC.
	/// </summary>
	public sealed class ACMSEventsOccurredEventArgs:EventArgs
	{
		/// <summary>
		/// Constructs a new instance of an <see cref="ACMSEventsOccurredEventArgs"/> with a default <see cref="ACMSEvent"/> list.
		/// </summary>
		public ACMSEventsOccurredEventArgs()
		{
		}

		/// <summary>
		/// Constructs a new instance of an <see cref="ACMSEventsOccurredEventArgs"/> with a supplied list of <see cref="ACMSEvent"/> that have occured.
		/// </summary>
		/// <param name="acEvents"></param>
		public ACMSEventsOccurredEventArgs(IEnumerable<ACMSEvent> acEvents)
		{
			// The sequence is kept by reference. The parameterless constructor leaves ACEvents
			// null, so handlers can see null as well as an empty list.
			ACEvents = acEvents;
		}

		/// <summary>
		/// A list of <see cref="ACMSEvent"/> that happened that will be sent to the SLC.
		/// </summary>
		public IEnumerable<ACMSEvent> ACEvents
		{
			get;
			set;
		}
	}
}
