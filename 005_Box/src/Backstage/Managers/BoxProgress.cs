using Box.FileSharing;
using System.ComponentModel;

namespace Box.Backstage.Managers
{
	/// <summary>
	/// Raises ProgressChangedHandler with ProgressPercentage set to the reported value and
	/// UserState always null. Nothing happens if no handler is attached.
	/// </summary>
	public class BoxProgress : IBoxProgress<int>
	{
		#region Implementation of IBoxProgress<in int>

		/// <summary>
		/// Occurs when there is a progress in upload.
		/// </summary>
		public event ProgressChangedEventHandler ProgressChangedHandler;

		/// <summary>
		/// Updates the progress to the box client.
		/// </summary>
		/// <param name="value">The value.</param>
		public void Report(int value)
		{
			var handler = ProgressChangedHandler;
			if (handler != null)
			{
				handler(this, new ProgressChangedEventArgs(value, null));
			}
		}

		#endregion
	}
}
