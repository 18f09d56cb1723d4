namespace TheChallenger.Game.Animation;

/// <summary>Swing stages.</summary>
public enum SwingStage { Windup, Strike, Recovery }
