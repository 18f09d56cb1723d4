using SFML.Graphics;

namespace TalvoVia;

// World-space rendering data for a bone segment: position (pixels),
// orientation as a quaternion, length/thickness in pixels, and the source
// rect into the bone's texture.
public readonly record struct CrossBoneBone(
    float WorldX, float WorldY,
    float QuatX, float QuatY, float QuatZ, float QuatW,
    float LengthPixels, float ThicknessPixels,
    IntRect Source);
