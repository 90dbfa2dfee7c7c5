using System;

namespace DraleLix.Drive.EASComponents.DriveCAN {
    public class CANException : System.Exception {
        /// <summary>
        /// Exception level - Error/warning/faital etc
        /// </summary>
        public EXCEPTION_LEVEL Level { get; protected set; }

        /// <summary>
        /// The operation type - e.g. send/receive CAN frame
        /// </summary>
        public CAN_OP_TYPE Type { get; protected set; }

        /// <summary>
        /// The CAN message object that caused the exception
        /// </summary>
        public CANFrame CanObj { get; protected set; }

        /// <summary>
        /// Gets the error code.
        /// </summary>
        /// <value>
        /// The error code.
        /// </value>
        public int ErrorCode { get; protected set; }

        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public String Description { get; protected set; }

        /// <summary>
        /// The frame is copied by COB-ID and data, so later changes to the caller's frame object do
        /// not affect the stored one; ErrorCode always starts at 0.
        /// </summary>
        public CANException(EXCEPTION_LEVEL level, CAN_OP_TYPE type, CANFrame obj) {
            Level = level;
            Type = type;
            ErrorCode = 0;
            Description = String.Empty;

            if (obj != null)
                CanObj = new CANFrame(obj.CobID, obj.FrameData);
            else
                CanObj = null;
        }
    }
}
