namespace TheChallenger.Game.Animation;

/// <summary>Art bound to a bone: a sprite slot (body part) or an equipment slot (filled from the loadout).</summary>
public readonly record struct RigAssetSlot(int BoneIndex, string BoneName, string AssetId, int RenderOrder, bool IsSprite);
