/*
 * Holds one line-cast result (object hit, contact point, surface normal, fraction) as an immutable
 * value, with a four-part deconstruction.
 */
using System.Runtime.CompilerServices;
using SFML.System;
namespace TalvoVia
{
    public readonly record struct LinecastHit
    {
        public GameObject Object { get; init; }
        public Vector2f Point { get; init; }
        public Vector2f Normal { get; init; }
        public float Fraction { get; init; }
        public bool StartedInside { get; init; }
        public LinecastHit(GameObject Object, Vector2f Point, Vector2f Normal, float Fraction)
        {
            // This constructor always leaves StartedInside false, so only an object initializer or
            // with-expression can set it true.
            this.StartedInside = false;
            this.Object = Object;
            this.Point = Point;
            this.Normal = Normal;
            this.Fraction = Fraction;
        }
        /// <summary>
        /// StartedInside is left out, so tuple destructuring yields just four values.
        /// </summary>
        public void Deconstruct(out GameObject Object, out Vector2f Point, out Vector2f Normal, out float Fraction)
        {
            Object = this.Object;
            Point = this.Point;
            Normal = this.Normal;
            Fraction = this.Fraction;
        }
    }
}
