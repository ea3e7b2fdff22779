using System;

namespace Box.Backstage.Services
{
    /// <summary>
    /// A user action, whether it failed, and how long it took, for the user action metric.
    /// </summary>
    public class UserActionEventArgs : EventArgs
    {
        public UserActionEventArgs(string actionName, bool error, string errorDetails, double timeToProcessUserAction)
        {
            ActionName = actionName;
            Error = error;
            ErrorDetails = errorDetails;
            TimeToProcessUserAction = timeToProcessUserAction;
        }

        public string ActionName { get; private set; }

        public bool Error { get; private set; }

        public string ErrorDetails { get; private set; }

        public double TimeToProcessUserAction { get; private set; }
    }
}
