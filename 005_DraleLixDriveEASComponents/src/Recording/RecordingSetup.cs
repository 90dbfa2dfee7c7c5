using System;
using System.Collections.Generic;
using DraleLix.Drive.EASComponents.Personality;

namespace DraleLix.Drive.EASComponents.Recording
{
    public enum TriggerMode
    {
        Single,
        Continuous,
        None
    }

    /// <summary>
    /// Trigger kinds. Immediate, Begin and Combination send their value to the drive as RP[3];
    /// Digital sends the code 5 and Analog sends its TriggerSlope code (1 to 3) instead. The codes
    /// other than 5 are this library's choice. BeginMotion and Signal are the programs' names for
    /// Begin and Analog.
    /// </summary>
    public enum TriggerSetupType
    {
        Signal = Analog,
        Time = 7,
        Immediate = 0,
        Analog = 1,
        Begin = 4,
        Digital = 5,
        Combination = 6,
        BeginMotion = Begin
    }

    public class TriggerSetup
    {
        private TriggerSetupType _setupType;
        private TriggerMode _triggerMode;

        public RecordingSignalSetup TriggerSignal { get; set; }
        public TriggerSetupType SetupType
        {
            get { return _setupType;} 
            // The setter has no side effects, so changing the setup type does not touch the other
            // trigger fields.
            set
            {
                _setupType = value;
            }
        }
        public TriggerSlope SlopeType { get; set; }
        public double Low { get; set; }
        public double High { get; set; }
        public Int32 Delay { get; set; }
        public TriggerMode TriggerMode
        {
            get { return _triggerMode;} 
            set
            {
                if (_triggerMode != value)
                {
                    _triggerMode = value;
                }
            }
        }
    }

    public class RecordingSetup
    {
        double _samplingTime;
        double _recordingDuration;
        int _recordingLength;

        public TriggerSetup TriggerSetup { get; set; }
        /// <summary>
        /// TimeResolution must be set before the others. Duration is derived from it, and a zero
        /// value makes the duration setter divide by zero.
        /// </summary>
        public int TimeResolution { get; set; }
        public double SamplingTime
        {
            get { return _samplingTime; }
            set
            {
                _samplingTime = value;
                // The duration spans length minus 1 sample intervals. For example, 0.5 × 2 × (101
                // − 1) = 100.
                _recordingDuration = SamplingTime * TimeResolution * (_recordingLength - 1);
            }
        }

        public double RecordingDuration
        {
            get
            {
                return _recordingDuration;
            }
            // The length is derived from the duration, and the duration from that length as the
            // other setters do. The cast truncates, so for example 99.9/(0.5×2)+1 gives 100.
            set
            {
                _recordingLength = (int) (value/(SamplingTime*TimeResolution))+1;
                _recordingDuration = SamplingTime * TimeResolution * (_recordingLength - 1);
            }
        }

        public int RecordingLength
        {
            get { return _recordingLength; }
            set
            {
                _recordingLength = value;
                _recordingDuration = SamplingTime * TimeResolution * (_recordingLength - 1);
            }
        }

        private List<RecordingSignalSetup> _signalData = new List<RecordingSignalSetup>();
        public List<RecordingSignalSetup> SignalData
        {
            get { return _signalData; }
            set { _signalData = value; }
        }
    }
}
