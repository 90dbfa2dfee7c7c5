/*
 * Raised by the recorder code when a drive command or binary read fails, carrying the failed
 * command, a message and the drive's error object; its ErrorMessage is separate from the base
 * Message.
 */
using System;
using DraleLix.Drive.EASComponents;

namespace DraleLix.Drive.EASComponents.Recording
{
    public class RecorderAPIException:Exception
    {
        public RecorderAPIException(string command = "", string errorMessage = "", IDriveErrorObject errorObject = null)
        {
            this.Command = command;
            this.ErrorMessage = errorMessage;
            this.ErrorObject = errorObject;
        }

        public string Command { get; set; }
        public string ErrorMessage { get; set; }
        public IDriveErrorObject ErrorObject { get; set; }
    }
}
