namespace TheChallenger.Match.Pilots;

/// <summary>
/// One pilot's route keeping: turns an intent's <see cref="PilotIntent.MoveDestination"/> into
/// move axes along a grid path when the straight line to it is blocked, and re-plans when the
/// destination has moved, the route is used up or the pilot has stalled.
/// </summary>
public sealed class PilotNavigation
{
    private const float SampleMeters = 0.5f;
    private const float WaypointReachedMeters = 0.75f;
    private const float ReplanDriftMeters = 2f;
    private const int ReplanTicks = 50;

    private List<(float X, float Z)>? _route;
    private (float X, float Z) _goal;
    private int _plannedAtTick;

    public PilotIntent Steer(int tick, PilotUnit self, PilotIntent intent, Func<float, float, bool> isWalkable,
        Func<(float X, float Z), (float X, float Z), IReadOnlyList<(float X, float Z)>?> findPath)
    {
        // No destination, or standing still by choice: the brain's own axes stand.
        if (intent.MoveDestination is not { } goal || (intent.MoveX == 0f && intent.MoveZ == 0f))
        {
            _route = null;
            return intent;
        }

        if (LineClear(self.X, self.Z, goal.X, goal.Z, isWalkable))
        {
            _route = null;
            return intent;
        }

        if (_route is null || _route.Count == 0 || tick - _plannedAtTick >= ReplanTicks
            || Distance(goal.X, goal.Z, _goal.X, _goal.Z) > ReplanDriftMeters)
        {
            _route = findPath((self.X, self.Z), goal) is { Count: > 0 } path ? new List<(float X, float Z)>(path) : null;
            _goal = goal;
            _plannedAtTick = tick;
            if (_route is null)
                return intent;
        }

        // Waypoints already reached, or already in plain sight of a later one, are dropped.
        while (_route.Count > 1 && (Distance(self.X, self.Z, _route[0].X, _route[0].Z) <= WaypointReachedMeters
                                    || LineClear(self.X, self.Z, _route[1].X, _route[1].Z, isWalkable)))
            _route.RemoveAt(0);

        var (x, z) = _route[0];
        var length = Distance(self.X, self.Z, x, z);
        if (length < 0.01f)
        {
            _route.RemoveAt(0);
            return intent;
        }

        return intent with { MoveX = (x - self.X) / length, MoveZ = (z - self.Z) / length };
    }

    private static bool LineClear(float fromX, float fromZ, float toX, float toZ, Func<float, float, bool> isWalkable)
    {
        var length = Distance(fromX, fromZ, toX, toZ);
        for (var t = SampleMeters; t < length; t += SampleMeters)
        {
            if (!isWalkable(fromX + (toX - fromX) * t / length, fromZ + (toZ - fromZ) * t / length))
                return false;
        }
        return true;
    }

    private static float Distance(float ax, float az, float bx, float bz)
        => MathF.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));
}
