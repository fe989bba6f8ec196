/*
 * Event data carrying one integer progress value, fixed at construction and read-only afterwards.
 */
using System;

namespace FreeZip
{
	public class ZipProgressEventArgs : System.EventArgs
	{
		private int _progress;

		public ZipProgressEventArgs(int progress)
		{
			_progress = progress;
		}

		public int Progress { get { return _progress; } }
	}
}
