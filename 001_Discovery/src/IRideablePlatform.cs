/// <summary>
/// A moving platform the player can ride. RideCamera asks it whether the player is aboard.
/// </summary>
public interface IRideablePlatform
{
    bool IsPlayerAboard { get; }
}
