// Stand-in drive (stubs/DriveSimulator): the simulated motor axis, a history of motion segments that gives position, velocity and current at any time.
using System;
using System.Collections.Generic;

namespace DriveSimulator
{
    /// <summary>
    /// The motor as the stand-in drive sees it. Every command that changes the motion (PX=, BG,
    /// MO=0) appends a segment, so the state at a past time can still be computed; the recorder
    /// samples it that way. Times are seconds since the drive started.
    /// </summary>
    public class MotionAxis
    {
        #region Constants

        /// <summary>
        /// Current model: amperes per count/s² (inertia) and per count/s (viscous friction).
        /// With AC=1e7 the current is 10 A while accelerating.
        /// </summary>
        public const double CurrentPerAcceleration = 1e-6;
        public const double CurrentPerVelocity = 1e-6;

        /// <summary>
        /// Segments older than this (seconds) are forgotten.
        /// </summary>
        private const double HistorySeconds = 600;

        #endregion

        #region Fields

        private readonly List<MotionSegment> _segments = new List<MotionSegment>();

        #endregion

        #region Constructors

        public MotionAxis()
        {
            _segments.Add(MotionSegment.Hold(0, 0));
        }

        #endregion

        #region Functions

        /// <summary>
        /// Position, velocity and acceleration at time t.
        /// </summary>
        public void StateAt(double t, out double position, out double velocity, out double acceleration)
        {
            var segment = _segments[0];
            for (var i = _segments.Count - 1; i >= 0; i--)
            {
                if (_segments[i].ActiveFrom <= t)
                {
                    segment = _segments[i];
                    break;
                }
            }
            segment.Evaluate(t, out position, out velocity, out acceleration);
        }

        public double PositionAt(double t)
        {
            double p, v, a;
            StateAt(t, out p, out v, out a);
            return p;
        }

        public double VelocityAt(double t)
        {
            double p, v, a;
            StateAt(t, out p, out v, out a);
            return v;
        }

        /// <summary>
        /// Motor current in amperes: inertia plus viscous friction, 0 when the motor is off.
        /// </summary>
        public double CurrentAt(double t)
        {
            double p, v, a;
            StateAt(t, out p, out v, out a);
            return a * CurrentPerAcceleration + v * CurrentPerVelocity;
        }

        /// <summary>
        /// True while the last segment is still moving at time t.
        /// </summary>
        public bool IsMoving(double t)
        {
            double p, v, a;
            StateAt(t, out p, out v, out a);
            return v != 0 || a != 0 || t < _segments[_segments.Count - 1].EndTime;
        }

        /// <summary>
        /// PX=value: the position counter is set; a motion in progress goes on from the new position.
        /// </summary>
        public void SetPosition(double t, double position)
        {
            double p, v, a;
            StateAt(t, out p, out v, out a);
            if (v == 0 && a == 0)
            {
                Add(MotionSegment.Hold(t, position));
                return;
            }
            // The running motion goes on, shifted to the new origin.
            Add(_segments[_segments.Count - 1].Shifted(t, position - p));
        }

        /// <summary>
        /// BG in position mode: a relative move of distance counts from the position at time t.
        /// </summary>
        public void BeginMove(double t, double distance, double speed, double accel, double decel)
        {
            double p, v, a;
            StateAt(t, out p, out v, out a);
            Add(MotionSegment.Move(t, p, distance, speed, accel, decel));
        }

        /// <summary>
        /// MO=0: the motor stops where it is at once.
        /// </summary>
        public void Halt(double t)
        {
            Add(MotionSegment.Hold(t, PositionAt(t)));
        }

        private void Add(MotionSegment segment)
        {
            _segments.Add(segment);
            while (_segments.Count > 2 && _segments[1].ActiveFrom < segment.ActiveFrom - HistorySeconds)
            {
                _segments.RemoveAt(0);
            }
        }

        #endregion
    }
}
