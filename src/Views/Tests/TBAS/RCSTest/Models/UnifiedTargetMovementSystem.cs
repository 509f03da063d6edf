/*
 * Moves a tracking target inside a rectangle. UnifiedTargetMovementSystem keeps a position and a
 * velocity in units per second. Each Update moves the position by velocity times elapsed time,
 * picks a fresh random direction every 2.6 to 5.4 seconds, and clamps to the bounds, turning the
 * target away from any edge it hits. Speed comes from the size of the bounds and the current
 * tracking quality, and movement can be limited to one axis. ReversalCoordinationManager is a
 * separate timer-and-chance gate that reports when a reversal should happen; the two classes share
 * no state.
 */
using System;
using Windows.Foundation;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models
{
    public sealed class ReversalCoordinationManager
    {
        private readonly Random _random = new();
        private readonly double _coordinationChance;
        private readonly double _minIntervalSeconds;
        private double _timeSinceLastCoordinated;

        /// <summary>
        /// The chance is clamped to 0–1 and the interval has a floor of 0.5 seconds. A caller
        /// passing 0.1 still waits 0.5 seconds between coordinated events.
        /// </summary>
        public ReversalCoordinationManager(double coordinationChance = 0.5, double minIntervalSeconds = 2.8)
        {
            _coordinationChance = Math.Clamp(coordinationChance, 0.0, 1.0);
            _minIntervalSeconds = Math.Max(0.5, minIntervalSeconds);
        }

        /// <summary>
        /// Must be called each frame for time to build up, because ShouldCoordinateNow does no
        /// timing of its own.
        /// </summary>
        public void Update(double deltaSeconds)
        {
            _timeSinceLastCoordinated += deltaSeconds;
        }

        public bool ShouldCoordinateNow()
        {
            if (_timeSinceLastCoordinated < _minIntervalSeconds)
            {
                return false;
            }

            // NextDouble returns values in [0, 1), so a chance of 1.0 always passes and 0.5 passes
            // about half the time. A failed roll leaves the timer running, so the next call rolls
            // again.
            if (_random.NextDouble() > _coordinationChance)
            {
                return false;
            }

            // Only a successful answer restarts the interval.
            _timeSinceLastCoordinated = 0.0;
            return true;
        }
    }

    /// <summary>
    /// Edges use the same coordinates as the target position. Left must not exceed Right and Top
    /// must not exceed Bottom, because ClampToBounds passes them to Math.Clamp, which throws when
    /// min is greater than max.
    /// </summary>
    public struct MovementBounds
    {
        public double Left;
        public double Right;
        public double Top;
        public double Bottom;

        public MovementBounds(double left, double right, double top, double bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }
    }

    public sealed class UnifiedTargetMovementSystem
    {
        /// <summary>
        /// Speed ratios are fractions of the reference span chosen in ResolveSpeed. Each axis mode
        /// has its own baseline, floor and ceiling.
        /// </summary>
        private const double Full2DBaseSpeedRatio = 0.24;
        private const double Full2DMinSpeedRatio = 0.14;
        private const double Full2DMaxSpeedRatio = 0.42;

        private const double HorizontalBaseSpeedRatio = 0.19;
        private const double HorizontalMinSpeedRatio = 0.10;
        private const double HorizontalMaxSpeedRatio = 0.30;

        private const double VerticalBaseSpeedRatio = 0.20;
        private const double VerticalMinSpeedRatio = 0.11;
        private const double VerticalMaxSpeedRatio = 0.32;

        /// <summary>
        /// Distance from an edge within which a redirect forces movement back inward.
        /// </summary>
        private const double BoundaryRedirectInset = 6.0;

        private readonly Random _random = new();
        private readonly MovementAxisMode _axisMode;
        private MovementBounds _bounds;
        private Point _velocity;
        private double _nextDirectionChangeSeconds;
        private double _elapsedSinceDirectionChange;

        /// <summary>
        /// Clamped to 0.8–2.0 where Update applies it. It is applied after ResolveSpeed, so it can
        /// push speed past the ceiling for the mode.
        /// </summary>
        public double DifficultyScale { get; set; } = 1.0;

        public UnifiedTargetMovementSystem(MovementBounds bounds, Point startPosition, MovementAxisMode axisMode = MovementAxisMode.Full2D)
        {
            _bounds = bounds;
            _axisMode = axisMode;
            CurrentPosition = startPosition;
            // The first speed uses the bounds given here and a neutral quality multiplier of 1.0.
            _velocity = CreateRandomVelocity(1.0);
            _nextDirectionChangeSeconds = CreateNextDirectionInterval();
        }

        public Point CurrentPosition { get; private set; }

        /// <summary>
        /// Only the position is clamped. The current velocity keeps the speed derived from the old
        /// bounds until the next direction change or edge hit.
        /// </summary>
        public void UpdateBounds(MovementBounds newBounds)
        {
            _bounds = newBounds;
            CurrentPosition = ClampToBounds(CurrentPosition);
        }

        /// <summary>
        /// Negates the velocity and zeroes the axis the mode doesn't allow. The direction timer is
        /// not reset, so a scheduled change can still replace the reversed heading.
        /// </summary>
        public void ForceReverse()
        {
            _velocity = new Point(-_velocity.X, -_velocity.Y);

            if (_axisMode == MovementAxisMode.HorizontalOnly)
            {
                _velocity = new Point(_velocity.X, 0.0);
            }
            else if (_axisMode == MovementAxisMode.VerticalOnly)
            {
                _velocity = new Point(0.0, _velocity.Y);
            }
        }

        /// <summary>
        /// trackingQuality matters only through the thresholds in ResolveQualityMultiplier, and
        /// only when a new velocity is created.
        /// </summary>
        public void Update(double deltaSeconds, double trackingQuality)
        {
            _elapsedSinceDirectionChange += deltaSeconds;
            // When the interval has passed, speed is worked out again from the current bounds and
            // quality, and a new interval of 2.6 to 5.4 seconds is drawn.
            if (_elapsedSinceDirectionChange >= _nextDirectionChangeSeconds)
            {
                _velocity = CreateRandomVelocity(ResolveQualityMultiplier(trackingQuality));
                _elapsedSinceDirectionChange = 0.0;
                _nextDirectionChangeSeconds = CreateNextDirectionInterval();
            }

            var effectiveVelocity = new Point(
                _velocity.X * Math.Clamp(DifficultyScale, 0.8, 2.0),
                _velocity.Y * Math.Clamp(DifficultyScale, 0.8, 2.0));

            // Zeroing the other axis here keeps one-axis modes on their line whatever components
            // _velocity holds.
            if (_axisMode == MovementAxisMode.HorizontalOnly)
            {
                effectiveVelocity = new Point(effectiveVelocity.X, 0.0);
            }
            else if (_axisMode == MovementAxisMode.VerticalOnly)
            {
                effectiveVelocity = new Point(0.0, effectiveVelocity.Y);
            }

            var nextPoint = new Point(
                CurrentPosition.X + (effectiveVelocity.X * deltaSeconds),
                CurrentPosition.Y + (effectiveVelocity.Y * deltaSeconds));

            var clampedPoint = ClampToBounds(nextPoint);
            // A difference above 0.001 means an edge cut the move short on that axis.
            var clampedX = Math.Abs(clampedPoint.X - nextPoint.X) > 0.001;
            var clampedY = Math.Abs(clampedPoint.Y - nextPoint.Y) > 0.001;

            CurrentPosition = clampedPoint;

            // After an edge hit, the target is turned inward and the direction timer restarts, so
            // it doesn't stay pinned against the edge.
            if (clampedX || clampedY)
            {
                _velocity = CreateBoundarySafeVelocity(CurrentPosition, ResolveQualityMultiplier(trackingQuality));
                _elapsedSinceDirectionChange = 0.0;
                _nextDirectionChangeSeconds = CreateNextDirectionInterval();
            }
        }

        /// <summary>
        /// Below 0.25 the target slows to 0.9 of baseline and above 0.75 it speeds up to 1.25. From
        /// 0.25 to 0.75, including both endpoints, it stays at 1.0.
        /// </summary>
        private double ResolveQualityMultiplier(double trackingQuality)
        {
            if (trackingQuality < 0.25)
            {
                return 0.9;
            }

            if (trackingQuality > 0.75)
            {
                return 1.25;
            }

            return 1.0;
        }

        private Point CreateRandomVelocity(double qualityMultiplier)
        {
            var speed = ResolveSpeed(qualityMultiplier);

            return _axisMode switch
            {
                MovementAxisMode.VerticalOnly => new Point(0.0, (_random.NextDouble() < 0.5 ? -1 : 1) * speed),
                MovementAxisMode.HorizontalOnly => new Point((_random.NextDouble() < 0.5 ? -1 : 1) * speed, 0.0),
                _ => Create2DVelocity(speed)
            };
        }

        private Point Create2DVelocity(double speed)
        {
            // Eight compass directions with equal chance. Diagonals are normalized so they move at
            // the same speed as straight ones.
            var option = _random.Next(8);
            return option switch
            {
                0 => new Point(0.0, speed),
                1 => new Point(0.0, -speed),
                2 => new Point(speed, 0.0),
                3 => new Point(-speed, 0.0),
                4 => ScaleToSpeed(new Point(1, 1), speed),
                5 => ScaleToSpeed(new Point(1, -1), speed),
                6 => ScaleToSpeed(new Point(-1, 1), speed),
                _ => ScaleToSpeed(new Point(-1, -1), speed)
            };
        }

        private double CreateNextDirectionInterval()
        {
            // NextDouble in [0, 1) gives an interval from 2.6 seconds up to, but not including,
            // 5.4 seconds.
            return 2.6 + (_random.NextDouble() * 2.8);
        }

        private double ResolveSpeed(double qualityMultiplier)
        {
            // The span has a floor of 100, so tiny or collapsed bounds still give a nonzero speed.
            // 2D mode uses the shorter side.
            var referenceSpan = _axisMode switch
            {
                MovementAxisMode.VerticalOnly => Math.Max(100.0, _bounds.Bottom - _bounds.Top),
                MovementAxisMode.HorizontalOnly => Math.Max(100.0, _bounds.Right - _bounds.Left),
                _ => Math.Max(100.0, Math.Min(_bounds.Right - _bounds.Left, _bounds.Bottom - _bounds.Top))
            };

            var baseRatio = _axisMode switch
            {
                MovementAxisMode.VerticalOnly => VerticalBaseSpeedRatio,
                MovementAxisMode.HorizontalOnly => HorizontalBaseSpeedRatio,
                _ => Full2DBaseSpeedRatio
            };

            var minRatio = _axisMode switch
            {
                MovementAxisMode.VerticalOnly => VerticalMinSpeedRatio,
                MovementAxisMode.HorizontalOnly => HorizontalMinSpeedRatio,
                _ => Full2DMinSpeedRatio
            };

            var maxRatio = _axisMode switch
            {
                MovementAxisMode.VerticalOnly => VerticalMaxSpeedRatio,
                MovementAxisMode.HorizontalOnly => HorizontalMaxSpeedRatio,
                _ => Full2DMaxSpeedRatio
            };

            var baseline = referenceSpan * baseRatio;
            var minSpeed = referenceSpan * minRatio;
            var maxSpeed = referenceSpan * maxRatio;
            // Example in 2D with bounds 800 by 400: the span is 400 and the baseline 96. Quality
            // above 0.75 gives 120, inside the 56–168 range, and a 0.9 multiplier gives 86.4.
            return Math.Clamp(baseline * qualityMultiplier, minSpeed, maxSpeed);
        }

        /// <summary>
        /// Picks a direction away from nearby edges. Inside the inset an axis is forced inward;
        /// otherwise its sign is random, and an axis not near an edge may be zeroed.
        /// </summary>
        private Point CreateBoundarySafeVelocity(Point position, double qualityMultiplier)
        {
            var speed = ResolveSpeed(qualityMultiplier);

            if (_axisMode == MovementAxisMode.HorizontalOnly)
            {
                if (position.X <= _bounds.Left + BoundaryRedirectInset)
                {
                    return new Point(speed, 0.0);
                }

                if (position.X >= _bounds.Right - BoundaryRedirectInset)
                {
                    return new Point(-speed, 0.0);
                }

                return new Point((_random.NextDouble() < 0.5 ? -1 : 1) * speed, 0.0);
            }

            if (_axisMode == MovementAxisMode.VerticalOnly)
            {
                if (position.Y <= _bounds.Top + BoundaryRedirectInset)
                {
                    return new Point(0.0, speed);
                }

                if (position.Y >= _bounds.Bottom - BoundaryRedirectInset)
                {
                    return new Point(0.0, -speed);
                }

                return new Point(0.0, (_random.NextDouble() < 0.5 ? -1 : 1) * speed);
            }

            var nearLeft = position.X <= _bounds.Left + BoundaryRedirectInset;
            var nearRight = position.X >= _bounds.Right - BoundaryRedirectInset;
            var nearTop = position.Y <= _bounds.Top + BoundaryRedirectInset;
            var nearBottom = position.Y >= _bounds.Bottom - BoundaryRedirectInset;

            var directionX = _random.NextDouble() < 0.5 ? -1.0 : 1.0;
            var directionY = _random.NextDouble() < 0.5 ? -1.0 : 1.0;

            // If the bounds are narrower than twice the inset, both flags on an axis can be true,
            // and left and top take precedence.
            if (nearLeft)
            {
                directionX = 1.0;
            }
            else if (nearRight)
            {
                directionX = -1.0;
            }

            if (nearTop)
            {
                directionY = 1.0;
            }
            else if (nearBottom)
            {
                directionY = -1.0;
            }

            // Each axis not near an edge has a 35% chance of being zeroed, which gives straight
            // runs as well as diagonals.
            if (!nearLeft && !nearRight && _random.NextDouble() < 0.35)
            {
                directionX = 0.0;
            }

            if (!nearTop && !nearBottom && _random.NextDouble() < 0.35)
            {
                directionY = 0.0;
            }

            // Zeroing both axes would leave no motion, so the target is sent right.
            if (Math.Abs(directionX) < 0.001 && Math.Abs(directionY) < 0.001)
            {
                directionX = 1.0;
            }

            return ScaleToSpeed(new Point(directionX, directionY), speed);
        }

        /// <summary>
        /// Example: direction (1, -1) has length √2, so a speed of 120 becomes about (84.85,
        /// -84.85).
        /// </summary>
        private static Point ScaleToSpeed(Point direction, double speed)
        {
            var length = Math.Sqrt((direction.X * direction.X) + (direction.Y * direction.Y));
            // A zero vector has no direction, so the fallback moves right at full speed.
            if (length < 0.0001)
            {
                return new Point(speed, 0.0);
            }

            return new Point(
                (direction.X / length) * speed,
                (direction.Y / length) * speed);
        }

        /// <summary>
        /// Keeps the position inside the bounds, with the edges themselves included.
        /// </summary>
        private Point ClampToBounds(Point point)
        {
            var x = Math.Clamp(point.X, _bounds.Left, _bounds.Right);
            var y = Math.Clamp(point.Y, _bounds.Top, _bounds.Bottom);
            return new Point(x, y);
        }
    }
}
