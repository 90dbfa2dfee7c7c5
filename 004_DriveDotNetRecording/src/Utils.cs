using System;
using System.Linq;
using System.Threading;
using DraleLix.Drive.EASComponents;

namespace DriveDotNetRecording
{
    /// <summary>
    /// Static helpers shared by the program and the recording operator; every drive command goes
    /// through SendCommand so failures are printed in one format.
    /// </summary>
    class Utils
    {
        /// <summary>
        /// Turns the motor on/off and waits for the SO value to be changed accordingly
        /// </summary>
        /// <param name="communication">An instance of IDriveCommunication</param>
        /// <param name="enable"></param>
        /// <returns>TRUE on success</returns>
        public static bool MotorEnable(IDriveCommunication communication, bool enable)
        {
            int value = enable ? 1 : 0;
            string cmdRequest = string.Format("MO={0}", value);            

            // Holds MO first and SO afterwards; both are parsed with int.Parse, so a non-numeric
            // reply throws instead of returning false.
            int motorEnableStatus = 0;
            string response;
            bool success;

            // Get motor status
            success = SendCommand(communication, "MO", out response);
            if (!success)
                return false;

            motorEnableStatus = int.Parse(response);

            // MO= is sent only when the state differs, so calling this twice in a row sends the
            // command once.
            if (motorEnableStatus != value)
            {
                Console.WriteLine("Turning motor " + (enable ? "on" : "off"));
                success = SendCommand(communication, cmdRequest, out response);
                if (!success)
                    return false;
            }            

            // Allow up to 10 seconds for motor to enable
            for (int i = 0; i < 20; ++i)
            {
                // 20 polls of 500 ms give the 10 second limit. Running out of polls returns false.
                success = SendCommand(communication, "SO", out response);
                if (!success)
                    return false;

                motorEnableStatus = int.Parse(response);

                if (motorEnableStatus == value)
                    break;

                Thread.Sleep(500);
            }

            return motorEnableStatus == value;
        }

        /// <summary>
        /// Sends a command via communication interface
        /// </summary>
        /// <param name="communication">An instance of IDriveCommunication</param>
        /// <param name="command">The command to send</param>
        /// <param name="response">The response from the drive</param>
        /// <returns>TRUE on success</returns>
        public static bool SendCommand(IDriveCommunication communication, string command, out string response)
        {
            IDriveErrorObject error;
            // Every command gets the same 500 ms reply timeout. A timeout or drive error comes
            // back as false with the reason already printed.
            if (!communication.SendCommandAnalizeError(command, out response, out error, 500))
            {
                Console.WriteLine(string.Format("Error sending '{0}' command: {1}", command, GetErrorDesc(error)));
                return false;
            }

            return true;
        }

        public static string GetErrorDesc(IDriveErrorObject errorObj)
        {
            // A nonzero drive code takes precedence; the library code is reported only when the
            // drive itself returned no error.
            if (errorObj.ErrorCode != 0)
                return string.Format("Drive error {0} ({1})", errorObj.ErrorCode, errorObj.ErrorDescription);

            return string.Format("Library error {0}: ({1})", errorObj.LibraryErrorCode, errorObj.LibraryErrorDescription);
        }
    }
}
