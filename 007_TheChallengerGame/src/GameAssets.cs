using TalvoVia;

namespace TheChallenger.Game
{
    /// <summary>Font handles shared by every screen of the game.</summary>
    public static class GameAssets
    {
        /// <summary>
        /// These handles are referenced by the screens' static and field initializers, such as
        /// ConfigScreen's labels.
        /// </summary>
        public static readonly FontAsset MainFont = new("Inter-Regular.ttf");
        public static readonly FontAsset MediumFont = new("Inter-Medium.ttf");
        public static readonly FontAsset BoldFont = new("Inter-Bold.ttf");
    }
}
