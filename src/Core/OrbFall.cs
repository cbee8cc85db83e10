using System;

namespace EquivalentExchange.Core
{
    /// <summary>Per-frame step of the orb's approach to the hover height: an
    /// accelerating fall from above, a constant rise from below. The ramp lives
    /// here, testable without Unity.</summary>
    public static class OrbFall
    {
        public static (double y, double velocity, bool landed) Step(
            double y, double velocity, double targetY,
            double dt, double gravity, double maxFallSpeed, double riseSpeed)
        {
            // No time means no movement. It counts as landed only when already at the target.
            if (dt <= 0) return (y, velocity, Math.Abs(y - targetY) < 1e-9);

            if (y > targetY)
            {
                // Fall speed grows by gravity and is capped. For example, 2 + 10 × 0.1 = 3.
                double v = Math.Min(velocity + gravity * dt, maxFallSpeed);
                double ny = y - v * dt;
                // Snaps to the target with zero velocity rather than passing below it.
                return ny <= targetY ? (targetY, 0, true) : (ny, v, false);
            }

            if (y < targetY)
            {
                // The rise ignores the incoming velocity and reports 0, so a later fall starts
                // from rest.
                double ny = y + riseSpeed * dt;
                // Clamp at the hover height instead of overshooting it: a body
                // that passes its target would re-enter the fall ramp.
                return ny >= targetY ? (targetY, 0, true) : (ny, 0, false);
            }

            return (y, 0, true);
        }
    }
}
