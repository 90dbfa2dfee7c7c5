// Stand-in drive (stubs/DriveSimulator): one piece of the simulated motor's motion (hold, point-to-point move or velocity ramp).
using System;

namespace DriveSimulator
{
    /// <summary>
    /// One piece of motion starting at StartTime (seconds since the drive started). A move is a
    /// trapezoidal (or triangular) profile over Distance from rest to rest; a hold keeps the position.
    /// </summary>
    public class MotionSegment
    {
        #region Properties

        public double StartTime { get; private set; }
        public double StartPosition { get; private set; }

        /// <summary>
        /// Time from which this segment describes the motion (StartTime, or later for a shifted copy).
        /// </summary>
        public double ActiveFrom { get; private set; }

        /// <summary>
        /// Time at which the motion of this segment ends.
        /// </summary>
        public double EndTime { get; private set; }

        #endregion

        #region Fields

        private readonly bool _isMove;
        private readonly double _sign;
        private readonly double _distance;
        private readonly double _peak;
        private readonly double _accel;
        private readonly double _decel;
        private readonly double _tAccel;
        private readonly double _tCruise;
        private readonly double _tDecel;

        #endregion

        #region Constructors

        private MotionSegment(double startTime, double startPosition)
        {
            StartTime = startTime;
            StartPosition = startPosition;
            ActiveFrom = startTime;
            EndTime = startTime;
        }

        private MotionSegment(double startTime, double startPosition, double distance, double speed, double accel, double decel)
            : this(startTime, startPosition)
        {
            _isMove = true;
            _sign = Math.Sign(distance);
            _distance = Math.Abs(distance);
            _accel = accel > 0 ? accel : 1e12;
            _decel = decel > 0 ? decel : 1e12;
            var v = Math.Abs(speed);
            if (_distance == 0 || v == 0)
            {
                _isMove = false;
                return;
            }
            // Triangular profile when the move is too short to reach the speed.
            if (v * v / (2 * _accel) + v * v / (2 * _decel) > _distance)
            {
                v = Math.Sqrt(2 * _distance * _accel * _decel / (_accel + _decel));
            }
            _peak = v;
            _tAccel = v / _accel;
            _tDecel = v / _decel;
            _tCruise = (_distance - v * v / (2 * _accel) - v * v / (2 * _decel)) / v;
            if (_tCruise < 0)
            {
                _tCruise = 0;
            }
            EndTime = startTime + _tAccel + _tCruise + _tDecel;
        }

        #endregion

        #region Functions

        /// <summary>
        /// Standing still at a position.
        /// </summary>
        public static MotionSegment Hold(double startTime, double position)
        {
            return new MotionSegment(startTime, position);
        }

        /// <summary>
        /// A relative move of distance counts, from rest to rest, with the given speed, acceleration and deceleration.
        /// </summary>
        public static MotionSegment Move(double startTime, double startPosition, double distance, double speed, double accel, double decel)
        {
            return new MotionSegment(startTime, startPosition, distance, speed, accel, decel);
        }

        /// <summary>
        /// The same motion with every position moved by offset, describing the motion from activeFrom on (PX= during a move).
        /// </summary>
        public MotionSegment Shifted(double activeFrom, double offset)
        {
            var copy = (MotionSegment)MemberwiseClone();
            copy.StartPosition = StartPosition + offset;
            copy.ActiveFrom = activeFrom;
            return copy;
        }

        /// <summary>
        /// Position, velocity and acceleration at time t (t &gt;= StartTime).
        /// </summary>
        public void Evaluate(double t, out double position, out double velocity, out double acceleration)
        {
            var tau = Math.Max(0, t - StartTime);
            if (_isMove)
            {
                double p, v, a;
                if (tau < _tAccel)
                {
                    p = 0.5 * _accel * tau * tau;
                    v = _accel * tau;
                    a = _accel;
                }
                else if (tau < _tAccel + _tCruise)
                {
                    p = 0.5 * _accel * _tAccel * _tAccel + _peak * (tau - _tAccel);
                    v = _peak;
                    a = 0;
                }
                else if (tau < _tAccel + _tCruise + _tDecel)
                {
                    var left = _tAccel + _tCruise + _tDecel - tau;
                    p = _distance - 0.5 * _decel * left * left;
                    v = _decel * left;
                    a = -_decel;
                }
                else
                {
                    p = _distance;
                    v = 0;
                    a = 0;
                }
                position = StartPosition + _sign * p;
                velocity = _sign * v;
                acceleration = _sign * a;
                return;
            }
            position = StartPosition;
            velocity = 0;
            acceleration = 0;
        }

        #endregion
    }
}
