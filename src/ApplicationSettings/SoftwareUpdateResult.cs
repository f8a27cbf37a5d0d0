/*
 * Immutable pair of an error flag and a message, set only by the constructor;
 * default(SoftwareUpdateResult) has IsError false and a null Message.
 */
using Microsoft.Win32;
using System.Security.Principal;

namespace ApplicationSettings
{
    public struct SoftwareUpdateResult
    {
        private bool isError;
        private string message;

        public SoftwareUpdateResult(bool isError, string message)
        {
            this.isError = isError;
            this.message = message;
        }

        public bool IsError
        {
            get { return isError; }
        }

        public string Message
        {
            get { return message; }
        }
    }
}
