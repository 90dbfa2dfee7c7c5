using System.Globalization;

namespace DraleLix.Drive.EASComponents.StatusRegister
{
    /// <summary>
    /// The status register layout shared by Gold, SimplIQ and Titan drives. This is the one place
    /// that fixes the bits (the stand-in drive sets the same ones): bit 0 drive fault, bits 1-3
    /// fault code, bit 4 servo enabled (follows MO), bit 12 user program running, bits 16-17
    /// recorder state (as DriveRecording reads them), bit 18 motion in progress.
    /// </summary>
    public class DriveStatusRegister : IStatusRegister
    {
        #region Bits

        private const int DRIVE_FAULT_BIT = 0;
        private const int FAULT_CODE_SHIFT = 1;
        private const int FAULT_CODE_MASK = 0x7;
        private const int SERVO_ENABLED_BIT = 4;
        private const int PROGRAM_RUNNING_BIT = 12;
        private const int RECORDER_LOW_BIT = 16;
        private const int RECORDER_HIGH_BIT = 17;
        private const int MOTION_BIT = 18;

        #endregion

        #region Properties

        /// <summary>
        /// The whole register as read.
        /// </summary>
        public int RegisterValue { get; private set; }

        /// <summary>
        /// True when the drive is in fault.
        /// </summary>
        public bool IsDriveFault { get; private set; }

        /// <summary>
        /// The fault code (0-7).
        /// </summary>
        public int FaultCode { get; private set; }

        /// <summary>
        /// True while the servo (motor) is enabled.
        /// </summary>
        public bool IsServoEnabled { get; private set; }

        /// <summary>
        /// True while a user program runs.
        /// </summary>
        public bool IsUserProgramRunning { get; private set; }

        /// <summary>
        /// The recorder state.
        /// </summary>
        public RecorderStatus RecorderStatus { get; private set; }

        /// <summary>
        /// True while a motion is in progress.
        /// </summary>
        public bool IsMotionInProgress { get; private set; }

        #endregion

        #region IStatusRegister Members

        /// <summary>
        /// Reads the register as a decimal integer and decodes its bits. Returns false and keeps
        /// the previous values when it is not a number.
        /// </summary>
        public bool AnalyzeRegister(string response)
        {
            long number;
            if (!long.TryParse(response, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return false;
            }

            int value = unchecked((int)number);
            RegisterValue = value;
            IsDriveFault = IsSet(value, DRIVE_FAULT_BIT);
            FaultCode = (value >> FAULT_CODE_SHIFT) & FAULT_CODE_MASK;
            IsServoEnabled = IsSet(value, SERVO_ENABLED_BIT);
            IsUserProgramRunning = IsSet(value, PROGRAM_RUNNING_BIT);
            IsMotionInProgress = IsSet(value, MOTION_BIT);

            bool low = IsSet(value, RECORDER_LOW_BIT);
            bool high = IsSet(value, RECORDER_HIGH_BIT);
            if (low && high)
            {
                RecorderStatus = RecorderStatus.Active;
            }
            else if (low)
            {
                RecorderStatus = RecorderStatus.WatingForTrigger;
            }
            else if (high)
            {
                RecorderStatus = RecorderStatus.Finished;
            }
            else
            {
                RecorderStatus = RecorderStatus.Idle;
            }
            return true;
        }

        #endregion

        #region Internal

        private static bool IsSet(int value, int bit)
        {
            return ((value >> bit) & 1) == 1;
        }

        #endregion
    }
}
