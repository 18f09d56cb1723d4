/*
 * Records one seat's match outcome as an immutable record, built through an explicit constructor
 * and taken apart by a Deconstruct method that returns the same six values in the same order.
 */
using TheChallenger.Contracts;

namespace TheChallenger.Match
{
    /// <summary>One seat's outcome.</summary>
    public sealed record SeatResult
    {
        public SeatResult(ArenaSeat Seat, bool Alive, float DamageDealt, int Deaths,
                          bool Departed, int PilotedFromTick)
        {
            this.Seat = Seat;
            this.Alive = Alive;
            this.DamageDealt = DamageDealt;
            this.Deaths = Deaths;
            this.Departed = Departed;
            this.PilotedFromTick = PilotedFromTick;
        }

        public ArenaSeat Seat { get; init; }
        public bool Alive { get; init; }
        public float DamageDealt { get; init; }
        public int Deaths { get; init; }
        public bool Departed { get; init; }
        public int PilotedFromTick { get; init; }

        /// <summary>
        /// Outputs must follow the constructor's order; reordering them would silently swap
        /// same-typed pairs such as Alive and Departed, or Deaths and PilotedFromTick.
        /// </summary>
        public void Deconstruct(out ArenaSeat Seat, out bool Alive, out float DamageDealt, out int Deaths,
                                out bool Departed, out int PilotedFromTick)
        {
            Seat = this.Seat;
            Alive = this.Alive;
            DamageDealt = this.DamageDealt;
            Deaths = this.Deaths;
            Departed = this.Departed;
            PilotedFromTick = this.PilotedFromTick;
        }
    }
}
